
/*
 * Settings model for the shared settings store, marked as version 2. It groups general
 * password-check flags, the monitored-user scope, password monitoring, a custom dictionary and
 * similarity blocking into nested classes, and their constructors fill in the defaults. The outer
 * constructor sets the inherited Version to 2 and creates every section, so a new instance has no
 * null section. SetDefaultsForNistIfConfigured can then overwrite a fixed set of General and
 * PasswordMonitoring values when both NIST flags are true. It leaves all other settings unchanged.
 */
using Serilog;

using System;

namespace ValdaTec.Models.DataStorage.ActiveDirectory.Settings
{
    public class SelmeRioSharedSettingsV2 : SelmeRioSharedSettingsVersioned
    {
        /// <summary>
        /// Runs only when NistComplianceSelected and NistComplianceConfigured are both true; if
        /// either is false, nothing changes. The values are written unconditionally, so any earlier
        /// edits to these fields are replaced. General and PasswordMonitoring must be non-null, as
        /// the constructor leaves them.
        /// </summary>
        public void SetDefaultsForNistIfConfigured()
        {
            if (NistComplianceSelected
                && NistComplianceConfigured)
            {
                General.ExposedPasswordsOnly = false;
                General.EnforceOnPasswordReset = true;
                General.FuzzyPasswordMatching = true;

                PasswordMonitoring.MonitoringEnabled = true;
                // Switches to the delayed forced change at login, paired with a RemediationDelay
                // of 72 instead of the default 0.
                PasswordMonitoring.RemediationAction = RemediationActionType.ForcePasswordChangeOnLoginDelayed;
                PasswordMonitoring.RemediationDelay = 72;
                PasswordMonitoring.NotifyAccountUser = true;
            }
        }


        public bool                                         InitialSetupComplete                    { get; set; }
        public string                                       ApiKey                                  { get; set; }
        public bool                                         NistComplianceConfigured                { get; set; }
        public bool                                         NistComplianceSelected                  { get; set; }

        public GeneralSettings                              General                                 { get; set; }
        public MonitoredUsersControl                        MonitoredUsers                          { get; set; }
        public PasswordMonitoringControl                    PasswordMonitoring                      { get; set; }
        public CustomPasswordDictionaryControl              CustomPasswordDictionary                { get; set; }
        public PasswordSimilarityBlockingControl            PasswordSimilarityBlocking              { get; set; }

        public SelmeRioSharedSettingsV2()
        {
            // Version is declared in the base class; each new instance is marked 2 before any
            // section is created.
            Version = 2;

            ApiKey = string.Empty;
            InitialSetupComplete = false;
            NistComplianceConfigured = false;
            NistComplianceSelected = false;


            // Every section is created here, so code that reads nested values, such as
            // SetDefaultsForNistIfConfigured, finds them non-null on a new instance.
            General = new GeneralSettings();
            MonitoredUsers = new MonitoredUsersControl();
            PasswordMonitoring = new PasswordMonitoringControl();
            CustomPasswordDictionary = new CustomPasswordDictionaryControl();
            PasswordSimilarityBlocking = new PasswordSimilarityBlockingControl();
        }


        /// <summary>
        /// General password-check switches and user-attribute blocks. The constructor sets Timeout
        /// to 3000, turns on reset enforcement and fuzzy matching, and leaves exposed-only, root
        /// detection and all three attribute blocks off.
        /// </summary>
        public class GeneralSettings
        {
            public int                                          Timeout                                 { get; set; }
            public bool                                         ExposedPasswordsOnly                    { get; set; }
            public bool                                         EnforceOnPasswordReset                  { get; set; }
            public bool                                         FuzzyPasswordMatching                   { get; set; }
            public bool                                         FuzzyRootPasswordDetection              { get; set; }


            public bool                                         BlockUserDisplayName                    { get; set; }
            public bool                                         BlockUserName                           { get; set; }
            public bool                                         BlockUserEmail                          { get; set; }

            public GeneralSettings()
            {
                Timeout                                         = 3000;
                ExposedPasswordsOnly                            = false;
                EnforceOnPasswordReset                          = true;
                FuzzyPasswordMatching                           = true;
                BlockUserDisplayName                            = false;
                BlockUserName                                   = false;
                BlockUserEmail                                  = false;
                FuzzyRootPasswordDetection                      = false;
            }
        }


        /// <summary>
        /// Scope of monitored accounts. EnforceForAllUsers defaults to true, and the user, group
        /// and container lists start as empty arrays rather than null, so they can be iterated
        /// straight away.
        /// </summary>
        public class MonitoredUsersControl
        {
            public bool                                         EnforceForAllUsers                      { get; set; }
            public ActiveDirectoryPathV1[ ]                     Users                                   { get; set; }
            public ActiveDirectoryPathV1[ ]                     Groups                                  { get; set; }
            public ActiveDirectoryPathV1[ ]                     ContainersOUs                           { get; set; }

            public MonitoredUsersControl()
            {
                EnforceForAllUsers                              = true;
                Users                                           = new ActiveDirectoryPathV1[ 0 ];
                Groups                                          = new ActiveDirectoryPathV1[ 0 ];
                ContainersOUs                                   = new ActiveDirectoryPathV1[ 0 ];
            }
        }


        /// <summary>
        /// Scheduled password-monitoring options. By default monitoring is off and the interval is
        /// 1440 minutes, that is one day. The machine id and the notification address string are
        /// empty, the action is a forced change at next login with a delay of 0, and the account
        /// user is not notified.
        /// </summary>
        public class PasswordMonitoringControl
        {
            public bool                                         MonitoringEnabled                       { get; set; }
            public int                                          IntervalInMinutes                       { get; set; }
            public string                                       PrimeServerMachineId                    { get; set; }
            public RemediationActionType                        RemediationAction                       { get; set; }              
            public string                                       RemediationNotifyEmailAddresses         { get; set; }
            public int                                          RemediationDelay                        { get; set; }
            public bool                                         NotifyAccountUser                       { get; set; }

            public PasswordMonitoringControl()
            {
                MonitoringEnabled                               = false;
                IntervalInMinutes                               = 1440;
                PrimeServerMachineId                            = string.Empty;
                RemediationAction                               = RemediationActionType.ForcePasswordChangeOnLogin;
                RemediationNotifyEmailAddresses                 = string.Empty;
                RemediationDelay                                = 0;
                NotifyAccountUser                               = false;
            }
        }


        /// <summary>
        /// Extra dictionary entries for password checks; disabled by default, with an empty,
        /// non-null entry array.
        /// </summary>
        public class CustomPasswordDictionaryControl
        {
            public bool                                         Enabled                                 { get; set; }
            public string[ ]                                    DictionaryEntries                       { get; set; }

            public CustomPasswordDictionaryControl()
            {
                Enabled                                         = false;
                DictionaryEntries                               = new string[0];
            }
        }


        /// <summary>
        /// Similarity blocking options; disabled by default, with a minimum required distance of 5
        /// and normalization before comparison turned on.
        /// </summary>
        public class PasswordSimilarityBlockingControl
        {
            public bool                                         Enabled                                 { get; set; }
            public int                                          MinimumRequiredDistance                 { get; set; }
            public bool                                         NormalizePasswordFirst                  { get; set; }

            public PasswordSimilarityBlockingControl()
            {
                Enabled                                         = false;
                MinimumRequiredDistance                         = 5;
                NormalizePasswordFirst                          = true;
            }
        }
    }
}
