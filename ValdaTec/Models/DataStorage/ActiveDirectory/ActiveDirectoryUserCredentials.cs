using System;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class ActiveDirectoryUserCredentials
	{
		/// <summary>
		/// EmailAddresses starts as an empty array, so it can be enumerated before anything assigns
		/// it.
		/// </summary>
		public ActiveDirectoryUserCredentials()
		{
			EmailAddresses = new string[0];
		}

		public DateTime LastCheck { get; set; }
		public DateTime Timestamp { get; set; }
		public string AccountName { get; set; }
		public string FullName { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public Guid ObjectGuid { get; set; }
		public string NativeGuid { get; set; }
		public string UserPrincipalName { get; set; }
		public string Password { get; set; }
		public byte[] NtlmHash { get; set; }
		public string[] EmailAddresses { get; set; }

		/// <summary>
		/// Returns FullName first. First plus last name is used only when both are non-blank.
		/// Otherwise it returns AccountName, which may be null.
		/// </summary>
		public string GetDisplayName()
		{
			//if we have a full name, use it
			if (!string.IsNullOrWhiteSpace(FullName)) return FullName;

			//otherwise see if we have first/last name
			if (!string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName)) return FirstName + " " + LastName;

			//otherwisse fall back on account name
			return AccountName;
		}
	}
}
