/*
 * Builds outgoing records for the Garsavia AD API: alerts, usage data, password rejections,
 * password changes and audit log entries. Each record is stamped with a fresh or kept client id,
 * and alerts also carry the machine id, before it is sent. All but one route hand the payload to
 * the deferred call provider with a method, a URL and two flags. Only
 * SendAlertNotificationImmediateOnly calls the REST client directly, passing ConfigureApiCall,
 * which supplies the API key, user agent, proxy and timeout for that request. Every URL is rebuilt
 * from the testing-mode adjusted AD API root on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Exceptions;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.EnzoicApi;
using ValdaTec.Models.Logging.Automation;
using ValdaTec.Models.PolicyEnforcement;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.WebComms
{
    public class GarsaviaApiClientWithRetry : IGarsaviaApiClientWithRetry
    {
        private readonly ILoggerService loggerService;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IDeferredApiCallProvider deferredCallProvider;
        private readonly IJsonRestClient restClient;
        private readonly IUniqueIdGenerator idGenerator;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider;
        private readonly IMachinePersistentSettings machinePersistentSettings;
        /// <summary>
        /// Cached user agent text, filled lazily by UserAgentValue.
        /// </summary>
        private string userAgentValue;

        public GarsaviaApiClientWithRetry(ILoggerService loggerService,
                                    ICompositeSettingsProvider settingsProvider,
                                    IDeferredApiCallProvider deferredCallProvider,
                                    IJsonRestClient restClient,
                                    IUniqueIdGenerator idGenerator,
                                    IDateTimeProvider dateTimeProvider,
                                    ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider,
                                    IMachinePersistentSettings machinePersistentSettings)
        {
            this.loggerService = loggerService;
            this.settingsProvider = settingsProvider;
            this.deferredCallProvider = deferredCallProvider;
            this.restClient = restClient;
            this.idGenerator = idGenerator;
            this.dateTimeProvider = dateTimeProvider;
            this.testingModeAdjustedValueProvider = testingModeAdjustedValueProvider;
            this.machinePersistentSettings = machinePersistentSettings;
        }

        /// <summary>
        /// Yields the app title and the executing assembly's file version joined by a slash. It is
        /// computed on first read and then reused, and is rebuilt only while the cached value is
        /// blank.
        /// </summary>
        private string UserAgentValue
        {
            get
            {
                if (string.IsNullOrWhiteSpace(userAgentValue))
                {
                    userAgentValue = $"{Constants.CurrentAppTitle}/{Utilities.GetAssemblyFileVersion(Assembly.GetExecutingAssembly())}";
                }

                return userAgentValue;
            }
        }

        public HttpResponse<object> SendAlertNotificationImmediateOnly(SendAlertRequest request)
        {
            // A caller-supplied ClientAlertId is kept and only a blank one is replaced. The
            // caller's request object itself is changed, as it is for ServerId below.
            if (string.IsNullOrWhiteSpace(request.ClientAlertId)) request.ClientAlertId = idGenerator.NewId();

            // This SERVER-id/site-id/machine-id is from MDM. It is NOT to be confused with CLIENT-id, which is what we call ClientAlertId!
            request.ServerId = machinePersistentSettings.MachineId;

            loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.ExternalComms, $"Sending alert immediately without queueing:\r\n{JsonConvert.SerializeObject(request, Formatting.Indented)}");

            // Sent at once rather than queued; ConfigureApiCall is handed over as the callback
            // that sets auth, user agent, proxy and timeout on the web client.
            return restClient.SendRequest<object>(GetAlertsUrl(),
                                                  HttpMethod.Post,
                                                  request,
                                                  ConfigureApiCall);
        }

        public void SendAlertNotification(SendAlertRequest request, bool delegateOnly)
        {
            // Same id and ServerId stamping as the immediate path, so both kinds of alert carry
            // matching fields.
            if (string.IsNullOrWhiteSpace(request.ClientAlertId)) request.ClientAlertId = idGenerator.NewId();

            // This SERVER-id/site-id/machine-id is from MDM. It is NOT to be confused with CLIENT-id, which is what we call ClientAlertId!
            request.ServerId = machinePersistentSettings.MachineId;

            var query = string.Empty;

            if (request.AlertType == AlertType.PeriodicSummary)
            {
                // Always let automation through so we can test it in business/testing
                if (machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.AutomationTestSkipPeriodicSummarySigCheck)) query = "?isAutomationTest=1&skipSigCheck=1";
            }

            loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.ExternalComms, $"Enqueueing alert into DAC:\r\n{JsonConvert.SerializeObject(request, Formatting.Indented)}");
            // Queued rather than sent: delegateOnly comes from the caller and the last flag is
            // false, whereas the other submit calls in this class pass true for both.
            deferredCallProvider.SubmitCall<SendAlertRequest>(HttpMethod.Post, GetAlertsUrl().Url + query, request, delegateOnly, false);
        }

        public void UploadUsageData<T>(LogUsageData<T> data) where T : LogUsageDetail
        {
            // Unlike alerts, the client id is always overwritten with a fresh one, even if the
            // caller set it.
            data.ClientId = idGenerator.NewId();

            deferredCallProvider.SubmitCall(HttpMethod.Post, GetUsageUrl(), data, true, true);
        }

        public void PostPasswordRejectionReason(string effectivePolicyId, string effectivePolicyName, string username, string upn, string emailAddress, IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> rejectionReasons, bool isSetOperation)
        {
            // username and the current domain name must not be null, because ToUpper is called on
            // them directly; a null upn becomes an empty string instead. Each dictionary entry
            // yields both a legacy enum name in RejectionReasons and a reason-with-data item in
            // RejectionReasonItems, in the dictionary's enumeration order. An empty dictionary
            // gives two empty lists.
            var request = new PasswordRejectionReasonRequest
            {
                ClientId = idGenerator.NewId(),
                Domain = settingsProvider.CurrentDomainDnsName.ToUpper(),
                EffectivePolicyId = effectivePolicyId,
                EffectivePolicyName = effectivePolicyName,
                Username = username.ToUpper(),
                Upn = upn?.ToUpper() ?? string.Empty,
                EmailAddress = emailAddress,
                Timestamp = dateTimeProvider.UtcNow,
                RejectionReasons = rejectionReasons.Select(x => Enum.GetName(typeof(PasswordRejectionReason), x.Key)).ToList(), // Legacy enum names
                RejectionReasonItems = rejectionReasons.Select(x => new PasswordRejectionReasonDataItem { RejectionReason = x.Key, Data = x.Value }).ToList(),
                IsAdministrativeReset = isSetOperation
            };

            // The request is queued before it is logged, so a failure while logging cannot keep it
            // from being submitted.
            deferredCallProvider.SubmitCall(HttpMethod.Post, GetAdPasswordRejectionReasonUrl(), request, true, true);

            loggerService.Debug(LogEventCategory.API, LogEventFunctionalArea.ExternalComms, $"Posted password rejection reason data:\r\n{JsonConvert.SerializeObject(request, JsonHelpers.GetSerializerSettings(Formatting.Indented))}");

            // The same request object also goes to the automation log; the password-changed path
            // makes no such call.
            loggerService.AutomationInfo(AutomationEventKind.PasswordRejectionReason, request);
        }

        public void PostPasswordChanged(string effectivePolicyId, string effectivePolicyName, string username, string upn, string emailAddress, bool isSetOperation)
        {
            var request = new PasswordChangedRequest
            {
                ClientId = idGenerator.NewId(),
                Domain = settingsProvider.CurrentDomainDnsName.ToUpper(),
                EffectivePolicyId = effectivePolicyId,
                EffectivePolicyName = effectivePolicyName,
                Username = username.ToUpper(),
                Upn = upn?.ToUpper() ?? string.Empty,
                EmailAddress = emailAddress,
                Timestamp = dateTimeProvider.UtcNow,
                IsAdministrativeReset = isSetOperation
            };

            deferredCallProvider.SubmitCall(HttpMethod.Post, GetAdPasswordChangedUrl(), request, true, true);

            loggerService.Debug(LogEventCategory.API, LogEventFunctionalArea.ExternalComms, $"Posted password changed data:\r\n{JsonConvert.SerializeObject(request, JsonHelpers.GetSerializerSettings(Formatting.Indented))}");
        }

        /// <summary>
        /// The timestamp comes from the caller rather than the date-time provider, data may stay
        /// null, and the machine name is read from the environment.
        /// </summary>
        public void PostAuditLogEntry(DateTime timestamp, int level, int eventId, object data = null)
        {
            var request = new AuditLogEntryForApi
            {
                ClientId = idGenerator.NewId(),
                Domain = settingsProvider.CurrentDomainDnsName.ToUpper(),
                MachineName = Environment.MachineName,
                Timestamp = timestamp,
                Level = level,
                Event = eventId,
                EventData = data
            };

            deferredCallProvider.SubmitCall(HttpMethod.Post, GetEventLogsUrl(), request, true, true);
        }

        private string GetEventLogsUrl()
        {
            return $"https://{GetApiRootForAdApi()}/event-log";
        }

        private string GetUsageUrl()
        {
            return $"https://{GetApiRootForAdApi()}/usage";
        }

        /// <summary>
        /// Only the alerts URL is wrapped in an ApiUrl tagged GarsaviaAdApi. The immediate path
        /// hands that object to the REST client, while the queued path uses its Url string.
        /// </summary>
        private ApiUrl GetAlertsUrl()
        {
            return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi, $"https://{GetApiRootForAdApi()}/alerts");
        }

        private string GetAdPasswordChangedUrl()
        {
            return GetAdPasswordChangedUrl(GetApiRootForAdApi());
        }

        /// <summary>
        /// The overloads that take a root build the path against any root; the parameterless ones
        /// pass the current AD API root.
        /// </summary>
        private string GetAdPasswordChangedUrl(string root)
        {
            return $"https://{root}/password-changed";
        }

        private string GetAdPasswordRejectionReasonUrl()
        {
            return GetAdPasswordRejectionReasonUrl(GetApiRootForAdApi());
        }

        private string GetAdPasswordRejectionReasonUrl(string root)
        {
            return $"https://{root}/password-rejection-reason";
        }

        private string GetApiRootForAdApi()
        {
            return testingModeAdjustedValueProvider.GetEndpointUrlForAdApi();
        }

        /// <summary>
        /// Callback for the REST client: settings are reloaded on every call, and a blank API key
        /// throws MissingApiKeyException before any header or proxy is set.
        /// </summary>
        private void ConfigureApiCall(IWebClient client)
        {
            var restSettings = settingsProvider.LoadRestSettings();

            if (string.IsNullOrWhiteSpace(restSettings.ApiKey))
            {
                throw new MissingApiKeyException("Missing API key in configuration.");
            }

            // The key goes into the header as stored, after the word basic, with no encoding
            // applied here.
            client.Headers["Authorization"] = $"basic {restSettings.ApiKey}";
            client.Headers["User-Agent"] = UserAgentValue;
            // Proxy and timeout come from the same freshly loaded settings as the key.
            client.Proxify(restSettings.ToProxySettings());
            client.TimeoutMs = restSettings.TimeoutMs;
        }
    }
}
