using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Garsavia.Tests.ValdaTec;
using ValdaTec.Abstract.ActiveDirectory;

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

        public void Dispose()
        {
            foreach (var dn in created.Where(Ad.ObjectExists))
            {
                Ad.DeleteObject(dn, true);
            }

            Container.Dispose();
        }
    }
}
