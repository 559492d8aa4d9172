/*
 * Converts version 3 of the shared settings model down to version 2 by writing into the
 * sub-objects that the supplied V2 instance already holds. Several values move between sections on
 * the way down. V3 password policy switches land in V2's General section, the similarity policy
 * becomes V2's top-level PasswordSimilarityBlocking, and the administrative notification list
 * becomes the V2 remediation notification string. Monitored users, groups and containers are
 * rebuilt as new ActiveDirectoryPathV1 objects carrying four fields each.
 */
using System;
using System.Linq;
using System.Threading;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Abstract;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion.ModelConverters.SharedSettings
{
    public class SharedSettingsModelConverterV3ToV2 : ISettingsModelConverter<SelmeRioSharedSettingsV3, SelmeRioSharedSettingsV2>
    {
        public void Convert(SelmeRioSharedSettingsV3 fromSettings, SelmeRioSharedSettingsV2 toSettings)
        {
            toSettings.ApiKey = fromSettings.ApiKey;
            toSettings.InitialSetupComplete = fromSettings.InitialSetupComplete;
            toSettings.General.Timeout = fromSettings.General.Timeout;
            toSettings.NistComplianceConfigured = fromSettings.General.NistComplianceConfigured;
            toSettings.NistComplianceSelected = fromSettings.General.NistComplianceSelected;
            // The V3 address array is flattened into one semicolon-separated string: two entries A
            // and B give "A;B", and an empty array gives an empty string. A null array makes
            // string.Join throw.
            toSettings.PasswordMonitoring.RemediationNotifyEmailAddresses = string.Join(";", fromSettings.General.AdministrativeNotificationEmailAddresses);

            toSettings.MonitoredUsers.EnforceForAllUsers = fromSettings.MonitoredUsers.EnforceForAllUsers;
            // Each user, group and container entry is copied field by field into a fresh V1 path
            // object, so only the account name, path, display name and principal name carry over.
            // A null entry in any of these arrays would throw inside the lambda.
            toSettings.MonitoredUsers.Users = fromSettings.MonitoredUsers.Users
                .Select(x => new ActiveDirectoryPathV1() { AccountName = x.AccountName, Path = x.Path, DisplayName = x.DisplayName, UserPrincipalName = x.UserPrincipalName }).ToArray();
            toSettings.MonitoredUsers.Groups = fromSettings.MonitoredUsers.Groups
                .Select(x => new ActiveDirectoryPathV1() { AccountName = x.AccountName, Path = x.Path, DisplayName = x.DisplayName, UserPrincipalName = x.UserPrincipalName }).ToArray();
            toSettings.MonitoredUsers.ContainersOUs = fromSettings.MonitoredUsers.ContainersOUs
                .Select(x => new ActiveDirectoryPathV1() { AccountName = x.AccountName, Path = x.Path, DisplayName = x.DisplayName, UserPrincipalName = x.UserPrincipalName }).ToArray();

            toSettings.CustomPasswordDictionary.Enabled = fromSettings.CustomPasswordDictionary.Enabled;
            // ToArray gives V2 its own array, so later additions or removals in the V3 collection
            // do not change the converted entries.
            toSettings.CustomPasswordDictionary.DictionaryEntries = fromSettings.CustomPasswordDictionary.DictionaryEntries.ToArray();

            toSettings.PasswordSimilarityBlocking.Enabled = fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled;
            toSettings.PasswordSimilarityBlocking.MinimumRequiredDistance = fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance;
            toSettings.PasswordSimilarityBlocking.NormalizePasswordFirst = fromSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst;

            toSettings.General.EnforceOnPasswordReset = fromSettings.PasswordPolicy.EnforceOnPasswordReset;
            toSettings.General.ExposedPasswordsOnly = fromSettings.PasswordPolicy.ExposedPasswordsOnly;
            toSettings.General.FuzzyPasswordMatching = fromSettings.PasswordPolicy.FuzzyPasswordMatching;
            // V3's RootPasswordDetection is written to the differently named
            // FuzzyRootPasswordDetection in V2.
            toSettings.General.FuzzyRootPasswordDetection = fromSettings.PasswordPolicy.RootPasswordDetection;

            toSettings.General.BlockUserDisplayName = fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName;
            toSettings.General.BlockUserName = fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName;
            toSettings.General.BlockUserEmail = fromSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail;

            toSettings.PasswordMonitoring.MonitoringEnabled = fromSettings.PasswordMonitoring.MonitoringEnabled;
            toSettings.PasswordMonitoring.IntervalInMinutes = fromSettings.PasswordMonitoring.IntervalInMinutes;
            // V3's DelegateServerMachineId is stored in the V2 field named PrimeServerMachineId,
            // and the value passes through unchanged.
            toSettings.PasswordMonitoring.PrimeServerMachineId = fromSettings.PasswordMonitoring.DelegateServerMachineId;

            toSettings.PasswordMonitoring.RemediationAction = fromSettings.PasswordMonitoring.RemediationAction;
            toSettings.PasswordMonitoring.RemediationDelay = fromSettings.PasswordMonitoring.RemediationDelay;
            toSettings.PasswordMonitoring.NotifyAccountUser = fromSettings.PasswordMonitoring.NotifyAccountUser;
        }

    }
}
