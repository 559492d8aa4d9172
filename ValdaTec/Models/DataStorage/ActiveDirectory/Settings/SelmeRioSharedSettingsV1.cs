namespace ValdaTec.Models.DataStorage.ActiveDirectory.Settings
{
    /// <summary>
    /// Shared settings schema version 1 (flat model with camelCase names, proxy settings still stored in AD).
    /// </summary>
    public class SelmeRioSharedSettingsV1 : SelmeRioSharedSettingsVersioned
    {
        public string apiKey { get; set; }
        public bool initialSetupComplete { get; set; }
        public bool enforceOnPasswordReset { get; set; }
        public bool exposedPasswordsOnly { get; set; }
        public int timeout { get; set; }

        public bool enforceForAllUsers { get; set; }
        public ActiveDirectoryPathV1[] users { get; set; }
        public ActiveDirectoryPathV1[] groups { get; set; }
        public ActiveDirectoryPathV1[] containersOUs { get; set; }

        public bool monitoringEnabled { get; set; }
        public string primeServerMachineId { get; set; }
        public RemediationActionType remediationAction { get; set; }
        public string remediationNotifyEmailAddresses { get; set; }
        public PasswordMonitoringControlV1 passwordMonitoringControl { get; set; }

        public string proxyServerHost { get; set; }
        public int proxyServerPort { get; set; }
        public string proxyServerUsername { get; set; }
        public string proxyServerPassword { get; set; }

        public SelmeRioSharedSettingsV1()
        {
            Version = 1;

            apiKey = string.Empty;
            initialSetupComplete = false;
            enforceOnPasswordReset = true;
            exposedPasswordsOnly = false;
            timeout = 3000;

            enforceForAllUsers = true;
            users = new ActiveDirectoryPathV1[0];
            groups = new ActiveDirectoryPathV1[0];
            containersOUs = new ActiveDirectoryPathV1[0];

            monitoringEnabled = false;
            primeServerMachineId = string.Empty;
            remediationAction = RemediationActionType.ForcePasswordChangeOnLogin;
            remediationNotifyEmailAddresses = string.Empty;
            passwordMonitoringControl = new PasswordMonitoringControlV1();

            proxyServerHost = string.Empty;
            proxyServerPort = 8080;
            proxyServerUsername = string.Empty;
            proxyServerPassword = string.Empty;
        }

        public class PasswordMonitoringControlV1
        {
            public int intervalInMinutes { get; set; }

            public PasswordMonitoringControlV1()
            {
                intervalInMinutes = Constants.UserMonitoringInterval;
            }
        }
    }
}
