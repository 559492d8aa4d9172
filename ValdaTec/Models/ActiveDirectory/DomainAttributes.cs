using System.Security.Principal;
using Newtonsoft.Json;

namespace ValdaTec.Models.ActiveDirectory
{
    /// <summary>
    /// Domain-level attributes read from the head of the domain naming context.
    /// </summary>
    public class DomainAttributes
    {
        public DomainAttributes(string defaultNamingContext,
            SecurityIdentifier domainSid,
            string domainRid,
            string domainDnsName,
            string domainNetBiosName,
            int domainFunctionalLevel,
            WindowsDomainPasswordPolicySettings defaultPasswordPolicy)
        {
            DefaultNamingContext = defaultNamingContext;
            DomainSid = domainSid;
            DomainRid = domainRid;
            DomainDnsName = domainDnsName;
            DomainNetBiosName = domainNetBiosName;
            DomainFunctionalLevel = domainFunctionalLevel;
            DefaultPasswordPolicy = defaultPasswordPolicy;
        }

        public string DefaultNamingContext { get; }

        [JsonConverter(typeof(SecurityIdentifierJsonConverter))]
        public SecurityIdentifier DomainSid { get; }

        /// <summary>The domain part of the SID after "S-1-5-21-" (e.g. "1004336348-1177238915-682003330").</summary>
        public string DomainRid { get; }

        public string DomainDnsName { get; }

        public string DomainNetBiosName { get; }

        /// <summary>msDS-Behavior-Version of the domain.</summary>
        public int DomainFunctionalLevel { get; }

        public WindowsDomainPasswordPolicySettings DefaultPasswordPolicy { get; }
    }
}
