using System;
using System.Collections.Generic;
using CalteRex.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Concrete;
using ValdaTec.Models;

namespace CalteRex.Concrete
{
    /// <summary>
    /// Sends this client's telemetry (machine facts, client id, logon server) to the AD API at most once a day, once
    /// the product's initial setup is complete. The time of the last report sent is kept in the registry.
    /// </summary>
    public class ClientTelemetryReporter : TelemetryReporterBase, IClientTelemetryReporter
    {
        private static readonly TimeSpan ReportInterval = TimeSpan.FromHours(24);
        private const string ClientIdValue = "ClientId";
        private const string LastReportValue = "LastClientTelemetryReport";

        private readonly IGarsaviaClientApiClient apiClient;

        public ClientTelemetryReporter(ILoggerService logger, IReadOnlySharedSettingsProvider settingsProvider,
            IGarsaviaClientApiClient apiClient, IWmiQueryProvider wmiQueryProvider, IDns dns,
            Func<IExternalProcessRunner> processRunnerFactory, IRegistryOperations registryOperations)
            : base(logger, settingsProvider, dns, wmiQueryProvider, processRunnerFactory, registryOperations)
        {
            this.apiClient = apiClient;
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
            var telemetryData = CreateTelemetryData<ClientTelemetryData>(Utilities.LoadSystemInfo(processRunnerFactory(), logger));
            telemetryData.ClientId = clientId;
            telemetryData.MachineName = dns.GetLocalHostName();
            telemetryData.LogonServer = GetLogonServer();
            return telemetryData;
        }

        /// <summary>
        /// The domain controller that authenticated the interactive logon (%LOGONSERVER% without the leading "\\").
        /// </summary>
        private static string GetLogonServer()
        {
            var logonServer = Environment.GetEnvironmentVariable("LOGONSERVER");
            return string.IsNullOrWhiteSpace(logonServer) ? null : logonServer.TrimStart('\\');
        }
    }
}
