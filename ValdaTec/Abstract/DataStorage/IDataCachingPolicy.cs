/*
 * Supplies read-only TimeSpan values named after lookups such as domain attributes, distinguished
 * names, naming contexts and located domain controllers; the type matches the ttl parameter that
 * IDataCache accepts.
 */
using System;

namespace ValdaTec.Abstract.DataStorage
{
    public interface IDataCachingPolicy
    {
        TimeSpan DomainLevelAttributes { get; }
        TimeSpan FineGrainedPasswordPolicySettingsReadFromWindows { get; }
        TimeSpan GetParentDistinguishedName { get; }
        TimeSpan GetDistinguishedName { get; }
        TimeSpan GetServerVersions { get; }
        TimeSpan NormalizeDomainNameToDnsName { get; }
        TimeSpan NormalizeDomainNameToNetBiosName { get; }
        TimeSpan ReadGarsaviaSettingsFromAd { get; }
        TimeSpan FineGrainedPasswordPolicySettingsReadFromGarsavia { get; }
        TimeSpan NamingContexts { get; }
        TimeSpan LocatedDomainController { get; }
        TimeSpan IsDomainControllerReadOnly { get; }
        /// <summary>
        /// Named as a general period rather than after a specific lookup.
        /// </summary>
        TimeSpan ChangesOftenPeriod { get; }
    }
}
