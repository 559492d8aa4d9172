using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using ValdaTec.Models.EnzoicApi;
using ValdaTec.Models.EntitySearch;
using Newtonsoft.Json;

namespace ValdaTec.Models.Events
{
	/// <summary>
	/// Unable to access an AD object.
	/// </summary>
	public class AdObjectAccessErrorEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AdObjectAccessErrorEventArgs" /> class.
		/// </summary>
		/// <param name="distinguishedName">The distinguished name.</param>
		/// <param name="error">The error.</param>
		public AdObjectAccessErrorEventArgs(string distinguishedName, Exception error)
		{
			DistinguishedName = distinguishedName;
			Error = error;
		}

		/// <summary>
		/// Gets the distinguished name.
		/// </summary>
		public string DistinguishedName { get; }

		/// <summary>
		/// Gets the error.
		/// </summary>
		public Exception Error { get; }
	}

	/// <summary>
	/// An AD object hearbeat was received for an AD object configured for change tracking.
	/// </summary>
	public class AdObjectChangedEventArgs : EventArgs
	{
		private readonly SearchResultEntry resultEntry;
		/// <summary>
		/// Kept as given; it is never read from or compared with the directory entry.
		/// </summary>
		private readonly string previousJsonData;

		/// <summary>
		/// Initializes a new instance of the <see cref="AdObjectChangedEventArgs" /> class.
		/// </summary>
		/// <param name="resultEntry">The result entry.</param>
		/// <param name="previousJsonData">The previous JSON data.</param>
		public AdObjectChangedEventArgs(SearchResultEntry resultEntry, string previousJsonData)
		{
			this.resultEntry = resultEntry;
			this.previousJsonData = previousJsonData;
		}

		/// <summary>
		/// Gets the native GUID in hex format.
		/// </summary>
		//due to https://social.msdn.microsoft.com/Forums/en-US/4d1f96c6-4c23-4a31-b47b-62f0a41f7353/objectguid-bug?forum=netfxbcl
		public string NativeGuid
		{
			get
			{
				// Null when the entry carries no objectGUID.
				if (resultEntry.Attributes.Contains("objectGUID"))
				{
					// Reads only the first value of objectGUID. The Guid constructor throws unless
					// the value is exactly 16 bytes.
					string guidStr = new Guid((byte[])resultEntry.Attributes["objectGUID"].GetValues(typeof(byte[]))[0])
						.ToString("N");
					// The first Guid writes its first three groups with their bytes reversed.
					// Reading the "N" text back pair by pair, then building a second Guid,
					// reverses them again. The result is the attribute's 16 bytes as hex in stored
					// order. For example, stored bytes 01 02 03 04 ... become "01020304...", not
					// "04030201...".
					byte[] converted = new byte[16];
					for (int i = 0; i < 16; i++)
					{
						converted[i] = Convert.ToByte(guidStr.Substring(i * 2, 2), 16);
					}

					return new Guid(converted).ToString("N");
				}

				return null;
			}
		}

		/// <summary>
		/// Gets the distinguished name.
		/// </summary>
		public string DistinguishedName => resultEntry.DistinguishedName;

		/// <summary>
		/// Gets the current JSON data.
		/// </summary>
		public string CurrentJsonData
		{
			get
			{
				// Takes the first value of the "url" attribute as the current JSON. Null when the
				// attribute is absent.
				if (resultEntry.Attributes.Contains("url"))
				{
					return (string)resultEntry.Attributes["url"].GetValues(typeof(string))[0];
				}

				return null;
			}
		}

		/// <summary>
		/// Gets the current JSON data parsed, if possible.
		/// </summary>
		public T TryParseCurrentJsonData<T>() where T : class
		{
			// Re-reads the attribute on every call, so each call deserializes again.
			return TryParseData<T>(CurrentJsonData);
		}

		/// <summary>
		/// Gets the previous JSON data.
		/// </summary>
		public string PreviousJsonData => previousJsonData;

		/// <summary>
		/// Gets the previous JSON data parsed, if possible.
		/// </summary>
		public T TryParsePreviousJsonData<T>() where T : class
		{
			return TryParseData<T>(previousJsonData);
		}

		/// <summary>
		/// Returns null for null or whitespace input and for any exception during deserialization.
		/// Callers therefore cannot tell missing data from malformed data.
		/// </summary>
		private static T TryParseData<T>(string data) where T : class
		{
			try
			{
				if (!string.IsNullOrWhiteSpace(data))
				{
					return JsonConvert.DeserializeObject<T>(data, JsonHelpers.GetSerializerSettings(Formatting.Indented));
				}
			}
			catch (Exception)
			{
				// ignored 
			}

			return null;
		}
	}

	/// <summary>
	/// An <see cref="ActiveDirectoryEntityScanStatus" /> of <see cref="ActiveDirectoryEntityScanStatus.Scanning" /> was
	/// handled for a specific entity.
	/// </summary>
	public class ScanEntityEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ScanEntityEventArgs" /> class.
		/// </summary>
		/// <param name="dn">The dn.</param>
		public ScanEntityEventArgs(string dn)
		{
			Dn = dn;
		}

		/// <summary>
		/// Gets the dn.
		/// </summary>
		public string Dn { get; }
	}

	/// <summary>
	/// All protected entities were successfully fetched to be used in a programmatic flow. See
	/// <see cref="ProtectedEntityLoadedEventArgs.Users" />.
	/// </summary>
	public class ProtectedEntityLoadedEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ProtectedEntityLoadedEventArgs" /> class.
		/// </summary>
		/// <param name="users">The users.</param>
		public ProtectedEntityLoadedEventArgs(IEnumerable<ActiveDirectoryUser> users)
		{
			Users = users;
		}

		/// <summary>
		/// Gets the downloaded users.
		/// </summary>
		public IEnumerable<ActiveDirectoryUser> Users { get; }
	}

	/// <summary>
	/// An error occured during the processing of an entity read/write job. See <see cref="ErrorEventArgs.Error" />.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ErrorEventArgs" /> class.
		/// </summary>
		/// <param name="error">The error.</param>
		public ErrorEventArgs(Exception error)
		{
			Error = error;
		}

		/// <summary>
		/// Gets the error.
		/// </summary>
		public Exception Error { get; }
	}

	/// <summary>
	/// A progress or failure notification from the check password operation progress.
	/// </summary>
	public class CheckPasswordOperationNotificationEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CheckPasswordOperationNotificationEventArgs" /> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="notificationType">The notification type.</param>
		public CheckPasswordOperationNotificationEventArgs(string message,
			CheckPasswordOperationNotificationType notificationType)
		{
			Message = message;
			NotificationType = notificationType;
		}

		/// <summary>
		/// Gets the message.
		/// </summary>
		public string Message { get; }

		/// <summary>
		/// Gets the notification type.
		/// </summary>
		public CheckPasswordOperationNotificationType NotificationType { get; }
	}
}
