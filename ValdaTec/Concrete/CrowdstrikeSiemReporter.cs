using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using Newtonsoft.Json;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.Audit;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.EnzoicApi;
using ValdaTec.Models.Events;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// Sends audit log entries to the Crowdstrike NG-SIEM (HTTP event collector at Crowdstrike.Siem.ApiUrl, bearer API key)
    /// when enabled in the shared settings, and reports its failures and recoveries to the service health status.
    /// </summary>
    public class CrowdstrikeSiemReporter : ICrowdstrikeSiemReporter
    {
        private readonly ILoggerService loggerService;
        private readonly IJsonRestClient restClient;
        private readonly IReadonlyCompositeSettingsProvider settingsProvider;
        private readonly IServiceHealthStatusReporter healthStatusReporter;
        private readonly object syncObj = new object();
        private bool started;

        public CrowdstrikeSiemReporter(ILoggerService loggerService, IJsonRestClient restClient, IReadonlyCompositeSettingsProvider settingsProvider,
            IServiceHealthStatusReporter healthStatusReporter)
        {
            this.loggerService = loggerService;
            this.restClient = restClient;
            this.settingsProvider = settingsProvider;
            this.healthStatusReporter = healthStatusReporter;
        }

        public void Start()
        {
            lock (syncObj)
            {
                if (started) return;
                loggerService.AuditEventLogged += LoggerServiceOnAuditEventLogged;
                started = true;
            }
        }

        public void Stop()
        {
            lock (syncObj)
            {
                if (!started) return;
                loggerService.AuditEventLogged -= LoggerServiceOnAuditEventLogged;
                started = false;
            }
        }

        public bool Report(DateTime timestamp, AuditEvent auditEvent)
        {
            if (auditEvent == null) return false;

            SelmeRioCompositeSettings settings = settingsProvider.Load();
            var siem = settings?.SharedSettings?.Crowdstrike?.Siem;
            if (siem == null || !siem.Enabled || string.IsNullOrWhiteSpace(siem.ApiUrl)) return false;

            var payload = new CrowdstrikeApiEventPayload
            {
                @event = new Dictionary<string, string>
                {
                    { "timestamp", timestamp.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) },
                    { "host", Environment.MachineName },
                    { "domain", settingsProvider.CurrentDomainDnsName },
                    { "product", "Garsavia for Active Directory" },
                    { "kind", auditEvent.EventKind.ToString() },
                    { "category", auditEvent.Category.ToString() },
                    { "area", auditEvent.Area.ToString() },
                    { "message", auditEvent.ToString(true) },
                    { "details", auditEvent.Details != null ? JsonConvert.SerializeObject(auditEvent.Details, JsonHelpers.GetSerializerSettings()) : string.Empty }
                }
            };

            var response = restClient.SendRequest<object>(new ApiUrl(ExternalNetworkTypes.CrowdstrikeSiem, siem.ApiUrl), HttpMethod.Post, payload,
                client => ConfigureCall(client, siem.ApiKey, settings), new HttpRequestOptions(null, true, false, false));

            if (response.Success)
            {
                healthStatusReporter.ReportCrowdstrikeApiSuccess();
                return true;
            }

            healthStatusReporter.ReportCrowdstrikeApiError(response.ClientException
                ?? new Exception($"Crowdstrike NG-SIEM returned {(int?)response.StatusCode}: {response.Message}"));
            return false;
        }

        private void ConfigureCall(IWebClient client, string apiKey, SelmeRioCompositeSettings settings)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException("Missing Crowdstrike NG-SIEM API key in configuration.");
            }

            IRestClientSettings restSettings = settingsProvider.LoadRestSettings(settings);
            client.Headers["Authorization"] = "Bearer " + apiKey;
            if (restSettings != null)
            {
                if (settings?.SharedSettings?.GarsaviaApiAccess?.BypassProxy != true) client.Proxify(restSettings.ToProxySettings());
                client.TimeoutMs = restSettings.TimeoutMs;
            }
        }

        private void LoggerServiceOnAuditEventLogged(object sender, AuditEntryLoggedEventArgs e)
        {
            try
            {
                Report(e.Timestamp, e.Data);
            }
            catch (Exception ex)
            {
                loggerService.Debug(LogEventCategory.API, LogEventFunctionalArea.Logging, $"Unable to send audit event to Crowdstrike NG-SIEM: {ex.Message}");
                healthStatusReporter.ReportCrowdstrikeApiError(ex);
            }
        }
    }
}
