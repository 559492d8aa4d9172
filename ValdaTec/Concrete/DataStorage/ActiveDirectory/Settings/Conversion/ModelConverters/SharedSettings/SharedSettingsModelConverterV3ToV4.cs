/*
 * Carries a version 3 shared-settings object forward to version 4 through one Convert call that
 * writes into a caller-supplied target. Most values copy straight across. The changes are that
 * Timeout becomes General.NetworkTimeout, the notification addresses move from General to
 * Administration, and InitialScanComplete is forced to true for installs set up under a major
 * version below 3. Path lists for users, groups and containers are rebuilt entry by entry, and
 * list-valued settings are copied into fresh arrays, so the target's arrays are not the source's.
 */
using System;
using System.Linq;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion.ModelConverters.SharedSettings
{
    public class SharedSettingsModelConverterV3ToV4 : ISettingsModelConverter<SelmeRioSharedSettingsV3, SelmeRioSharedSettingsV4>
    {
        /// <summary>
        /// Works only through property assignments on toSettings, whose nested sections must
        /// already exist. A null source list makes Select or ToArray throw partway through the
        /// copy.
        /// </summary>
        public void Convert(SelmeRioSharedSettingsV3 fromSettings, SelmeRioSharedSettingsV4 toSettings)
        {
            toSettings.ApiKey = fromSettings.ApiKey;
            toSettings.InitialSetupComplete = fromSettings.InitialSetupComplete;
            toSettings.InitialScanComplete = fromSettings.InitialScanComplete;
            
            // Treats an install as already scanned when setup finished, no scan was recorded and
            // GarsaviaVersion has a major number below 3. For example, setup true, scan false and
            // version 2.x gives true. The same flags at 3.0 leave it false, and so does setup
            // false at any version.
            if (!fromSettings.InitialScanComplete && fromSettings.InitialSetupComplete && fromSettings.GarsaviaVersion.Major < 3)
            { 
                toSettings.InitialScanComplete = true;
            }
            
            // Timeout is renamed NetworkTimeout; the value itself is copied unchanged.
            toSettings.General.NetworkTimeout = fromSettings.General.Timeout;
            toSettings.General.NistComplianceSelected = fromSettings.General.NistComplianceSelected;
            toSettings.General.NistComplianceConfigured = fromSettings.General.NistComplianceConfigured;

            // The address array moves from General to Administration, and ToArray gives the target
            // its own copy.
            toSettings.Administration.AdministrativeNotificationEmailAddresses =
                fromSettings.General.AdministrativeNotificationEmailAddresses.ToArray();

            toSettings.Administration.PeriodicSummaryEmail.Enabled = fromSettings.Administration.PeriodicSummaryEmail.Enabled;
            toSettings.Administration.PeriodicSummaryEmail.Schedule = fromSettings.Administration.PeriodicSummaryEmail.Schedule;
            
            toSettings.Client.DisableGarsaviaCredentialProvider = fromSettings.Client.DisableGarsaviaCredentialProvider;
            toSettings.Client.DisableSystemPasswordCredentialProvider = fromSettings.Client.DisableSystemPasswordCredentialProvider;

            toSettings.CustomPasswordDictionary.Enabled = fromSettings.CustomPasswordDictionary.Enabled;

            toSettings.CustomPasswordDictionary.DictionaryEntries =
                fromSettings.CustomPasswordDictionary.DictionaryEntries.ToArray();

            toSettings.MonitoredUsers.EnforceForAllUsers = fromSettings.MonitoredUsers.EnforceForAllUsers;
            toSettings.MonitoredUsers.DisableRecursiveChecks = fromSettings.MonitoredUsers.DisableRecursiveChecks;

            // Builds a new ActiveDirectoryPathV1 per entry, copying the four fields. ContainersOUs
            // and Groups below use the same mapping. The order of these three assignments does not
            // matter, because each reads and writes a separate list.
            toSettings.MonitoredUsers.Users = fromSettings.MonitoredUsers.Users.Select(
                x => new Models.DataStorage.ActiveDirectory.ActiveDirectoryPathV1
                {
                    AccountName = x.AccountName,
                    Path = x.Path,
                    UserPrincipalName = x.UserPrincipalName,
                    DisplayName = x.DisplayName
                }).ToArray();

            toSettings.MonitoredUsers.ContainersOUs = fromSettings.MonitoredUsers.ContainersOUs.Select(
                x => new Models.DataStorage.ActiveDirectory.ActiveDirectoryPathV1
                {
                    AccountName = x.AccountName,
                    Path = x.Path,
                    UserPrincipalName = x.UserPrincipalName,
                    DisplayName = x.DisplayName
                }).ToArray();
                
            toSettings.MonitoredUsers.Groups = fromSettings.MonitoredUsers.Groups.Select(
                x => new Models.DataStorage.ActiveDirectory.ActiveDirectoryPathV1
                {
                    AccountName = x.AccountName,
                    Path = x.Path,
                    UserPrincipalName = x.UserPrincipalName,
                    DisplayName = x.DisplayName
                }).ToArray();

            // PasswordMonitoring and PasswordPolicy keep the same shape from version 3 to 4, so
            // these values copy one-to-one.
            toSettings.PasswordMonitoring.DelegateServerMachineId = fromSettings.PasswordMonitoring.DelegateServerMachineId;
            toSettings.PasswordMonitoring.IntervalInMinutes = fromSettings.PasswordMonitoring.IntervalInMinutes;
            toSettings.PasswordMonitoring.MonitoringEnabled = fromSettings.PasswordMonitoring.MonitoringEnabled;
            toSettings.PasswordMonitoring.NotifyAccountUser = fromSettings.PasswordMonitoring.NotifyAccountUser;
            toSettings.PasswordMonitoring.RemediationAction = fromSettings.PasswordMonitoring.RemediationAction;
            toSettings.PasswordMonitoring.RemediationDelay = fromSettings.PasswordMonitoring.RemediationDelay;

            toSettings.PasswordPolicy.EnforceOnPasswordReset = fromSettings.PasswordPolicy.EnforceOnPasswordReset;
            toSettings.PasswordPolicy.ExposedPasswordsOnly = fromSettings.PasswordPolicy.ExposedPasswordsOnly;
            toSettings.PasswordPolicy.FuzzyPasswordMatching = fromSettings.PasswordPolicy.FuzzyPasswordMatching;
            toSettings.PasswordPolicy.RootPasswordDetection = fromSettings.PasswordPolicy.RootPasswordDetection;

            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled =
                fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled;

            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance =
                fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance;

            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst =
                fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst;

            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName =
                fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName;

            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail =
                fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail;

            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName =
                fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName;
        }
    }
}
