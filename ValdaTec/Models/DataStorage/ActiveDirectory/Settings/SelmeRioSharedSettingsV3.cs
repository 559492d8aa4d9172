
/*
 * Settings model for the shared settings store, marked as version 3. Options are split into
 * client, general, administration, password policy, monitored users, password monitoring and
 * custom dictionary sections, each a nested class whose constructor fills in defaults. The NIST
 * flags and the administrative notification addresses sit in General. Password checks and the
 * user-attribute and similarity policies are grouped under PasswordPolicy. The outer constructor
 * sets Version to 3 and creates every section. SetDefaultsForNistIfConfigured then overwrites a
 * fixed set of PasswordPolicy and PasswordMonitoring values when both NIST flags in General are
 * true.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ValdaTec.Models.DataStorage.ActiveDirectory.Settings
{
    public class SelmeRioSharedSettingsV3 : SelmeRioSharedSettingsVersioned
    {
        /// <summary>
        /// Reads the two flags from General, not from the root object, and both must be true. It
        /// needs General, PasswordPolicy and PasswordMonitoring to be non-null, which the
        /// constructor ensures for a new instance. It replaces any values already set in the fields
        /// it touches.
        /// </summary>
        public void SetDefaultsForNistIfConfigured()
        {
            if (General.NistComplianceSelected
                && General.NistComplianceConfigured)
            {
                PasswordPolicy.ExposedPasswordsOnly = false;
                PasswordPolicy.EnforceOnPasswordReset = true;
                PasswordPolicy.FuzzyPasswordMatching = true;

                PasswordMonitoring.MonitoringEnabled = true;
                // Delayed forced change at login together with a RemediationDelay of 72; the
                // constructor default is a forced change at next login with a delay of 0.
                PasswordMonitoring.RemediationAction = RemediationActionType.ForcePasswordChangeOnLoginDelayed;
                PasswordMonitoring.RemediationDelay = 72;
                PasswordMonitoring.NotifyAccountUser = true;
            }
        }


        public bool                                         InitialSetupComplete                    { get; set; }
        public bool                                         InitialScanComplete                     { get; set; }
        public string                                       ApiKey                                  { get; set; }

        public ClientSettingsControl                        Client                                  { get; set; }

        public GeneralSettings                              General                                 { get; set; }
        public AdministrationControl                        Administration                          { get; set; }
        public PasswordPolicyControl                        PasswordPolicy                          { get; set; }

        public MonitoredUsersControl                        MonitoredUsers                          { get; set; }
        
        public PasswordMonitoringControl                    PasswordMonitoring                      { get; set; }
        public CustomPasswordDictionaryControl              CustomPasswordDictionary                { get; set; }

        public SelmeRioSharedSettingsV3()
        {
            // Version comes from the base class; every new instance is marked 3 before the
            // sections are built.
            Version = 3;

            ApiKey = string.Empty;
            InitialSetupComplete = false;
            InitialScanComplete = false;

            // All seven sections are created, so a freshly built object has no null section for
            // callers or for SetDefaultsForNistIfConfigured.
            Client = new ClientSettingsControl();
            General = new GeneralSettings();
            Administration = new AdministrationControl();
            PasswordPolicy = new PasswordPolicyControl();
            MonitoredUsers = new MonitoredUsersControl();
            PasswordMonitoring = new PasswordMonitoringControl();
            CustomPasswordDictionary = new CustomPasswordDictionaryControl();
        }

        /// <summary>
        /// Global options. Timeout defaults to 3000, and both NIST flags start false, so the NIST
        /// defaults are not applied until both are set. The notification address list starts empty
        /// rather than null.
        /// </summary>
        public class GeneralSettings
        {
            public int                                      Timeout                                         { get; set; }
            public bool                                     NistComplianceConfigured                        { get; set; }
            public bool                                     NistComplianceSelected                          { get; set; }
            public string[ ]                                AdministrativeNotificationEmailAddresses        { get; set; }

            public GeneralSettings()
            {
                Timeout                                     = 3000;
                NistComplianceConfigured                    = false;
                NistComplianceSelected                      = false;
                AdministrativeNotificationEmailAddresses    = new string[ 0 ];                
            }
        }


        /// <summary>
        /// Wrapper whose constructor always creates PeriodicSummaryEmail, so the nested email
        /// settings are never null on a new instance.
        /// </summary>
        public class AdministrationControl
        {
            public PeriodicSummaryEmailControl              PeriodicSummaryEmail                        { get; set; }

            public AdministrationControl()
            {
                PeriodicSummaryEmail                        = new PeriodicSummaryEmailControl();
            }
        }

        /// <summary>
        /// Periodic summary email switch; off by default, with a monthly JobSchedule.
        /// </summary>
        public class PeriodicSummaryEmailControl
        {
            public bool                                     Enabled                                     { get; set; }
            public JobSchedule                              Schedule                                    { get; set; }

            public PeriodicSummaryEmailControl()
            {
                Enabled                                     = false;
                Schedule                                    = JobSchedule.Monthly;
            }
        }

        /// <summary>
        /// Password-check behaviour. Reset enforcement and fuzzy matching start on, and
        /// exposed-only and root detection start off. Both sub-policies are created with their own
        /// defaults, so neither is null.
        /// </summary>
        public class PasswordPolicyControl
        {
            public bool                                     ExposedPasswordsOnly                        { get; set; }
            public bool                                     EnforceOnPasswordReset                      { get; set; }
            public bool                                     FuzzyPasswordMatching                       { get; set; }
            public bool                                     RootPasswordDetection                       { get; set; }
            public UserAttributeBlockingPolicyControl       UserAttributeBlockingPolicy                 { get; set; }
            public PasswordSimilarityBlockingPolicyControl  PasswordSimilarityBlockingPolicy            { get; set; }

            public PasswordPolicyControl()
            {
                ExposedPasswordsOnly                        = false;
                EnforceOnPasswordReset                      = true;
                FuzzyPasswordMatching                       = true;
                RootPasswordDetection                       = false;
                UserAttributeBlockingPolicy                 = new UserAttributeBlockingPolicyControl();
                PasswordSimilarityBlockingPolicy            = new PasswordSimilarityBlockingPolicyControl();
            }
        }
        /// <summary>
        /// Which user attributes are blocked in passwords; all three start off.
        /// </summary>
        public class UserAttributeBlockingPolicyControl
        {
            public bool                                     BlockUserDisplayName                        { get; set; }
            public bool                                     BlockUserName                               { get; set; }
            public bool                                     BlockUserEmail                              { get; set; }

            public UserAttributeBlockingPolicyControl()
            {
                BlockUserDisplayName                        = false;
                BlockUserName                               = false;
                BlockUserEmail                              = false;
            }
        }
        /// <summary>
        /// Similarity blocking policy; disabled by default, with a minimum required distance of 5
        /// and normalization before comparison turned on.
        /// </summary>
        public class PasswordSimilarityBlockingPolicyControl
        {
            public bool                                     Enabled                                     { get; set; }
            public int                                      MinimumRequiredDistance                     { get; set; }
            public bool                                     NormalizePasswordFirst                      { get; set; }

            public PasswordSimilarityBlockingPolicyControl()
            {
                Enabled                                     = false;
                MinimumRequiredDistance                     = 5;
                NormalizePasswordFirst                      = true;
            }
        }

        /// <summary>
        /// Scope of monitored accounts. Enforcement covers all users by default. Recursive checks
        /// stay enabled because DisableRecursiveChecks starts false. The user, group and container
        /// lists start as empty arrays rather than null.
        /// </summary>
        public class MonitoredUsersControl
        {
            public bool                                     EnforceForAllUsers                          { get; set; }
            public bool                                     DisableRecursiveChecks                      { get; set; }
            public ActiveDirectoryPathV1[ ]                 Users                                       { get; set; }
            public ActiveDirectoryPathV1[ ]                 Groups                                      { get; set; }
            public ActiveDirectoryPathV1[ ]                 ContainersOUs                               { get; set; }

            public MonitoredUsersControl()
            {
                EnforceForAllUsers                          = true;
                DisableRecursiveChecks                      = false;
                Users                                       = new ActiveDirectoryPathV1[ 0 ];
                Groups                                      = new ActiveDirectoryPathV1[ 0 ];
                ContainersOUs                               = new ActiveDirectoryPathV1[ 0 ];
            }
        }


        /// <summary>
        /// Monitoring schedule and remediation. The interval comes from
        /// Constants.UserMonitoringInterval. Monitoring starts disabled, with an empty delegate
        /// machine id, a forced change at next login, a delay of 0 and no notification of the
        /// account user.
        /// </summary>
        public class PasswordMonitoringControl
        {
            public bool                                     MonitoringEnabled                           { get; set; }
            public int                                      IntervalInMinutes                           { get; set; }
            public string                                   DelegateServerMachineId                     { get; set; }
            public RemediationActionType                    RemediationAction                           { get; set; }
            public int                                      RemediationDelay                            { get; set; }
            public bool                                     NotifyAccountUser                           { get; set; }

            public PasswordMonitoringControl()
            {
                MonitoringEnabled                           = false;
                IntervalInMinutes                           = Constants.UserMonitoringInterval;
                DelegateServerMachineId                     = string.Empty;
                RemediationAction                           = RemediationActionType.ForcePasswordChangeOnLogin;
                RemediationDelay                            = 0;
                NotifyAccountUser                           = false;
            }
        }


        /// <summary>
        /// Custom dictionary entries for password checks; disabled by default, with an empty,
        /// non-null entry array.
        /// </summary>
        public class CustomPasswordDictionaryControl
        {
            public bool                                     Enabled                                     { get; set; }
            public string[ ]                                DictionaryEntries                           { get; set; }

            public CustomPasswordDictionaryControl()
            {
                Enabled                                     = false;
                DictionaryEntries                           = new string[ 0 ];
            }
        }

        /// <summary>
        /// Credential provider switches for clients. By default the system password provider is
        /// disabled and the Garsavia provider stays enabled, since its disable flag starts false.
        /// </summary>
        public class ClientSettingsControl
        {
            public bool                                     DisableSystemPasswordCredentialProvider     { get; set; }
            public bool                                     DisableGarsaviaCredentialProvider             { get; set; }

            public ClientSettingsControl()
            {
                DisableSystemPasswordCredentialProvider     = true;
                DisableGarsaviaCredentialProvider             = false;
            }
        }
    }
}
