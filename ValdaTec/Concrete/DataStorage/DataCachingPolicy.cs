using System;
using ValdaTec.Abstract.DataStorage;

namespace ValdaTec.Concrete.DataStorage
{
    /// <summary>
    /// How long each kind of data read from AD or Windows stays cached. Programs with other needs derive from it
    /// (e.g. the client utility, which always reads the settings fresh).
    /// </summary>
    public class DataCachingPolicy : IDataCachingPolicy
    {
        /// <summary>Domain-wide attributes (functional level, lockout and password defaults) rarely change.</summary>
        public virtual TimeSpan DomainLevelAttributes => TimeSpan.FromHours(1);

        public virtual TimeSpan FineGrainedPasswordPolicySettingsReadFromWindows => TimeSpan.FromMinutes(5);

        public virtual TimeSpan GetParentDistinguishedName => TimeSpan.FromHours(1);

        public virtual TimeSpan GetDistinguishedName => TimeSpan.FromHours(1);

        public virtual TimeSpan GetServerVersions => TimeSpan.FromMinutes(5);

        public virtual TimeSpan NormalizeDomainNameToDnsName => TimeSpan.FromHours(1);

        public virtual TimeSpan NormalizeDomainNameToNetBiosName => TimeSpan.FromHours(1);

        /// <summary>The product's shared settings: short, so that changes made on another machine arrive quickly.</summary>
        public virtual TimeSpan ReadGarsaviaSettingsFromAd => TimeSpan.FromMinutes(1);

        public virtual TimeSpan FineGrainedPasswordPolicySettingsReadFromGarsavia => TimeSpan.FromMinutes(1);

        public virtual TimeSpan NamingContexts => TimeSpan.FromHours(1);

        public virtual TimeSpan LocatedDomainController => TimeSpan.FromMinutes(15);

        public virtual TimeSpan IsDomainControllerReadOnly => TimeSpan.FromHours(1);

        /// <summary>Data that changes often (e.g. the versions stamped on the servers' containers).</summary>
        public virtual TimeSpan ChangesOftenPeriod => TimeSpan.FromMinutes(1);
    }
}
