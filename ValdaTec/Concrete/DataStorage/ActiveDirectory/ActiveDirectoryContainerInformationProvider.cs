using System.Collections.Generic;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory
{
    public class ActiveDirectoryContainerInformationProvider : IActiveDirectoryContainerInformationProvider
    {
        public IActiveDirectoryContainerInformation GetInfo(IEnumerable<string> nameChain)
        {
            return new ActiveDirectoryContainerInformation(null, nameChain);
        }

        public IActiveDirectoryContainerInformation GetInfoLdap(string ldapQuery)
        {
            return ActiveDirectoryContainerInformation.FromLdapQuery(ldapQuery);
        }

        public string GetDefaultNamingContext()
        {
            using (var rootDse = new System.DirectoryServices.DirectoryEntry("LDAP://rootDSE"))
            {
                rootDse.RefreshCache(new[] { "defaultNamingContext" });
                return rootDse.Properties["defaultNamingContext"].Value?.ToString();
            }
        }
    }
}
