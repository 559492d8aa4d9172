/*
 * Converts the current shared settings model down to version 4, which has a single monitoring
 * setup instead of a list of monitoring policies. The default monitoring policy supplies all of
 * the V4 monitored-user, monitoring and password-policy values, and any other policies are left
 * out. Directory entries are not copied from their stored fields. ConvertPathObject looks each one
 * up again by its NativeGuid through the directory access provider, and entries that are null,
 * have no GUID or cannot be found are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Abstract;
using ValdaTec.Models;
using ValdaTec.Models.Ldap;
using ValdaTec.Abstract.ActiveDirectory;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion.ModelConverters.SharedSettings
{
    public class SharedSettingsModelConverterV5ToV4 : ISettingsModelConverter<SelmeRioSharedSettings, SelmeRioSharedSettingsV4>
    {
        /// <summary>
        /// Used only by ConvertPathObject to record null paths and failed lookups.
        /// </summary>
        private readonly ILoggerService loggerService;
        /// <summary>
        /// Queried once for each path object, so the cost of a conversion grows with the number of
        /// users, groups and containers in the default policy.
        /// </summary>
        private readonly IAdDataAccessProvider adDataAccessProvider;

        public SharedSettingsModelConverterV5ToV4(ILoggerService loggerService, IAdDataAccessProvider adDataAccessProvider)
        {
            this.loggerService = loggerService;
            this.adDataAccessProvider = adDataAccessProvider;
        }

        public void Convert(SelmeRioSharedSettings fromSettings, SelmeRioSharedSettingsV4 toSettings)
        {
            toSettings.ApiKey = fromSettings.ApiKey;
            toSettings.InitialSetupComplete = fromSettings.InitialSetupComplete;
            toSettings.InitialScanComplete = fromSettings.InitialScanComplete;

            // General
            toSettings.General.NetworkTimeout = fromSettings.General.NetworkTimeout;
            toSettings.General.NistComplianceSelected = fromSettings.General.NistComplianceSelected;
            // Configured is true if NIST compliance was selected or initial setup is complete. For
            // example, not selected with setup complete gives true, and only the case where both
            // are false gives false.
            toSettings.General.NistComplianceConfigured = fromSettings.General.NistComplianceSelected || fromSettings.InitialSetupComplete;
            toSettings.Administration.AdministrativeNotificationEmailAddresses = fromSettings.Administration.AdministrativeNotificationEmailAddresses.ToArray();

            // Administration
            toSettings.Administration.PeriodicSummaryEmail.Enabled = fromSettings.Administration.PeriodicSummaryEmail.Enabled;
            toSettings.Administration.PeriodicSummaryEmail.Schedule = fromSettings.Administration.PeriodicSummaryEmail.Schedule;

            // User Policy Client
            toSettings.Client.DisableGarsaviaCredentialProvider = fromSettings.Client.DisableGarsaviaCredentialProvider;
            // Set to true on every conversion, whatever the source model holds.
            toSettings.Client.DisableSystemPasswordCredentialProvider = true;

            // Custom Password Dictionary
            toSettings.CustomPasswordDictionary.Enabled = fromSettings.CustomPasswordDictionary.Enabled;
            toSettings.CustomPasswordDictionary.DictionaryEntries = fromSettings.CustomPasswordDictionary.DictionaryEntries.ToArray();

            // Simplified Monitoring - Treat the Default monitoring policy as what becomes the simplified monitoring
            SelmeRioSharedSettingsV5.MonitoringPolicy defaultPolicy = fromSettings.GetAllMonitoringPoliciesForConversionOperations().First(p => p.IsDefault);

            // First throws when no policy is marked default and takes the earliest one when
            // several are. EnforceForAllUsers is true only if one of the policy's groups has a
            // display name exactly equal to "Domain Users", compared case-sensitively on the
            // stored name before any directory lookup.
            toSettings.MonitoredUsers.EnforceForAllUsers = defaultPolicy.MonitoredUsers.Groups.FirstOrDefault(x => x.DisplayName == "Domain Users") != null;
            toSettings.MonitoredUsers.DisableRecursiveChecks = defaultPolicy.MonitoredUsers.DisableRecursiveChecks;
            // Each entry goes through ConvertPathObject and null results are filtered out, so a V4
            // list can be shorter than its source. For example, three stored users of which one
            // has no NativeGuid leave two.
            toSettings.MonitoredUsers.Users = defaultPolicy.MonitoredUsers.Users.Select(ConvertPathObject).Where(x => x != null).ToArray();
            toSettings.MonitoredUsers.ContainersOUs = defaultPolicy.MonitoredUsers.ContainersOUs.Select(ConvertPathObject).Where(x => x != null).ToArray();
            toSettings.MonitoredUsers.Groups = defaultPolicy.MonitoredUsers.Groups.Select(ConvertPathObject).Where(x => x != null).ToArray();

            // Simplified Monitoring
            toSettings.PasswordMonitoring.DelegateServerMachineId = fromSettings.General.DelegateServerMachineId;
            toSettings.PasswordMonitoring.IntervalInMinutes = Constants.UserMonitoringInterval;
            toSettings.PasswordMonitoring.MonitoringEnabled = defaultPolicy.PasswordMonitoring.MonitoringEnabled;
            toSettings.PasswordMonitoring.NotifyAccountUser = defaultPolicy.PasswordMonitoring.NotifyAccountUser;
            toSettings.PasswordMonitoring.RemediationAction = defaultPolicy.PasswordMonitoring.RemediationAction;
            toSettings.PasswordMonitoring.RemediationDelay = defaultPolicy.PasswordMonitoring.RemediationDelay;

            // Password Policy
            toSettings.PasswordPolicy.EnforceOnPasswordReset = defaultPolicy.PasswordPolicy.EnforceOnPasswordReset;
            toSettings.PasswordPolicy.ExposedPasswordsOnly = defaultPolicy.PasswordPolicy.ExposedPasswordsOnly;
            toSettings.PasswordPolicy.FuzzyPasswordMatching = defaultPolicy.PasswordPolicy.FuzzyPasswordMatching;
            toSettings.PasswordPolicy.RootPasswordDetection = defaultPolicy.PasswordPolicy.RootPasswordDetection;

            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled = defaultPolicy.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled;
            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance = defaultPolicy.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance;
            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst = defaultPolicy.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst;

            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName = defaultPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName;
            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail = defaultPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail;
            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName = defaultPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName;
        }

        /// <summary>
        /// Resolves a stored path against the directory by its NativeGuid and builds a V1 path from
        /// the live object, requesting only the sAMAccountName, userPrincipalName and cn
        /// attributes. It returns null for a null path, for a blank GUID, or when the lookup
        /// returns no object.
        /// </summary>
        private ActiveDirectoryPathV1 ConvertPathObject(ActiveDirectoryPath path)
        {
            if (path == null)
            {
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation, $"Cannot convert path object. It is null.");
                return null;
            }

            // A null, empty or whitespace GUID skips the lookup and falls through to return null
            // without writing any log entry.
            if (!String.IsNullOrWhiteSpace(path.NativeGuid))
            {
                LdapDirectoryObject ldapObj = adDataAccessProvider.GetObjectByNativeGuid(null, path.NativeGuid,
                    new[] { "sAMAccountName", "userPrincipalName", "cn" });

                if (ldapObj != null)
                {
                    // Path takes the object's distinguished name, and the other three fields come
                    // from the requested attributes. The null-conditional operators leave a field
                    // null when its attribute or value is null.
                    return new ActiveDirectoryPathV1()
                    {
                        Path = ldapObj.DistinguishedName,
                        DisplayName = ldapObj.Attributes["cn"]?.Value?.AsString(),
                        AccountName = ldapObj.Attributes["sAMAccountName"]?.Value?.AsString(),
                        UserPrincipalName = ldapObj.Attributes["userPrincipalName"]?.Value?.AsString(),
                    };
                }
                else
                    loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation, $"Unable to convert path object - NativeGuid: {path.NativeGuid}");
            }

            // Reached for a blank GUID or a failed lookup, and the caller's Where filter drops
            // these nulls.
            return null;
        }
    }
}
