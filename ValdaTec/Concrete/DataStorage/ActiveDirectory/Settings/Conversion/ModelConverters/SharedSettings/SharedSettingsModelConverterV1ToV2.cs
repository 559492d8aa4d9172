/*
 * Upgrades version 1 shared settings to the version 2 shape by copying each flat field into the
 * matching section of the target. The proxy fields move out of the shared settings into this
 * machine's local settings. Convert therefore has a side effect: besides filling toSettings, it
 * replaces the local settings through the persistent settings service.
 */
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion.ModelConverters.SharedSettings
{
    /// <summary>
    /// Settings converter for upgrading SelmeRioSharedSettings to v2 
    /// </summary>
    public class SharedSettingsModelConverterV1ToV2 : ISettingsModelConverter<SelmeRioSharedSettingsV1, SelmeRioSharedSettingsV2>
    {
        private readonly IMachinePersistentSettings localSettingsPersist;

        /// <summary>
        /// DI Ctor
        /// </summary>
        /// <param name="localSettingsPersist"></param>
        public SharedSettingsModelConverterV1ToV2(IMachinePersistentSettings localSettingsPersist)
        {
            this.localSettingsPersist = localSettingsPersist;
        }

        /// <inheritdoc/>
        public void Convert(SelmeRioSharedSettingsV1 fromSettings, SelmeRioSharedSettingsV2 toSettings)
        {
            // toSettings and its General, MonitoredUsers and PasswordMonitoring sections must
            // already exist, because their properties are assigned directly.
            toSettings.ApiKey = fromSettings.apiKey;
            toSettings.InitialSetupComplete = fromSettings.initialSetupComplete;

            toSettings.General.EnforceOnPasswordReset = fromSettings.enforceOnPasswordReset;
            toSettings.General.ExposedPasswordsOnly = fromSettings.exposedPasswordsOnly;
            toSettings.General.Timeout = fromSettings.timeout;

            toSettings.MonitoredUsers.EnforceForAllUsers = fromSettings.enforceForAllUsers;
            toSettings.MonitoredUsers.Users = fromSettings.users;
            toSettings.MonitoredUsers.Groups = fromSettings.groups;
            toSettings.MonitoredUsers.ContainersOUs = fromSettings.containersOUs;

            toSettings.PasswordMonitoring.MonitoringEnabled = fromSettings.monitoringEnabled;
            toSettings.PasswordMonitoring.PrimeServerMachineId = fromSettings.primeServerMachineId;
            toSettings.PasswordMonitoring.RemediationAction = fromSettings.remediationAction;
            toSettings.PasswordMonitoring.RemediationNotifyEmailAddresses = fromSettings.remediationNotifyEmailAddresses;
            // Without a monitoring control object in the old settings, IntervalInMinutes keeps
            // whatever value toSettings already had.
            if (fromSettings.passwordMonitoringControl != null)
            {
                toSettings.PasswordMonitoring.IntervalInMinutes = fromSettings.passwordMonitoringControl.intervalInMinutes;
            }

            var localSettings = new SelmeRioLocalSettings();
            localSettings.ProxySettings.ServerHost = fromSettings.proxyServerHost;
            localSettings.ProxySettings.ServerPort = fromSettings.proxyServerPort;
            localSettings.ProxySettings.Username = fromSettings.proxyServerUsername;
            localSettings.ProxySettings.Password = fromSettings.proxyServerPassword;
            // The update function ignores the current local settings and returns the new object.
            // Existing local settings are therefore replaced by a fresh object whose only assigned
            // values are the proxy fields from fromSettings.
            localSettingsPersist.UpdateLocalSettings(_ => localSettings);
        }
    }
}
