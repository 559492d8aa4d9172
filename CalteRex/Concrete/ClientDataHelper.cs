using System;
using System.Linq;
using System.Runtime.InteropServices;
using CalteRex.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.CredentialManagement;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace CalteRex.Concrete
{
    /// <summary>
    /// Reads from AD what the client needs about one user at password change time: the user's identity, monitoring
    /// record and effective Windows and Garsavia password policies.
    /// </summary>
    [ComVisible(false)]
    public class ClientDataHelper : IClientDataHelper
    {
        /// <summary>LDAP timeouts for the client: the logon screen must not wait long for an unreachable DC.</summary>
        public static readonly TimeSpan ClientConnectTimeout = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan ClientSearchTimeout = TimeSpan.FromSeconds(15);

        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IEntityFinder entityFinder;
        private readonly IDomainPasswordPolicyProvider domainPasswordPolicyProvider;
        private readonly IUserEffectivePolicyIdentifier userEffectivePolicyIdentifier;
        private readonly IAdAccessIssueStatusReporter adAccessIssueStatusReporter;
        private readonly IPrincipalIdentifier principalIdentifier;
        private readonly IActiveDirectoryUserCredentialBuilder credentialBuilder;
        private readonly ILoggerService logger;

        public ClientDataHelper(IAdDataAccessProvider adDataAccessProvider, IEntityFinder entityFinder,
            IDomainPasswordPolicyProvider domainPasswordPolicyProvider, IUserEffectivePolicyIdentifier userEffectivePolicyIdentifier,
            IAdAccessIssueStatusReporter adAccessIssueStatusReporter, IPrincipalIdentifier principalIdentifier,
            IActiveDirectoryUserCredentialBuilder credentialBuilder, ILoggerService logger)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.entityFinder = entityFinder;
            this.domainPasswordPolicyProvider = domainPasswordPolicyProvider;
            this.userEffectivePolicyIdentifier = userEffectivePolicyIdentifier;
            this.adAccessIssueStatusReporter = adAccessIssueStatusReporter;
            this.principalIdentifier = principalIdentifier;
            this.credentialBuilder = credentialBuilder;
            this.logger = logger;
        }

        public void InitDefaultTimeoutsForClient()
        {
            adDataAccessProvider.DefaultConnectTimeout = ClientConnectTimeout;
            adDataAccessProvider.DefaultSearchTimeout = ClientSearchTimeout;
        }

        public GarsaviaAdMonitoredUserData GetMonitoredUserData(string nativeGuid)
        {
            if (string.IsNullOrWhiteSpace(nativeGuid))
                return null;

            var containerId = AdContainerId.GarsaviaMonitoredUser(nativeGuid);
            return adDataAccessProvider.ReadUrlPayload<GarsaviaAdMonitoredUserData>(containerId.DistinguishedName.ToString());
        }

        public WindowsDomainPasswordPolicySettings GetEffectiveWindowsPasswordPolicy(string domainName, string username)
        {
            return domainPasswordPolicyProvider.GetEffectiveWindowsPasswordPolicySettings(domainName, username);
        }

        public SelmeRioSharedSettingsV5.MonitoringPolicy GetEffectiveGarsaviaPasswordPolicy(string domainName, string username,
            SelmeRioSharedSettings settings)
        {
            if (settings == null)
                return null;

            var result = userEffectivePolicyIdentifier.GetEffectiveUserPolicy(settings, domainName, username, adAccessIssueStatusReporter);
            return result?.EffectivePolicy;
        }

        public ActiveDirectoryUserCredentials GetAdUserCredObject(string domainName, string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                return null;

            var lookup = entityFinder.LookupUser(domainName, username);
            if (lookup == null || string.IsNullOrWhiteSpace(lookup.NativeGuid))
                return null;

            return credentialBuilder.BuildByNativeGuid(domainName, lookup.NativeGuid, adAccessIssueStatusReporter);
        }

        /// <summary>
        /// The NetBIOS domain name of "DOMAIN\user" or of a UPN found in AD; null when it cannot be told.
        /// </summary>
        public string TryGetUserDomainName(string specifiedUsername)
        {
            var parts = TrySplitUsername(specifiedUsername);
            return parts.Length == 2 ? parts[0] : null;
        }

        /// <summary>
        /// The account name of "DOMAIN\user", of a UPN found in AD, or the name itself when it has no domain part;
        /// null when it cannot be told.
        /// </summary>
        public string TryGetUserName(string specifiedUsername)
        {
            if (string.IsNullOrWhiteSpace(specifiedUsername))
                return null;

            var parts = TrySplitUsername(specifiedUsername);
            if (parts.Length == 2)
                return parts[1];

            var trimmed = specifiedUsername.Trim();
            return trimmed.Contains("\\") || trimmed.Contains("@") ? null : trimmed;
        }

        private string[] TrySplitUsername(string specifiedUsername)
        {
            if (string.IsNullOrWhiteSpace(specifiedUsername))
                return new string[0];

            try
            {
                return principalIdentifier.SplitFqun(specifiedUsername.Trim()) ?? new string[0];
            }
            catch (Exception ex)
            {
                logger.Debug(LogEventCategory.Debug, LogEventFunctionalArea.General,
                    "Unable to split user name " + specifiedUsername + ": " + ex.GetType().Name + " - " + ex.Message);
                return new string[0];
            }
        }
    }
}
