using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Models.Ldap;
using ValdaTec.PInvoke.NetApi32;

namespace ValdaTec.Models.ActiveDirectory
{
    /// <summary>
    /// Describes how to open an LDAP session to a domain.
    /// </summary>
    public class AdDataAccessSessionOptions
    {
        /// <param name="domainName">The domain to connect to. Used to locate a domain controller when no hosts are given.</param>
        /// <param name="hosts">Domain controllers to try, in order of preference. May be empty.</param>
        /// <param name="username">The identity for a simple bind; null to bind as the current process (Negotiate).</param>
        /// <param name="password">The password for a simple bind.</param>
        /// <param name="connectTimeout">The timeout of the connection.</param>
        /// <param name="searchTimeout">The time limit of each search.</param>
        /// <param name="searchPageSize">The page size of paged searches.</param>
        public AdDataAccessSessionOptions(
            string domainName,
            IEnumerable<string> hosts,
            string username,
            string password,
            TimeSpan connectTimeout,
            TimeSpan searchTimeout,
            uint searchPageSize)
        {
            DomainName = domainName;
            Hosts = (hosts ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            Username = username;
            Password = password;
            ConnectTimeout = connectTimeout;
            SearchTimeout = searchTimeout;
            SearchPageSize = searchPageSize;
        }

        public string DomainName { get; }

        public IReadOnlyList<string> Hosts { get; }

        public string Username { get; }

        public string Password { get; }

        public TimeSpan ConnectTimeout { get; }

        public TimeSpan SearchTimeout { get; }

        public uint SearchPageSize { get; }

        /// <summary>
        /// True when a simple bind with <see cref="Username" /> and <see cref="Password" /> is used; otherwise the session
        /// binds as the current process with Negotiate.
        /// </summary>
        public bool UseSimpleBind => !string.IsNullOrEmpty(Username);

        public LdapProtocolVersion ProtocolVersion { get; set; } = LdapProtocolVersion.LdapVersion3;

        /// <summary>
        /// Signs and seals the LDAP traffic. Only applies to Negotiate binds.
        /// </summary>
        public bool UseEncryption { get; set; } = true;

        public bool AutoReconnect { get; set; } = true;

        /// <summary>
        /// Flags for locating a domain controller of <see cref="DomainName" /> when no hosts are given.
        /// </summary>
        public DSGETDCNAME_FLAGS DsGetDcNameFlags { get; set; } = DSGETDCNAME_FLAGS.DS_DIRECTORY_SERVICE_REQUIRED | DSGETDCNAME_FLAGS.DS_WRITABLE_REQUIRED;
    }
}
