/*
 * Sends telemetry about this machine and the directory's recorded delegate server through the API
 * client, once initial setup is complete. Report loads the settings, checks the setup flag, builds
 * the data with GetTelemetryData and sends it. Any exception raised while gathering or sending is
 * logged and swallowed, so the call returns normally.
 */
using System;
using ObveRio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;

namespace ObveRio.Concrete
{
    public class TelemetryReporter : ITelemetryReporter
    {
        private readonly ILoggerService logger;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IGarsaviaApiClient garsaviaApiClient;
        private readonly IMachinePersistentSettings machinePersistentSettings;
        private readonly IDns dns;
        private readonly IAdDataAccessProvider adDataAccessProvider;

        public TelemetryReporter(
            ILoggerService logger,
            ICompositeSettingsProvider settingsProvider,
            IGarsaviaApiClient garsaviaApiClient,
            IMachinePersistentSettings machinePersistentSettings,
            IDns dns,
            IAdDataAccessProvider adDataAccessProvider)
        {
            this.settingsProvider = settingsProvider;
            this.garsaviaApiClient = garsaviaApiClient;
            this.machinePersistentSettings = machinePersistentSettings;
            this.dns = dns;
            this.adDataAccessProvider = adDataAccessProvider;
            this.logger = logger;
        }

        public void Report()
        {
            try
            {
                var settings = settingsProvider.Load(false);
                // Null settings are treated as "setup not complete", so nothing is sent.
                if (settings?.SharedSettings.InitialSetupComplete ?? false)
                {
                    var data = GetTelemetryData(settings);
                    garsaviaApiClient.SendTelemetry(data);
                }
            }
            catch (Exception err)
            {
                logger.Error(err, "Something happened when gathering or sending telemetry data.");
            }
        }

        private DomainControllerTelemetryData GetTelemetryData(SelmeRioCompositeSettings settings)
        {
            // The two labels differ in letter case ("64 bit" versus "32 Bit") and are reported
            // exactly as written.
            var osBitness = Environment.Is64BitOperatingSystem ? "64 bit" : "32 Bit";
            // Stays "UNKNOWN" when the server container is missing or its payload reads as null.
            var currentDelegate = "UNKNOWN";

            // The server container is located from the delegate machine id stored in the shared
            // settings.
            var serverContainerId = AdContainerId.GarsaviaServer(settings?.SharedSettings.General.DelegateServerMachineId);
            if (adDataAccessProvider.ObjectExists(serverContainerId.DistinguishedName.ToString()))
            {
                var current = adDataAccessProvider.ReadUrlPayload<GarsaviaAdServer>(serverContainerId.DistinguishedName.ToString());
                if (current != null)
                    currentDelegate = current.ServerName + " [" + current.MachineId + "]";
            }

            // GetEntryAssembly returns null when there is no managed entry assembly, in which case
            // the version falls back to "UNKNOWN".
            var thisAssembly = System.Reflection.Assembly.GetEntryAssembly();
            var productVersion = thisAssembly == null ? "UNKNOWN" : Utilities.GetAssemblyFileVersion(thisAssembly);
            var data = new DomainControllerTelemetryData
            {
                ServerId = machinePersistentSettings.MachineId,
                ServerName = dns.GetLocalHostName(),
                Domain = machinePersistentSettings.MemberDomain,
                ProductVersion = productVersion,
                WindowsVersion = $@"{Utilities.GetOsVersionString()} Platform: {Environment.OSVersion.Platform}, {osBitness}",
                NetFrameworkVersion = $@"{IdentifyDotNetFramework.Execute()}",
                InstallDate = Utilities.GetApplicationInstallDate(),
                CurrentDelegate = currentDelegate
            };
            return data;
        }
    }
}
