/*
 * Converts version 4 of the shared settings model down to version 3 by assigning each V4 value
 * into the matching sub-object of an already constructed V3 instance. The two versions share most
 * section names, so nearly every line is a same-named copy. The differences are the timeout field,
 * which is NetworkTimeout in V4 and Timeout in V3, and the administrative notification addresses,
 * which sit under Administration in V4 but under General in V3. Collections are copied into new
 * arrays and directory paths into new ActiveDirectoryPathV1 objects, so the V3 result holds no
 * reference to V4's collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Abstract;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion.ModelConverters.SharedSettings
{
    public class SharedSettingsModelConverterV4ToV3 : ISettingsModelConverter<SelmeRioSharedSettingsV4, SelmeRioSharedSettingsV3>
    {
        public void Convert(SelmeRioSharedSettingsV4 fromSettings, SelmeRioSharedSettingsV3 toSettings)
        {
            toSettings.ApiKey = fromSettings.ApiKey;
            toSettings.InitialSetupComplete = fromSettings.InitialSetupComplete;
            toSettings.InitialScanComplete = fromSettings.InitialScanComplete;

            // General
            toSettings.General.Timeout = fromSettings.General.NetworkTimeout;
            toSettings.General.NistComplianceSelected = fromSettings.General.NistComplianceSelected;
            toSettings.General.NistComplianceConfigured = fromSettings.General.NistComplianceConfigured;
            // These addresses are read from V4's Administration section but written to V3's
            // General section. ToArray copies them into a new array, and a null source collection
            // would make ToArray throw.
            toSettings.General.AdministrativeNotificationEmailAddresses = fromSettings.Administration.AdministrativeNotificationEmailAddresses.ToArray();

            // Administration
            toSettings.Administration.PeriodicSummaryEmail.Enabled = fromSettings.Administration.PeriodicSummaryEmail.Enabled;
            // The periodic summary schedule is assigned as-is, with no conversion or validation of
            // its value here.
            toSettings.Administration.PeriodicSummaryEmail.Schedule = fromSettings.Administration.PeriodicSummaryEmail.Schedule;

            // User Policy Client
            toSettings.Client.DisableGarsaviaCredentialProvider = fromSettings.Client.DisableGarsaviaCredentialProvider;
            // Both credential provider switches pass straight through. This differs from the V5 to
            // V4 step, which forces the system password provider flag to true.
            toSettings.Client.DisableSystemPasswordCredentialProvider = fromSettings.Client.DisableSystemPasswordCredentialProvider;

            // Custom Password Dictionary
            toSettings.CustomPasswordDictionary.Enabled = fromSettings.CustomPasswordDictionary.Enabled;
            toSettings.CustomPasswordDictionary.DictionaryEntries = fromSettings.CustomPasswordDictionary.DictionaryEntries.ToArray();

            // Simplified Monitoring
            toSettings.MonitoredUsers.EnforceForAllUsers = fromSettings.MonitoredUsers.EnforceForAllUsers;
            toSettings.MonitoredUsers.DisableRecursiveChecks = fromSettings.MonitoredUsers.DisableRecursiveChecks;
            // Users, containers and groups each get a fresh ActiveDirectoryPathV1 with the same
            // four fields, and a null element would throw in the lambda. The order of these three
            // assignments does not matter because none of them reads another.
            toSettings.MonitoredUsers.Users = fromSettings.MonitoredUsers.Users
                .Select(x => new ActiveDirectoryPathV1() { AccountName = x.AccountName, Path = x.Path, UserPrincipalName = x.UserPrincipalName, DisplayName = x.DisplayName }).ToArray();
            toSettings.MonitoredUsers.ContainersOUs = fromSettings.MonitoredUsers.ContainersOUs
                .Select(x => new ActiveDirectoryPathV1() { AccountName = x.AccountName, Path = x.Path, UserPrincipalName = x.UserPrincipalName, DisplayName = x.DisplayName }).ToArray();
            toSettings.MonitoredUsers.Groups = fromSettings.MonitoredUsers.Groups
                .Select(x => new ActiveDirectoryPathV1() { AccountName = x.AccountName, Path = x.Path, UserPrincipalName = x.UserPrincipalName, DisplayName = x.DisplayName }).ToArray();

            // Simplified Monitoring
            toSettings.PasswordMonitoring.DelegateServerMachineId = fromSettings.PasswordMonitoring.DelegateServerMachineId;
            // The monitoring values, including the delegate server identifier and the interval in
            // minutes, keep both their names and their values between V4 and V3.
            toSettings.PasswordMonitoring.IntervalInMinutes = fromSettings.PasswordMonitoring.IntervalInMinutes;
            toSettings.PasswordMonitoring.MonitoringEnabled = fromSettings.PasswordMonitoring.MonitoringEnabled;
            toSettings.PasswordMonitoring.NotifyAccountUser = fromSettings.PasswordMonitoring.NotifyAccountUser;
            toSettings.PasswordMonitoring.RemediationAction = fromSettings.PasswordMonitoring.RemediationAction;
            toSettings.PasswordMonitoring.RemediationDelay = fromSettings.PasswordMonitoring.RemediationDelay;

            // Password Policy
            toSettings.PasswordPolicy.EnforceOnPasswordReset = fromSettings.PasswordPolicy.EnforceOnPasswordReset;
            toSettings.PasswordPolicy.ExposedPasswordsOnly = fromSettings.PasswordPolicy.ExposedPasswordsOnly;
            toSettings.PasswordPolicy.FuzzyPasswordMatching = fromSettings.PasswordPolicy.FuzzyPasswordMatching;
            toSettings.PasswordPolicy.RootPasswordDetection = fromSettings.PasswordPolicy.RootPasswordDetection;

            // The similarity blocking and user attribute blocking values are written into nested
            // objects that V3 already holds. Those objects must therefore exist on toSettings
            // before Convert runs, or these assignments throw.
            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled = fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled;
            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance = fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance;
            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst = fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst;

            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName = fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName;
            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail = fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail;
            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName = fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName;
        }

    }
}
