using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Garsavia.Tests.ValdaTec;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models.Ldap;

namespace Garsavia.Tests.ActiveDirectory
{
    /// <summary>
    /// SolraLio's own container (its ContainerRegistration), whose IAdDataAccessProvider reaches the AD stand-in through
    /// LdapApiProvider and wldap32; objects a test adds are deleted again when it is disposed.
    /// </summary>
    internal sealed class AdContext : IDisposable
    {
        public const string Domain = "DC=garsavia,DC=test";
        private readonly List<string> created = new List<string>();
        private readonly List<string> groups = new List<string>();

        public AdContext()
        {
            RegistryCollection.ResetTestRoot();
            Container = global::SolraLio.ContainerRegistration.RegisterServices();
            Ad = Container.Resolve<IAdDataAccessProvider>();
        }

        public IContainer Container { get; }

        public IAdDataAccessProvider Ad { get; }

        /// <summary>Deletes <paramref name="dn"/> (and what is below it) when the test ends, if it still exists.</summary>
        public string Created(string dn)
        {
            created.Insert(0, dn);
            return dn;
        }

        /// <summary>
        /// Deletes the group <paramref name="dn"/> when the test ends. It is given a member first: the AD stand-in's
        /// memberOf upkeep (slapd's memberof overlay) stops the server when a group without members is deleted.
        /// </summary>
        public void CreatedGroup(string dn)
        {
            Created(dn);
            groups.Add(dn);
        }

        public void Dispose()
        {
            foreach (var dn in created.Where(Ad.ObjectExists))
            {
                if (groups.Contains(dn))
                {
                    Ad.SetObjectAttributes(dn, new LdapDirectoryObjectAttribute("member", new[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.String, (object)("CN=Administrator,CN=Users," + Domain)) }));
                }

                Ad.DeleteObject(dn, true);
            }

            Container.Dispose();
        }
    }
}
