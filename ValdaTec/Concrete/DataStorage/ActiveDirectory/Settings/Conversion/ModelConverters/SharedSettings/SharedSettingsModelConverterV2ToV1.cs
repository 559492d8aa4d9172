/*
 * Converts version 2 of the shared settings model down to the flat version 1 model by copying
 * values from the nested General, MonitoredUsers and PasswordMonitoring sections into top-level V1
 * fields. The proxy values are not taken from the V2 model at all. They are read from the
 * machine's local settings supplied through the constructor, so the V1 result mixes shared values
 * with per-machine data.
 */
using System;
using System.Threading;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion.ModelConverters.SharedSettings
{
    public class SharedSettingsModelConverterV2ToV1 : ISettingsModelConverter<SelmeRioSharedSettingsV2, SelmeRioSharedSettingsV1>
    {
        /// <summary>
        /// Supplies the proxy host, port, user name and password that Convert writes. LocalSettings
        /// is read again on every call, so later conversions pick up changes to the local settings
        /// made between calls.
        /// </summary>
        private readonly IMachinePersistentSettings localSettingsPersist;

        public SharedSettingsModelConverterV2ToV1(IMachinePersistentSettings localSettingsPersist)
        {
            this.localSettingsPersist = localSettingsPersist;
        }

        public void Convert(SelmeRioSharedSettingsV2 fromSettings, SelmeRioSharedSettingsV1 toSettings)
        {
            toSettings.apiKey = fromSettings.ApiKey;
            toSettings.initialSetupComplete = fromSettings.InitialSetupComplete;
            toSettings.enforceOnPasswordReset = fromSettings.General.EnforceOnPasswordReset;
            toSettings.exposedPasswordsOnly = fromSettings.General.ExposedPasswordsOnly;
            toSettings.timeout = fromSettings.General.Timeout;
            toSettings.enforceForAllUsers = fromSettings.MonitoredUsers.EnforceForAllUsers;
            toSettings.users = fromSettings.MonitoredUsers.Users;
            toSettings.groups = fromSettings.MonitoredUsers.Groups;
            toSettings.containersOUs = fromSettings.MonitoredUsers.ContainersOUs;
            // When the V2 model has no PasswordMonitoring section, the five monitoring fields of
            // toSettings are left untouched and keep whatever values the caller's V1 object
            // already had.
            if (fromSettings.PasswordMonitoring != null)
            {
                toSettings.monitoringEnabled = fromSettings.PasswordMonitoring.MonitoringEnabled;
                toSettings.primeServerMachineId = fromSettings.PasswordMonitoring.PrimeServerMachineId;
                toSettings.remediationAction = fromSettings.PasswordMonitoring.RemediationAction;
                toSettings.remediationNotifyEmailAddresses = fromSettings.PasswordMonitoring.RemediationNotifyEmailAddresses;
                toSettings.passwordMonitoringControl.intervalInMinutes = fromSettings.PasswordMonitoring.IntervalInMinutes;
            }

            SelmeRioLocalSettings localSettings = localSettingsPersist.LocalSettings;
            toSettings.proxyServerHost = localSettings.ProxySettings.ServerHost;
            toSettings.proxyServerPort = localSettings.ProxySettings.ServerPort;
            toSettings.proxyServerUsername = localSettings.ProxySettings.Username;
            toSettings.proxyServerPassword = localSettings.ProxySettings.Password;
        }
    }
}
