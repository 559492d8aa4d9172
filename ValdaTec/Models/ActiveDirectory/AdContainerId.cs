using System;
using System.Linq;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Models.ActiveDirectory
{
    /// <summary>
    /// Identifies a container in the domain's directory that holds product data (or a well-known AD container).
    /// Factory methods build the DN below CN=System of the given domain (the joined domain when none is given).
    /// </summary>
    public class AdContainerId
    {
        private const string GarsaviaName = "Garsavia";

        public AdContainerId(string distinguishedName)
        {
            if (string.IsNullOrWhiteSpace(distinguishedName))
            {
                throw new ArgumentException(@"Missing required value.", nameof(distinguishedName));
            }

            DistinguishedName = DistinguishedName.Create(distinguishedName);
        }

        public AdContainerId(DistinguishedName distinguishedName)
        {
            DistinguishedName = distinguishedName ?? throw new ArgumentNullException(nameof(distinguishedName));
        }

        public DistinguishedName DistinguishedName { get; }

        /// <summary>ADSI path of the container (LDAP://dn).</summary>
        public string LdapQuery => DistinguishedName.ToAdsiString();

        public string Path => DistinguishedName.ToString();

        public override string ToString()
        {
            return DistinguishedName.ToString();
        }

        /// <summary>
        /// Builds an id from container names, leaf first, below the naming context of the joined domain.
        /// </summary>
        public static AdContainerId FromPathSegments(params string[] segments)
        {
            return FromPathSegmentsInDomain(null, segments);
        }

        public static AdContainerId FromPathSegmentsInDomain(string domain, params string[] segments)
        {
            var rdns = segments.Select(x => RelativeDistinguishedName.Create("CN", x).ToString());

            return new AdContainerId(string.Join(",", rdns.Concat(new[] { GetNamingContext(domain) })));
        }

        // Product containers

        public static AdContainerId GarsaviaParent(string domain = null) => FromPathSegmentsInDomain(domain, "System");
        public static AdContainerId Garsavia(string domain = null) => FromPathSegmentsInDomain(domain, GarsaviaName, "System");
        public static AdContainerId GarsaviaTest(string domain = null) => FromPathSegmentsInDomain(domain, GarsaviaName + "Test", "System");

        public static AdContainerId GarsaviaGlobalSettings(string domain = null) => Child(Garsavia(domain), "GlobalSettings");
        public static AdContainerId GarsaviaGlobalSettingsVersion(string domain = null, int version = 5) => Child(GarsaviaGlobalSettings(domain), "V" + version);

        public static AdContainerId GarsaviaCurrentDelegate(string domain = null) => Child(Garsavia(domain), "CurrentDelegate");

        public static AdContainerId GarsaviaServers(string domain = null) => Child(Garsavia(domain), "Servers");
        public static AdContainerId GarsaviaServer(string machineId) => Child(GarsaviaServers(), machineId);
        public static AdContainerId GarsaviaServerDeltas(string machineId) => Child(GarsaviaServer(machineId), "Deltas");
        public static AdContainerId GarsaviaServerFullDataSets(string machineId) => Child(GarsaviaServer(machineId), "FullDataSets");
        public static AdContainerId GarsaviaServerHealthStatus(string machineId) => Child(GarsaviaServer(machineId), "HealthStatus");
        public static AdContainerId GarsaviaServerDismissedAlerts(string machineId) => Child(GarsaviaServer(machineId), "DismissedAlerts");
        public static AdContainerId GarsaviaServerRemoteCommandRequests(string machineId) => Child(GarsaviaServer(machineId), "RemoteCommandRequests");
        public static AdContainerId GarsaviaServerRemoteCommandResponses(string machineId) => Child(GarsaviaServer(machineId), "RemoteCommandResponses");

        public static AdContainerId GarsaviaMonitoredUsers(string domain = null) => Child(Garsavia(domain), "MonitoredUsers");
        public static AdContainerId GarsaviaMonitoredUser(string nativeGuid) => Child(GarsaviaMonitoredUsers(), nativeGuid);

        public static AdContainerId GarsaviaCompromisedUsers(string domain = null) => Child(Garsavia(domain), "CompromisedUsers");
        public static AdContainerId GarsaviaCompromisedUser(string nativeGuid) => Child(GarsaviaCompromisedUsers(), nativeGuid);
        public static AdContainerId GarsaviaCompromisedUserOverride(string nativeGuid, string actionId) => Child(GarsaviaCompromisedUser(nativeGuid), actionId);

        public static AdContainerId GarsaviaDeferredApiCalls(string domain = null) => Child(Garsavia(domain), "DeferredApiCalls");

        public static AdContainerId GarsaviaClientPasswordPolicies(string domain) => Child(Garsavia(domain), "ClientPasswordPolicies");
        public static AdContainerId GarsaviaClientPasswordPolicy(string domain, string policyName) => Child(GarsaviaClientPasswordPolicies(domain), policyName);

        // Legacy product containers (read by the settings and storage migrations)

        public static AdContainerId GarsaviaDelayedRemediation(string domain = null) => Child(Garsavia(domain), "DelayedRemediation");
        public static AdContainerId GarsaviaCompromiseNotification(string domain = null) => Child(Garsavia(domain), "CompromiseNotification");


        public static AdContainerId GarriRex(string domain = null) => FromPathSegmentsInDomain(domain, "GarriRex", "System");

        // Windows containers

        /// <summary>The Password Settings Container holding the fine-grained password policies (PSOs).</summary>
        public static AdContainerId WindowsPasswordSettings(string domain = null) => FromPathSegmentsInDomain(domain, "Password Settings Container", "System");

        private static AdContainerId Child(AdContainerId parent, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException(@"Missing container name below " + parent, nameof(name));
            }

            return new AdContainerId(parent.DistinguishedName.Append(RelativeDistinguishedName.Create("CN", name)));
        }

        private static string GetNamingContext(string domain)
        {
            // a NetBIOS name (GARSAVIA) reaches its naming context the way the product resolves domain names
            var converter = string.IsNullOrWhiteSpace(domain) || domain.Contains('.') ? null : ContainerHolder.Resolve<ValdaTec.Abstract.IDomainNameConverter>();
            if (converter != null)
            {
                return converter.GetNamingContextFromDomainName(domain);
            }

            var domainName = string.IsNullOrWhiteSpace(domain) ? Utilities.GetJoinedDomainName() : domain;

            if (string.IsNullOrWhiteSpace(domainName))
            {
                throw new ApplicationException("Cannot identify the domain this machine (" + Environment.MachineName + ") is joined to.");
            }

            return string.Join(",", domainName.Trim().TrimEnd('.').Split('.').Select(x => "DC=" + x));
        }
    }
}
