using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
    /// <summary>
    /// Identifies a container of the joined domain by its chain of container names, leaf first
    /// (e.g. "CompromisedUsers", "Garsavia", "System" is CN=CompromisedUsers,CN=Garsavia,CN=System,DC=...).
    /// </summary>
    public class ContainerIdentifier
    {
        private ContainerIdentifier(IActiveDirectoryContainerInformation info)
        {
            Info = info;
        }

        public IActiveDirectoryContainerInformation Info { get; }

        public static ContainerIdentifier FromNameChain(params string[] nameChain)
        {
            return FromNameChain((IEnumerable<string>)nameChain);
        }

        public static ContainerIdentifier FromNameChain(IEnumerable<string> nameChain)
        {
            return new ContainerIdentifier(new ActiveDirectoryContainerInformation(null, nameChain));
        }

        public static ContainerIdentifier FromLdapQuery(string ldapQuery)
        {
            return new ContainerIdentifier(ActiveDirectoryContainerInformation.FromLdapQuery(ldapQuery));
        }

        public override string ToString()
        {
            return Info.ContainerFullName;
        }
    }
}
