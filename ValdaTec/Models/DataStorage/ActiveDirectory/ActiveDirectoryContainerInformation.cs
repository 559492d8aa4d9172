using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
    /// <summary>
    /// Container information built from a chain of container names (leaf first) below a domain naming context.
    /// </summary>
    public class ActiveDirectoryContainerInformation : IActiveDirectoryContainerInformation
    {
        private readonly string namingContext;

        /// <param name="namingContext">Domain naming context (DC=...); null for the joined domain.</param>
        /// <param name="nameChain">Container names, leaf first.</param>
        public ActiveDirectoryContainerInformation(string namingContext, IEnumerable<string> nameChain)
        {
            NameChain = (nameChain ?? Enumerable.Empty<string>()).ToArray();
            if (NameChain.Length == 0 || NameChain.Any(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException(@"A container name chain needs at least one non-empty name.", nameof(nameChain));
            }

            this.namingContext = string.IsNullOrWhiteSpace(namingContext)
                ? string.Join(",", Utilities.GetJoinedDomainName().Trim().TrimEnd('.').Split('.').Select(x => "DC=" + x))
                : namingContext;
        }

        public static ActiveDirectoryContainerInformation FromLdapQuery(string ldapQuery)
        {
            var dn = DistinguishedName.Create(ldapQuery);
            var namingContext = string.Join(",", dn.GetNamingContext().Select(x => x.ToString()));
            var names = dn.GetDnRelativeToNamingContext().Select(x => x.Value);

            return new ActiveDirectoryContainerInformation(namingContext, names);
        }

        public string[] NameChain { get; }

        public string Name => NameChain[0];

        public string ContainerFullName =>
            string.Join(",", NameChain.Select(x => RelativeDistinguishedName.Create("CN", x).ToString()).Concat(new[] { namingContext }));

        public string ContainerLdapQuery => "LDAP://" + ContainerFullName;

        public bool Exists()
        {
            return DirectoryEntry.Exists(ContainerLdapQuery);
        }

        public IActiveDirectoryContainerInformation GetParentInfo()
        {
            return NameChain.Length > 1 ? new ActiveDirectoryContainerInformation(namingContext, NameChain.Skip(1)) : null;
        }
    }
}
