/*
 * Resolves the name of the domain this machine belongs to and caches it in the instance. The
 * directory provider's default naming context is converted to dotted form and saved to persistent
 * settings. If that lookup throws, the last saved value is used instead, and the original
 * exception is rethrown only when no saved value exists.
 */
using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DataStorage.Local.Settings;

namespace ValdaTec.Concrete
{
	public class DomainIdentifier : IDomainIdentifier
	{
		#region constructors
		public DomainIdentifier(IActiveDirectoryContainerInformationProvider infoProvider, IMachinePersistentSettings persistentSettings)
		{
			this.infoProvider = infoProvider;
			this.persistentSettings = persistentSettings;
		}
		#endregion

		#region public functions
		public string DomainName
		{
			get
			{
				// Only a non-blank value counts as cached, so a failed lookup with no saved
				// fallback is retried on the next read.
				if (string.IsNullOrWhiteSpace(domainName))
				{
					try
					{
						var dn = infoProvider.GetDefaultNamingContext();
						// For example, "DC=a,DC=b" becomes "a.b": the ",DC=" separators turn into
						// dots first, and then the leading "DC=" is removed.
						domainName = dn.Replace(",DC=", ".").Replace("DC=", string.Empty);
						persistentSettings.MemberDomain = domainName; // save for later fallback lookups
					}
					catch (Exception)
					{
						domainName = persistentSettings.MemberDomain; // try to fallback to last saved value
						if (string.IsNullOrWhiteSpace(domainName)) // exception if still empty
						{
							throw;
						}
					}
				}

				return domainName;
			}

		}
		#endregion

		#region private fields
		private readonly IActiveDirectoryContainerInformationProvider infoProvider;
		private readonly IMachinePersistentSettings persistentSettings;
		private string domainName;
		#endregion
	}
}
