using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using CalteRex.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace CalteRex.Concrete
{
    /// <summary>
    /// Sends this client's telemetry (machine facts, client id, logon server) to the AD API at most once a day, once
    /// the product's initial setup is complete. The time of the last report sent is kept in the registry.
    /// </summary>
    public class ClientTelemetryReporter : IClientTelemetryReporter
    {
        private static readonly TimeSpan ReportInterval = TimeSpan.FromHours(24);
        private const string ClientIdValue = "ClientId";
        private const string LastReportValue = "LastClientTelemetryReport";

        private readonly ILoggerService logger;
        private readonly IReadOnlySharedSettingsProvider settingsProvider;
        private readonly IGarsaviaClientApiClient apiClient;
        private readonly IWmiQueryProvider wmiQueryProvider;
        private readonly IDns dns;
        private readonly Func<IExternalProcessRunner> processRunnerFactory;
        private readonly IRegistryOperations registryOperations;

        public ClientTelemetryReporter(ILoggerService logger, IReadOnlySharedSettingsProvider settingsProvider,
            IGarsaviaClientApiClient apiClient, IWmiQueryProvider wmiQueryProvider, IDns dns,
            Func<IExternalProcessRunner> processRunnerFactory, IRegistryOperations registryOperations)
        {
            this.logger = logger;
            this.settingsProvider = settingsProvider;
            this.apiClient = apiClient;
            this.wmiQueryProvider = wmiQueryProvider;
            this.dns = dns;
            this.processRunnerFactory = processRunnerFactory;
            this.registryOperations = registryOperations;
        }

        public void ReportIfNeeded()
        {
            try
            {
                var lastReport = registryOperations.ReadDateTimeFromHKLM(Constants.LocalStorage.CurrentRegistryRoot, LastReportValue, DateTime.MinValue);
                var now = DateTime.UtcNow;
                if (lastReport > DateTime.MinValue && lastReport <= now && now - lastReport < ReportInterval)
                {
                    logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.TelemetryReport,
                        $"Client telemetry was reported at {lastReport:u}; next report is due after {lastReport + ReportInterval:u}.");
                    return;
                }

                logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.TelemetryReport, GetType().Name + ".ReportIfNeeded - Load settings");
                var settings = settingsProvider.Load();
                if (settings?.InitialSetupComplete != true)
                {
                    logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.TelemetryReport, "No shared settings, or their initial setup is not complete; client telemetry is not reported.");
                    return;
                }

                var clientId = registryOperations.ReadStringFromHKLM(Constants.LocalStorage.CurrentRegistryRoot, ClientIdValue, string.Empty);
                if (string.IsNullOrWhiteSpace(clientId))
                {
                    logger.Warn(LogEventCategory.Telemetry, LogEventFunctionalArea.TelemetryReport, "No persistent client identifier is assigned; client telemetry is not reported.");
                    return;
                }

                logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.TelemetryReport, GetType().Name + ".ReportIfNeeded - Get telemetry data");
                var telemetryData = GetTelemetryData(clientId);

                logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.TelemetryReport, GetType().Name + ".ReportIfNeeded - Send telemetry data");
                apiClient.SendTelemetry(telemetryData);

                registryOperations.WriteDateTimeToHKLM(Constants.LocalStorage.CurrentRegistryRoot, LastReportValue, now);
            }
            catch (Exception ex)
            {
                logger.Error(LogEventCategory.Telemetry, LogEventFunctionalArea.TelemetryReport, ex, "Something happened when gathering or sending client telemetry data.");
            }
        }

        private ClientTelemetryData GetTelemetryData(string clientId)
        {
            logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.TelemetryReport, GetType().Name + ".GetTelemetryData - Load system info");
            var sysInfo = Utilities.LoadSystemInfo(processRunnerFactory(), logger);

            var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var osBitness = Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit";

            return new ClientTelemetryData
            {
                ClientId = clientId,
                MachineName = dns.GetLocalHostName(),
                LogonServer = GetLogonServer(),
                Domain = GetDomainName(),
                ProductVersion = Utilities.GetAssemblyFileVersion(entryAssembly),
                WindowsVersion = $"{Utilities.GetOsVersionString()} Platform: {Environment.OSVersion.Platform}, {osBitness}",
                NetFrameworkVersion = IdentifyDotNetFramework.Execute(),
                InstallDate = Utilities.GetApplicationInstallDate(),
                SystemLocale = GetSysInfoValue(sysInfo, "System Locale") ?? CultureInfo.InstalledUICulture.Name,
                InputLocale = GetSysInfoValue(sysInfo, "Input Locale") ?? CultureInfo.CurrentCulture.Name,
                Processors = GetSysInfoValue(sysInfo, "Processor(s)") ?? Environment.ProcessorCount + " Processor(s)",
                TotalPhysicalMemory = GetSysInfoValue(sysInfo, "Total Physical Memory") ?? GetWmiTotalPhysicalMemory(),
                AvailablePhysicalMemory = GetSysInfoValue(sysInfo, "Available Physical Memory"),
                VirtualMemory = GetSysInfoValue(sysInfo, "Virtual Memory: Max Size"),
                HotFixesInstalled = GetSysInfoValue(sysInfo, "Hotfix(s)")
            };
        }

        private static string GetSysInfoValue(IReadOnlyDictionary<string, string> sysInfo, string name)
        {
            if (sysInfo != null && sysInfo.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;
            return null;
        }

        /// <summary>
        /// The domain controller that authenticated the interactive logon (%LOGONSERVER% without the leading "\\").
        /// </summary>
        private static string GetLogonServer()
        {
            var logonServer = Environment.GetEnvironmentVariable("LOGONSERVER");
            return string.IsNullOrWhiteSpace(logonServer) ? null : logonServer.TrimStart('\\');
        }

        private string GetDomainName()
        {
            try
            {
                var domain = wmiQueryProvider.GetJoinedDomainName();
                if (!string.IsNullOrWhiteSpace(domain))
                    return domain;
            }
            catch (Exception ex)
            {
                logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.TelemetryReport, "Unable to query the joined domain: " + ex.Message);
            }

            return Environment.UserDomainName;
        }

        private string GetWmiTotalPhysicalMemory()
        {
            try
            {
                var bytes = wmiQueryProvider.TotalPhysicalMemory();
                return bytes == 0 ? null : (bytes / (1024 * 1024)).ToString("N0", CultureInfo.InvariantCulture) + " MB";
            }
            catch (Exception ex)
            {
                logger.Debug(LogEventCategory.Telemetry, LogEventFunctionalArea.TelemetryReport, "Unable to query the physical memory: " + ex.Message);
                return null;
            }
        }
    }
}
