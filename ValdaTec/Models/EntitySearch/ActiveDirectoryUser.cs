using System;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Models.EntitySearch
{
    /// <summary>
    /// A user account of the domain as seen by the monitoring and reporting jobs.
    /// </summary>
    public class ActiveDirectoryUser : IActiveDirectoryUserCompromiseInfo
    {
        public string DistinguishedName { get; set; }

        public string NativeGuid { get; set; }

        public Guid ObjectGuid { get; set; }

        /// <summary>sAMAccountName.</summary>
        public string Username { get; set; }

        /// <summary>userPrincipalName.</summary>
        public string Upn { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string DisplayName { get; set; }

        /// <summary>Display name, or else the first and last names.</summary>
        public string FullName => !string.IsNullOrWhiteSpace(DisplayName)
            ? DisplayName
            : string.Join(" ", new[] { FirstName, LastName }.Where(x => !string.IsNullOrWhiteSpace(x)));

        public string Email { get; set; }

        public string[] EmailAddresses { get; set; } = new string[0];

        /// <summary>DNs of the groups the user is a direct member of (memberOf).</summary>
        public string[] Groups { get; set; } = new string[0];

        public int PrimaryGroupId { get; set; }

        /// <summary>False when the account is disabled (userAccountControl bit 0x2).</summary>
        public bool IsActive { get; set; }

        public bool PasswordNeverExpires { get; set; }

        public DateTime WhenCreated { get; set; }

        public DateTime? LastLogon { get; set; }

        public DateTime? PasswordExpires { get; set; }

        public string EffectivePolicyId { get; set; }

        public string EffectivePolicyName { get; set; }

        /// <summary>True when some monitoring policy applies to the user.</summary>
        public bool IsUnderAnyPolicy { get; set; }

        /// <summary>True when the user is a member of a privileged (administrative) group.</summary>
        public bool IsPrivilegedAccount { get; set; }

        public CompromiseTrackingItem CompromiseData { get; set; }

        public GarsaviaAdMonitoredUserData MonitoringData { get; set; }

        /// <summary>Hash that groups users sharing the same password (for usage statistics).</summary>
        public string PwdGrouping { get; set; }

        public bool FailedToCalcPwdGrouping { get; set; }

        /// <summary>True when continuous password protection applies to this user (see <see cref="RefreshStatus"/>).</summary>
        public bool CppEnabled { get; set; }

        /// <summary>True when credential (e-mail + password) monitoring applies to this user (see <see cref="RefreshStatus"/>).</summary>
        public bool CmEnabled { get; set; }

        /// <summary>
        /// Works out which monitoring applies to the user from the user's effective policy, the account state and the
        /// licence (a user beyond the licensed count is not protected).
        /// </summary>
        public void RefreshStatus(IDateTimeProvider dateTimeProvider, SelmeRioSharedSettings settings, IMachinePersistentSettings machinePersistentSettings, IGarsaviaLicenseManager licenseManager)
        {
            var policy = settings?.EnabledMonitoringPolicies.FirstOrDefault(x => string.Equals(x.Id, EffectivePolicyId, StringComparison.OrdinalIgnoreCase));
            if (policy == null || !IsActive)
            {
                CppEnabled = false;
                CmEnabled = false;
                return;
            }

            var plan = licenseManager?.Plan;
            var isProtected = Utilities.IsMonitoredUserProtected(MonitoringData, settings.InitialDailyLicenseScanComplete, plan, null);

            CppEnabled = isProtected && (policy.PasswordMonitoring?.MonitoringEnabled ?? false);
            CmEnabled = isProtected
                        && (policy.CredentialMonitoring?.MonitoringEnabled ?? false)
                        && (plan?.EnabledFeatures?.Contains(AdFeatureTypes.FullCredentialsMonitoring) ?? false);
        }

        /// <summary>
        /// A credential record carrying the user's identity (the secret parts are filled in by the credential cache).
        /// </summary>
        public ActiveDirectoryUserCredentials BuildCredentialObject()
        {
            var credentials = new ActiveDirectoryUserCredentials();
            RefreshCredentialObject(credentials);
            return credentials;
        }

        /// <summary>
        /// Updates the identity fields of a cached credential record from this user; the password data is kept.
        /// </summary>
        public void RefreshCredentialObject(ActiveDirectoryUserCredentials credentials)
        {
            if (credentials == null)
            {
                return;
            }

            credentials.AccountName = Username;
            credentials.FullName = FullName;
            credentials.FirstName = FirstName;
            credentials.LastName = LastName;
            credentials.ObjectGuid = ObjectGuid;
            credentials.NativeGuid = NativeGuid;
            credentials.UserPrincipalName = Upn;
            credentials.EmailAddresses = EmailAddresses ?? new string[0];
        }
    }
}
