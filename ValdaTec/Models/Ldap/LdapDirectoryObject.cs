/*
 * Represents one directory entry as a distinguished name plus an attribute collection. It derives
 * two results from them: a JSON payload deserialized from the first 'url' value, and e-mail
 * addresses merged from 'mail' and 'proxyAddresses'. Deserialization failures are reported through
 * a static event, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Models.Events;
using Newtonsoft.Json;

namespace ValdaTec.Models.Ldap
{
	public class LdapDirectoryObject
	{
		/// <summary>
		/// Static, so one subscriber hears failures from every instance; it is raised with
		/// typeof(LdapDirectoryObject) as sender because no instance is passed.
		/// </summary>
		public static event EventHandler<ContainerPayloadDeserializationErrorEventArgs> ContainerPayloadDeserializationError;

		public LdapDirectoryObject(
			string dn,
			IEnumerable<LdapDirectoryObjectAttribute> attributes)
		{
			DistinguishedName = dn;
			Attributes        = new LdapDirectoryObjectAttributeCollection(attributes);
		}

		public string                              DistinguishedName   { get; }
		public LdapDirectoryObjectAttributeCollection Attributes       { get; }
		public bool                                HasPartialAttributes => Attributes.HasPartialAttributes;

		/// <summary>
		/// Returns default(T), which is null since T is a class, when the url attribute or its
		/// first value is absent or blank, or when deserialization throws.
		/// </summary>
		public T ReadUrlPayload<T>() where T : class
		{
			string urlValue = Attributes["url"]?.Value?.AsString();
			if (!string.IsNullOrWhiteSpace(urlValue))
			{
				try
				{
					return JsonConvert.DeserializeObject<T>(urlValue, JsonHelpers.GetSerializerSettings(Formatting.Indented));
				}
				catch (Exception ex)
				{
					// The exception is swallowed after the event is raised; with no subscriber,
					// the null return is the only trace of the failure.
					var args = new ContainerPayloadDeserializationErrorEventArgs(DistinguishedName, urlValue, ex);
					ContainerPayloadDeserializationError?.Invoke(typeof(LdapDirectoryObject), args);
				}
			}

			return default(T);
		}

		/// <summary>
		/// Mail values come first in stored order, then proxy addresses; duplicates are kept.
		/// Example: proxyAddresses of 'smtp: x' and 'X400:y' add only 'x'.
		/// </summary>
		public string[] CollectEmailAddresses()
		{
			var emailAddresses = new List<string>();

			ILdapDirectoryObjectAttributeValue[] smtpValues = Attributes["mail"]?.Values?.ToArray() ?? new ILdapDirectoryObjectAttributeValue[0];
			emailAddresses.AddRange(smtpValues.Select(x => x.AsString()));

			ILdapDirectoryObjectAttributeValue[] proxyAddressValues = Attributes["proxyAddresses"]?.Values?.ToArray() ?? new ILdapDirectoryObjectAttributeValue[0];
			string[] proxyAddresses = proxyAddressValues.Select(x => x.AsString()).ToArray();

			foreach (string part in proxyAddresses)
			{
				// The match is case-sensitive, so only the lowercase prefix is taken.
				if (part.StartsWith("smtp:"))
				{
					// Drops the five-character prefix and leading whitespace; a blank remainder is
					// skipped.
					string emailAddress = part.Remove(0, 5).TrimStart();
					if (!string.IsNullOrWhiteSpace(emailAddress))
					{
						emailAddresses.Add(emailAddress);
					}
				}
			}

			return emailAddresses.ToArray();
		}
	}
}
