// Stand-in for System.DirectoryServices.AccountManagement.PrincipalContext: the store principals are found in and saved
// to. Domain: the domain's directory over LDAP through System.DirectoryServices (serverless ADsPaths unless a server
// name is given; the container defaults to the domain's default naming context). Machine: this computer's own accounts.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public class PrincipalContext : IDisposable
    {
        private readonly bool explicitContainer;
        private string container;
        private bool disposed;

        public PrincipalContext(ContextType contextType) : this(contextType, null, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name, string container)
        {
            if (contextType != ContextType.Domain && contextType != ContextType.Machine)
            {
                throw new ArgumentException("Only domain and machine contexts are supported.", nameof(contextType));
            }

            ContextType = contextType;
            Name = string.IsNullOrEmpty(name) ? null : name;
            this.container = string.IsNullOrEmpty(container) ? null : container;
            explicitContainer = this.container != null;
        }

        public ContextType ContextType { get; }

        /// <summary>Server or domain name given, or null for the computer's own domain (or the computer itself).</summary>
        public string Name { get; }

        /// <summary>Distinguished name under which principals are found and created (domain contexts).</summary>
        public string Container
        {
            get
            {
                if (container == null && ContextType == ContextType.Domain)
                {
                    using (var rootDse = new DirectoryEntry(Path("rootDSE")))
                    {
                        container = rootDse.Properties["defaultNamingContext"].Value?.ToString();
                    }
                }

                return container;
            }
        }

        /// <summary>
        /// Where new principals are created: the container given, else the domain's Users container (as AD's
        /// well-known default container for users and groups).
        /// </summary>
        internal string CreationContainer => explicitContainer ? Container : "CN=Users," + Container;

        public void Dispose()
        {
            disposed = true;
        }

        internal string Path(string dn)
        {
            return (Name == null ? "LDAP://" : "LDAP://" + Name + "/") + dn;
        }

        internal void CheckNotDisposed()
        {
            if (disposed) throw new ObjectDisposedException(nameof(PrincipalContext));
        }

        /// <summary>Objects below <see cref="Container" /> matching <paramref name="filter" />.</summary>
        internal List<DirectoryObject> Search(string filter, IEnumerable<string> attributes)
        {
            CheckNotDisposed();
            var found = new List<DirectoryObject>();
            using (var root = new DirectoryEntry(Path(Container)))
            using (var searcher = new DirectorySearcher(root, filter, attributes.Concat(new[] { "entryDN", "distinguishedName" }).ToArray(), SearchScope.Subtree))
            using (var results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    found.Add(new DirectoryObject(result));
                }
            }

            return found;
        }

        /// <summary>
        /// Sid of the domain (objectSid of its naming context head).
        /// </summary>
        internal SecurityIdentifier GetDomainSid()
        {
            using (var rootDse = new DirectoryEntry(Path("rootDSE")))
            {
                var domainDn = rootDse.Properties["defaultNamingContext"].Value?.ToString();
                using (var domain = new DirectoryEntry(Path(domainDn)))
                {
                    return domain.Properties["objectSid"].Value is byte[] sid ? new SecurityIdentifier(sid, 0) : null;
                }
            }
        }

        /// <summary>
        /// Next free relative identifier of the domain: one above the highest RID among the domain's account SIDs
        /// (the directory here has no RID master to hand one out).
        /// </summary>
        internal SecurityIdentifier AllocateSid()
        {
            var domainSid = GetDomainSid() ?? throw new InvalidOperationException("The domain has no objectSid.");
            var prefix = domainSid.Value + "-";
            var highest = 1000;
            using (var rootDse = new DirectoryEntry(Path("rootDSE")))
            using (var domain = new DirectoryEntry(Path(rootDse.Properties["defaultNamingContext"].Value?.ToString())))
            using (var searcher = new DirectorySearcher(domain, "(objectSid=*)", new[] { "objectSid" }, SearchScope.Subtree))
            using (var results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    var values = result.Properties["objectSid"];
                    if (values.Count == 0 || !(values[0] is byte[] bytes)) continue;
                    var sid = new SecurityIdentifier(bytes, 0).Value;
                    if (sid.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(sid.Substring(prefix.Length), out var rid))
                    {
                        highest = Math.Max(highest, rid);
                    }
                }
            }

            return new SecurityIdentifier(prefix + (highest + 1));
        }

        /// <summary>Whether this computer has a local account of that name (its account database).</summary>
        internal bool LocalAccountExists(string name)
        {
            CheckNotDisposed();
            const string passwd = "/etc/passwd";
            if (!File.Exists(passwd)) return false;
            return File.ReadAllLines(passwd)
                .Select(line => line.Split(':')[0])
                .Any(account => string.Equals(account, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
