/*
 * Sends calls to the Garsavia AD API. A call that is not sent at once, or that fails in a way
 * ShouldRetry accepts, is stored as a record in its own child container under a shared directory
 * container. PushToApi later loads every stored record, orders them by CreatedOn and splits them
 * into numbered sub-queues by alert type. It replays those sub-queues in a fixed order, where some
 * groups must fully succeed before later groups run. Each replay either rewrites its record with a
 * higher attempt count or releases its container.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Exceptions;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.Events;
using ValdaTec.Models.Ldap;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace ValdaTec.Concrete
{
    public class DeferredApiCallProvider : IDeferredApiCallProvider
    {
        private readonly ILoggerService loggerService;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IJsonRestClient restClient;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly IMachinePersistentSettings machinePersistentSettings;

        public DeferredApiCallProvider(ILoggerService loggerService, ICompositeSettingsProvider settingsProvider, IJsonRestClient restClient, IAdDataAccessProvider adDataAccessProvider, IAdTemporaryStorageProvider temporaryStorageProvider, IDateTimeProvider dateTimeProvider, IMachinePersistentSettings machinePersistentSettings)
        {
            this.loggerService = loggerService;
            this.settingsProvider = settingsProvider;
            this.restClient = restClient;
            this.adDataAccessProvider = adDataAccessProvider;
            this.temporaryStorageProvider = temporaryStorageProvider;
            this.dateTimeProvider = dateTimeProvider;
            this.machinePersistentSettings = machinePersistentSettings;
        }

        /// <summary>
        /// Raised from PushToApi's catch when a record has reached five or more attempts with a
        /// retryable failure; the args carry the container DN, the record and the last response.
        /// </summary>
        public event EventHandler<DeferredApiCallQueueItemEventArgs> QueuePushStalled;
        /// <summary>
        /// Raised only when PushToApi gets through its last group without returning early for
        /// cancellation, a short gate count or a stall.
        /// </summary>
        public event EventHandler QueuePushCompleted;

        /// <summary>
        /// With tryImmediate, the call is sent now and stored only if it failed and ShouldRetry
        /// agrees; e.g. a 404 is neither retried nor stored, while a 503 is stored. Without
        /// tryImmediate it always goes to MakeCallDeferred. delegateOnly is saved on the record so
        /// only the current delegate machine replays it.
        /// </summary>
        public void SubmitCall<T>(HttpMethod method, string url, T payload, bool delegateOnly, bool tryImmediate) where T : class, IDeferrableApiRequest, new()
        {
            if (tryImmediate)
            {
                var response = MakeCallImmediate(method, url, payload);
                if (response.Success)
                    return;

                var shouldRetry = ShouldRetry(response);
                if (!shouldRetry)
                    return;
            }

            MakeCallDeferred(method, url, payload, delegateOnly);
        }

        public void PushToApi(CancellationToken cancelToken)
        {
            loggerService.Trace(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Enter {GetType().Name}.{nameof(PushToApi)}");
            var container = AdContainerId.GarsaviaDeferredApiCalls();
            // With no parent container there is nothing to replay, so the pass ends without
            // raising either event.
            if (!adDataAccessProvider.ObjectExists(container.DistinguishedName.ToString()))
                return;

            var objectsAndDacs = new List<Tuple<AdContainerId, DeferredApiCall>>();
            // Only the DNs of the child objects are used; each one becomes the key of a record.
            var containerIds = adDataAccessProvider.GetChildObjects(container.DistinguishedName.ToString(), new[] { "cn" })
                                                    .Select(x => new AdContainerId(x.DistinguishedName))
                                                    .ToArray();
            foreach (var containerId in containerIds)
            {
                // Waits a second before each record read and returns without processing anything
                // if cancellation arrives during the wait.
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;

                // A record that fails to load is logged and skipped, staying in the directory for
                // a later pass.
                try
                {
                    var record = adDataAccessProvider.ReadUrlPayload<DeferredApiCall>(containerId.DistinguishedName.ToString());
                    if (record != null)
                        objectsAndDacs.Add(new Tuple<AdContainerId, DeferredApiCall>(containerId, record));
                }
                catch (Exception ex)
                {
                    loggerService.Warn(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Deferred api call record {containerId.DistinguishedName} failed to load: {ex.Message}");
                }
            }

            // Sorting by CreatedOn before splitting keeps each sub-queue in creation order, since
            // items are appended in this order.
            objectsAndDacs = objectsAndDacs.OrderBy(x => x.Item2.CreatedOn).ToList();
            // Delegate status is read once per pass and decides whether DelegateOnly records are
            // included.
            var isDelegate = ThisMachineIsDelegate();
            var queues = SplitQueueIntoSubQueues(objectsAndDacs, isDelegate);
            var count = queues.Sum(x => x.Value.Count);
            if (count > 0)
                loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Processing {count} deferred api call(s) across {queues.Count} queues...");

            try
            {
                // Sub-queue 0 holds every call that is not an alert and goes first; after each
                // group a one-second cancellable pause runs before the next.
                ProcessQueue(queues[0], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                ProcessQueue(queues[7], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                // A group counts as sent only when every item in it succeeded; an item that was
                // not Ready, whose container was gone, or that failed without retry also counts
                // against it, so queue 17 runs only when all of queue 16 went through.
                var kaSentImmediately = ProcessQueue(queues[16], cancelToken) == queues[16].Count;
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                if (kaSentImmediately)
                {
                    ProcessQueue(queues[17], cancelToken);
                    if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                        return;
                }
                // Likewise queue 8 is sent only after all of queue 6 succeeded, but a shortfall
                // here does not stop the later groups.
                var heartbeatsSent = ProcessQueue(queues[6], cancelToken) == queues[6].Count;
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                if (heartbeatsSent)
                {
                    ProcessQueue(queues[8], cancelToken);
                    if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                        return;
                }

                // Queues 1 and 9 form one gate: e.g. with 2 and 1 items, 3 successes are needed,
                // otherwise the pass ends here and the later queues wait for the next pass,
                // without QueuePushCompleted.
                var numServiceAccount360s = queues[1].Count + queues[9].Count;
                var serviceAccount360sSent = ProcessQueue(queues[1], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                serviceAccount360sSent += ProcessQueue(queues[9], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                if (serviceAccount360sSent != numServiceAccount360s)
                    return;

                // Queues 2, 10, 14 and 15 form a second gate of the same kind before the remaining
                // alert queues run.
                var numComputers = queues[2].Count + queues[10].Count + queues[14].Count + queues[15].Count;
                var computersSent = ProcessQueue(queues[2], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                computersSent += ProcessQueue(queues[10], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                computersSent += ProcessQueue(queues[14], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                computersSent += ProcessQueue(queues[15], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                if (computersSent != numComputers)
                    return;

                // The remaining queues run in this order whatever the number of their items that
                // succeed.
                ProcessQueue(queues[3], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                ProcessQueue(queues[5], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                ProcessQueue(queues[4], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                ProcessQueue(queues[11], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                ProcessQueue(queues[13], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                ProcessQueue(queues[12], cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return;
                QueuePushCompleted?.Invoke(this, EventArgs.Empty);
            }
            catch (DeferredApiCallStalledException ex)
            {
                loggerService.Warn(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Deferred api call record {ex.ContainerDn} has FAILED {ex.Record.AttemptCount} times. DAC queue is STALLED.");
                QueuePushStalled?.Invoke(this, new DeferredApiCallQueueItemEventArgs(ex.ContainerDn, ex.Record, ex.Response));
            }
        }

        #region Private helpers

        /// <summary>
        /// Returns how many items ProcessDeferredCall reported as successful. Items whose container
        /// has disappeared since loading are skipped without counting, and on cancellation the
        /// count so far is returned. DeferredApiCallStalledException is not caught here.
        /// </summary>
        private int ProcessQueue(List<Tuple<AdContainerId, DeferredApiCall>> queue, CancellationToken cancelToken)
        {
            var processed = 0;
            foreach (var item in queue)
            {
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromSeconds(1)))
                    return processed;
                var exists = adDataAccessProvider.ObjectExists(item.Item1.DistinguishedName.ToString());
                if (!exists)
                    continue;

                if (cancelToken.IsCancellationRequested)
                    return processed;

                var success = ProcessDeferredCall(cancelToken, item.Item1, item.Item2);
                if (success)
                    processed++;
            }

            return processed;
        }

        /// <summary>
        /// Keys 0 to 17 are all created, even when empty, so PushToApi can index each one. Calls
        /// whose Url contains "/ad/alerts" are filed under the integer value of their AlertType;
        /// everything else goes to key 0.
        /// </summary>
        private Dictionary<int, List<Tuple<AdContainerId, DeferredApiCall>>> SplitQueueIntoSubQueues(List<Tuple<AdContainerId, DeferredApiCall>> items, bool thisMachineIsDelegate)
        {
            var subQueues = new Dictionary<int, List<Tuple<AdContainerId, DeferredApiCall>>>();
            subQueues.Add(0, new List<Tuple<AdContainerId, DeferredApiCall>>());
            for (int i = 1; i <= 17; i++)
                subQueues.Add(i, new List<Tuple<AdContainerId, DeferredApiCall>>());

            foreach (var item in items)
            {
                var call = item.Item2;
                if (call.DelegateOnly && !thisMachineIsDelegate)
                    continue;

                if (call.Url.Contains("/ad/alerts"))
                {
                    // The payload is round-tripped through JSON so that its AlertType can be read
                    // as a SendAlertRequest, whatever type the loaded Payload has.
                    var alertJson = JsonConvert.SerializeObject(call.Payload, Formatting.Indented);
                    var alert = JsonConvert.DeserializeObject<SendAlertRequest>(alertJson);
                    if (alert != null)
                        subQueues[(int)alert.AlertType].Add(item);
                }
                else
                    subQueues[0].Add(item);
            }

            return subQueues;
        }

        /// <summary>
        /// Returns true only when the call succeeded and the record was removed. A retryable
        /// failure rewrites the record with its new AttemptCount and LastAttemptedOn and returns
        /// false. A failure that is not retryable removes the record and returns false, so that
        /// call is not tried again.
        /// </summary>
        private bool ProcessDeferredCall(CancellationToken cancelToken, AdContainerId containerId, DeferredApiCall record)
        {
            if (!record.Ready)
                return false;

            if (cancelToken.IsCancellationRequested)
                return false;

            var recordJson = JsonConvert.SerializeObject(record.Payload, Formatting.Indented);
            loggerService.Debug(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, recordJson ?? "");
            // Incremented before sending, so the saved record counts the failed attempt too.
            record.AttemptCount++;
            record.LastAttemptedOn = dateTimeProvider.UtcNow;
            var response = MakeCallImmediate(new HttpMethod(record.Verb), record.Url, record.Payload);
            var shouldRetry = ShouldRetry(response);
            if (!response.Success && shouldRetry)
            {
                UpdateDeferredCall(containerId, record);
                // The record is saved before the throw, so its count persists; because the check
                // is >= 5, once a record reaches five attempts each further retryable failure
                // stalls the pass again.
                if (record.AttemptCount >= 5)
                    throw new DeferredApiCallStalledException(containerId.DistinguishedName.ToString(), record, response);
                return false;
            }

            RemoveDeferredCall(containerId);
            return response.Success;
        }

        /// <summary>
        /// A missing settings object, missing SharedSettings or a null result all read as not
        /// delegate.
        /// </summary>
        private bool ThisMachineIsDelegate()
        {
            var settings = settingsProvider.Load();
            var isDelegate = settings?.SharedSettings?.IsMachineTheCurrentDelegate(machinePersistentSettings.MachineId);
            return isDelegate ?? false;
        }

        /// <summary>
        /// Existence is checked first; a failed release is only logged, so the record may be
        /// replayed again on a later pass.
        /// </summary>
        private void RemoveDeferredCall(AdContainerId container)
        {
            loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Removing deferred api call record {container.DistinguishedName}");
            var exists = adDataAccessProvider.ObjectExists(container.DistinguishedName.ToString());
            if (exists)
            {
                try
                {
                    temporaryStorageProvider.ReleaseContainer(container.DistinguishedName.ToString());
                }
                catch (Exception ex)
                {
                    loggerService.Warn(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Deferred api call record {container.DistinguishedName} failed to delete: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// A save failure is only logged; the stored record then keeps its earlier AttemptCount and
        /// LastAttemptedOn.
        /// </summary>
        private void UpdateDeferredCall(AdContainerId container, DeferredApiCall record)
        {
            loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Updating deferred api call record {container.DistinguishedName}");
            try
            {
                var recordJson = JsonConvert.SerializeObject(record, Formatting.Indented);
                loggerService.Debug(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Updated record:\r\n{recordJson}");
                adDataAccessProvider.WriteUrlPayload(container.DistinguishedName.ToString(), record);
            }
            catch (Exception ex)
            {
                loggerService.Warn(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Deferred api call record {container.DistinguishedName} failed to save: {ex.Message}");
            }
        }

        /// <summary>
        /// The relative url is resolved for the Garsavia AD API through ApiUrl, and
        /// ConfigureApiCall is passed as the client setup callback. Failures are logged with the
        /// retry decision but returned unchanged, leaving the choice to the callers.
        /// </summary>
        private HttpResponse<object> MakeCallImmediate(HttpMethod method, string url, object payload)
        {
            loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Calling API: {method} {url}");
            var finalUrl = new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi, url);
            var response = restClient.SendRequest<object>(finalUrl, method, payload, ConfigureApiCall, null);
            if (!response.Success)
            {
                var shouldRetry = ShouldRetry(response);
                if (response.IsLocalFailure)
                    loggerService.Warn(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"HTTP {method.Method} call to {url} failed locally: {response.ClientException?.Message} - WILL RETRY: {shouldRetry}");
                else
                    loggerService.Warn(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"HTTP {method.Method} call to {url} failed with status code of {response.StatusCode} ({(int?)response.StatusCode ?? 0}): {response.StatusResponse} - WILL RETRY: {shouldRetry}");
            }
            // Alert calls are also reported to automation logging with payload and response,
            // whether or not they succeeded.
            if (url.EndsWith("/ad/alerts", StringComparison.OrdinalIgnoreCase))
                loggerService.AutomationInfo(Models.Logging.Automation.AutomationEventKind.PushAlertToApi, new { payload, response });
            return response;
        }

        /// <summary>
        /// Creates the parent container on first use, allocates a child container under this
        /// machine's id, and writes the record with Ready true so PushToApi will send it. Any
        /// exception is logged as critical and not rethrown, so the caller gets no error and
        /// nothing is stored.
        /// </summary>
        private void MakeCallDeferred<T>(HttpMethod method, string url, T payload, bool delegateOnly) where T : class, IDeferrableApiRequest, new()
        {
            try
            {
                var parentContainer = AdContainerId.GarsaviaDeferredApiCalls();
                if (!adDataAccessProvider.ObjectExists(parentContainer.DistinguishedName.ToString()))
                {
                    adDataAccessProvider.SetObjectAttributes(parentContainer.DistinguishedName.ToString(), new LdapDirectoryObjectAttribute[0]);
                }

                var containerDn = new AdContainerId(temporaryStorageProvider.AllocateContainer(parentContainer.DistinguishedName.ToString(), machinePersistentSettings.MachineId));
                loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, $"Enqueue deferred api call {containerDn.DistinguishedName.Name} for {method.Method} to {url}");
                var record = new DeferredApiCall
                {
                    CreatedOn = dateTimeProvider.UtcNow,
                    Verb = method.Method,
                    Url = url,
                    Payload = payload,
                    DelegateOnly = delegateOnly,
                    Ready = true,
                };

                adDataAccessProvider.WriteUrlPayload(containerDn.DistinguishedName.ToString(), record);
            }
            catch (Exception ex)
            {
                loggerService.Critical(LogEventCategory.API, LogEventFunctionalArea.DeferredProcessing, ex, $"Unable to enqueue deferred API call: {ex.Message}");
            }
        }

        /// <summary>
        /// REST settings are reloaded for every request, so key, proxy and timeout changes apply to
        /// the next call. An empty or whitespace key throws MissingApiKeyException instead of
        /// sending.
        /// </summary>
        private void ConfigureApiCall(IWebClient client)
        {
            var restSettings = settingsProvider.LoadRestSettings(null);
            if (string.IsNullOrWhiteSpace(restSettings.ApiKey))
            {
                throw new MissingApiKeyException("Missing API key in configuration.");
            }

            client.Headers["Authorization"] = $"basic {restSettings.ApiKey}";
            client.Proxify(restSettings.ToProxySettings());
            client.TimeoutMs = restSettings.TimeoutMs;
        }

        /// <summary>
        /// Retries local failures other than a missing API key, any 5xx and 403 Forbidden; other
        /// outcomes are final, e.g. a 503 returns true while a 401 or 404 returns false.
        /// </summary>
        private bool ShouldRetry(HttpResponse<object> response)
        {
            var retry = response.IsLocalFailure && !response.IsMissingApiKeyError ||
                        response.Is5XX ||
                        response.StatusCode == System.Net.HttpStatusCode.Forbidden;
            return retry;
        }

        #endregion Private helpers
    }
}
