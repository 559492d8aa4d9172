/*
 * Copies the settings from a version 2 shared-settings object into a version 3 object in one
 * Convert call, regrouping fields as it goes. Several values change section: the NIST flags move
 * into General, the remediation e-mail string becomes an array under General, and the old General
 * enforcement and blocking flags and the similarity settings move into PasswordPolicy. The
 * converter only assigns into toSettings and its nested sections. The caller must therefore supply
 * a target whose General, MonitoredUsers, CustomPasswordDictionary, PasswordPolicy and
 * PasswordMonitoring objects already exist.
 */
using System;
using System.Linq;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion.ModelConverters.SharedSettings
{
    public class SharedSettingsModelConverterV2ToV3 : ISettingsModelConverter<SelmeRioSharedSettingsV2, SelmeRioSharedSettingsV3>
    {
        /// <summary>
        /// Reads fromSettings and writes toSettings field by field, returning nothing. A null
        /// source section or list makes the matching dereference or LINQ call throw, with
        /// toSettings left holding only the fields assigned before that point.
        /// </summary>
        public void Convert(SelmeRioSharedSettingsV2 fromSettings, SelmeRioSharedSettingsV3 toSettings)
        {
            toSettings.ApiKey = fromSettings.ApiKey;

            toSettings.InitialSetupComplete = fromSettings.InitialSetupComplete;

            //Old Settings Version - Force InitialScanComplete to true so we don't break upgraded installs.
            toSettings.InitialScanComplete = true;

            toSettings.General.Timeout = fromSettings.General.Timeout;

            // The NIST flags sit at the top level in version 2 and move under General in version
            // 3.
            toSettings.General.NistComplianceConfigured = fromSettings.NistComplianceConfigured;
            toSettings.General.NistComplianceSelected = fromSettings.NistComplianceSelected;
            
            // Version 2 kept the notification addresses as one string under PasswordMonitoring.
            // That string is split by Utilities.SplitIntoArray, with an empty string array passed
            // as the second argument.
            toSettings.General.AdministrativeNotificationEmailAddresses =
                Utilities.SplitIntoArray(fromSettings.PasswordMonitoring.RemediationNotifyEmailAddresses, new string[0]);

            toSettings.MonitoredUsers.EnforceForAllUsers = fromSettings.MonitoredUsers.EnforceForAllUsers;

            // Each path entry is rebuilt as a new ActiveDirectoryPathV1 with its four fields
            // copied, so the target array holds no references to the source entries. Groups and
            // ContainersOUs below use the same mapping.
            toSettings.MonitoredUsers.Users = fromSettings.MonitoredUsers.Users.Select(
                x => new Models.DataStorage.ActiveDirectory.ActiveDirectoryPathV1
                {
                    AccountName = x.AccountName,
                    Path = x.Path,
                    DisplayName = x.DisplayName,
                    UserPrincipalName = x.UserPrincipalName
                }).ToArray();

            toSettings.MonitoredUsers.Groups = fromSettings.MonitoredUsers.Groups.Select(
                x => new Models.DataStorage.ActiveDirectory.ActiveDirectoryPathV1
                {
                    AccountName = x.AccountName,
                    Path = x.Path,
                    DisplayName = x.DisplayName,
                    UserPrincipalName = x.UserPrincipalName
                }).ToArray();

            toSettings.MonitoredUsers.ContainersOUs = fromSettings.MonitoredUsers.ContainersOUs.Select(
                x => new Models.DataStorage.ActiveDirectory.ActiveDirectoryPathV1
                {
                    AccountName = x.AccountName,
                    Path = x.Path,
                    DisplayName = x.DisplayName,
                    UserPrincipalName = x.UserPrincipalName
                }).ToArray();

            toSettings.CustomPasswordDictionary.Enabled = fromSettings.CustomPasswordDictionary.Enabled;

            // ToArray builds a new array, so the target does not share the source's collection.
            toSettings.CustomPasswordDictionary.DictionaryEntries =
                fromSettings.CustomPasswordDictionary.DictionaryEntries.ToArray();

            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled =
                fromSettings.PasswordSimilarityBlocking.Enabled;

            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance =
                fromSettings.PasswordSimilarityBlocking.MinimumRequiredDistance;

            toSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst =
                fromSettings.PasswordSimilarityBlocking.NormalizePasswordFirst;

            // These four flags move from General to PasswordPolicy, and FuzzyRootPasswordDetection
            // is renamed RootPasswordDetection on the way.
            toSettings.PasswordPolicy.EnforceOnPasswordReset = fromSettings.General.EnforceOnPasswordReset;
            toSettings.PasswordPolicy.ExposedPasswordsOnly = fromSettings.General.ExposedPasswordsOnly;
            toSettings.PasswordPolicy.FuzzyPasswordMatching = fromSettings.General.FuzzyPasswordMatching;
            toSettings.PasswordPolicy.RootPasswordDetection = fromSettings.General.FuzzyRootPasswordDetection;

            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName =
                fromSettings.General.BlockUserDisplayName;

            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName = fromSettings.General.BlockUserName;

            toSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail = fromSettings.General.BlockUserEmail;

            toSettings.PasswordMonitoring.MonitoringEnabled = fromSettings.PasswordMonitoring.MonitoringEnabled;
            toSettings.PasswordMonitoring.IntervalInMinutes = fromSettings.PasswordMonitoring.IntervalInMinutes;

            // The prime server id becomes the delegate server id; the value is copied unchanged.
            toSettings.PasswordMonitoring.DelegateServerMachineId =
                fromSettings.PasswordMonitoring.PrimeServerMachineId;

            toSettings.PasswordMonitoring.RemediationAction = fromSettings.PasswordMonitoring.RemediationAction;
            toSettings.PasswordMonitoring.RemediationDelay = fromSettings.PasswordMonitoring.RemediationDelay;
            toSettings.PasswordMonitoring.NotifyAccountUser = fromSettings.PasswordMonitoring.NotifyAccountUser;
        }
    }
}
