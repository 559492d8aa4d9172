/*
 * Publishes this machine's local service health status to Active Directory and applies alert
 * dismissals stored there. Inside the health status's gated read, it reads the local status and
 * walks the dismissal objects under this machine's dismissed-alerts container. Matching error or
 * warning items are removed from the live status, and the dismissal container is released whether
 * matched or obsolete. If anything changed, the status is read again, and the result is written as
 * a blob to the machine's health-status DN. Errors while syncing dismissals are logged, and the
 * status read so far, or an empty one, is still written unless cancellation intervenes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using static ValdaTec.Constants;
using ValdaTec.Extensions;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using Newtonsoft.Json;

namespace ObveRio.Concrete
{
    public class ServerHealthDataSynchronizer : IServerHealthDataSynchronizer
    {
        private readonly IServiceHealthStatus healthStatus;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdBlobWriter blobWriter;
        private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
        private readonly IMachinePersistentSettings persistentSettings;
        private readonly ILoggerService logger;
        public ServerHealthDataSynchronizer(
            IServiceHealthStatus healthStatus,
            IAdDataAccessProvider adDataAccessProvider,
            IAdBlobWriter blobWriter,
            IAdTemporaryStorageProvider temporaryStorageProvider,
            IMachinePersistentSettings persistentSettings,
            ILoggerService logger)
        {
            this.healthStatus = healthStatus;
            this.adDataAccessProvider = adDataAccessProvider;
            this.blobWriter = blobWriter;
            this.temporaryStorageProvider = temporaryStorageProvider;
            this.persistentSettings = persistentSettings;
            this.logger = logger;
        }

        public void SynchronizeHealthStatus(CancellationToken cancelToken)
        {
            if(cancelToken.IsCancellationRequested)
            {
                return;
            }

            // The target DN is built from this machine's id, so each server writes its own
            // health-status object.
            var healthStatusDn = AdContainerId.GarsaviaServerHealthStatus(persistentSettings.MachineId).DistinguishedName.ToString();
            healthStatus.PerformGatedRead(readFunc =>
            {
                var localHealthStatusCopy = ReadLocalHealthStatusAndSynchronizeAlertDismissals(readFunc, cancelToken);
                if (cancelToken.IsCancellationRequested)
                {
                    return;
                }

                // Write it to AD as a GPO-safe copy
                blobWriter.WriteBlob(healthStatusDn, localHealthStatusCopy);
            });
        }

        private ServiceHealthStatusData ReadLocalHealthStatusAndSynchronizeAlertDismissals(Func<ServiceHealthStatusData> readFunc, CancellationToken cancelToken)
        {
            ServiceHealthStatusData localHealthStatusCopy = null;
            try
            {
                // Read the local copy first so we know what to update
                localHealthStatusCopy = readFunc();

                // Now read the list of dismissals 'wwhile inside the gate
                var containerDn = AdContainerId.GarsaviaServerDismissedAlerts(persistentSettings.MachineId).DistinguishedName.ToString();
                // Only the url attribute is requested. ReadUrlPayload decodes each dismissal from
                // it below.
                var allDismissalsFromAd = adDataAccessProvider.GetChildObjects(containerDn, new[] {"url"});

                // On cancellation the copy is returned before any dismissals are applied. The
                // caller then sees the same token and skips the write.
                if (cancelToken.IsCancellationRequested)
                {
                    return localHealthStatusCopy;
                }

                var hasDismissals = false;
                foreach (var dismissalLdap in allDismissalsFromAd)
                {
                    Thread.Sleep(1); // Just give other processes a chance to do something
                    // Null entries and unreadable payloads are skipped without releasing their
                    // containers, so they are seen again on the next pass.
                    var dismissedAlert = dismissalLdap?.ReadUrlPayload<GarsaviaAdDismissedAlert>();
                    if (dismissedAlert == null)
                    {
                        continue;
                    }

                    ServiceHealthStatusDataItem dataItem;

                    // Error items are checked first. A dismissal that matches an error never
                    // reaches the warning check.
                    dataItem = TryFindDismissedAlertItem(localHealthStatusCopy.ErrorItems.Values, dismissedAlert);
                    if (dataItem != null)
                    {
                        logger.Debug(LogEventCategory.Heartbeat, LogEventFunctionalArea.AdCommunications, $"Removing alert which was dismissed: {dismissalLdap.DistinguishedName}");
                        temporaryStorageProvider.ReleaseSpecifiedContainer(dismissalLdap.DistinguishedName);
                        // Removal goes through SetValue on the live status. The local copy still
                        // holds the item, which is why it is read again after the loop.
                        healthStatus.SetValue(x => x.ErrorItems.Remove(dataItem.Signature));
                        hasDismissals = true;
                        continue;
                    }

                    dataItem = TryFindDismissedAlertItem(localHealthStatusCopy.WarningItems.Values, dismissedAlert);
                    if (dataItem != null)
                    {
                        logger.Debug(LogEventCategory.Heartbeat, LogEventFunctionalArea.AdCommunications, $"Removing alert which was dismissed: {dismissalLdap.DistinguishedName}");
                        temporaryStorageProvider.ReleaseSpecifiedContainer(dismissalLdap.DistinguishedName);
                        healthStatus.SetValue(x => x.WarningItems.Remove(dataItem.Signature));
                        hasDismissals = true;
                        continue;
                    }

                    // A dismissal that matches neither list is released anyway, so stale
                    // dismissals do not pile up in the container.
                    logger.Debug(LogEventCategory.Heartbeat, LogEventFunctionalArea.AdCommunications, $"Alert dismissal obsolete: {dismissalLdap.DistinguishedName}");
                    temporaryStorageProvider.ReleaseSpecifiedContainer(dismissalLdap.DistinguishedName);
                }

                if (hasDismissals)
                {
                    // refresh the copy to pick up the modifications
                    localHealthStatusCopy = readFunc();
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogEventCategory.Heartbeat, LogEventFunctionalArea.AdCommunications, ex, $"Failed to sync alert dismissals: {ex.Message}");
            }

            // If readFunc threw before returning, an empty status object is returned and then
            // written instead of null.
            return localHealthStatusCopy ?? new ServiceHealthStatusData();
        }

        /// <summary>
        /// Matches on an ordinal signature comparison plus detection timestamps less than one
        /// second apart. A dismissal at 10:00:00.900 matches an item at 10:00:00.000 (0.9 s). An
        /// item without a detection timestamp is compared as DateTime.MinValue, which lies far from
        /// any real dismissal time.
        /// </summary>
        private static ServiceHealthStatusDataItem TryFindDismissedAlertItem(
            IEnumerable<ServiceHealthStatusDataItem> items,
            GarsaviaAdDismissedAlert dismissedAlert)
        {
            var result = items.FirstOrDefault(x =>
                    string.Equals(x.Signature, dismissedAlert.Signature) &&
                    Math.Abs((dismissedAlert.DetectionTimestamp - (x.AlertTracking.DetectionTimestamp ?? DateTime.MinValue))
                    .TotalSeconds) < 1 // allow for truncation differences
                );
            return result;
        }
    }
}
