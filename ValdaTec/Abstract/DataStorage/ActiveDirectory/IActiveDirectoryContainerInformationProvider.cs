using System.Collections.Generic;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory
{
    public interface IActiveDirectoryContainerInformationProvider
    {
        IActiveDirectoryContainerInformation GetInfo(IEnumerable<string> nameChain);

        IActiveDirectoryContainerInformation GetInfoLdap(string ldapQuery);

        /// <summary>
        /// Gets the default naming context (RootDSE defaultNamingContext) of the domain, e.g. "DC=example,DC=local".
        /// </summary>
        string GetDefaultNamingContext();
    }
}
