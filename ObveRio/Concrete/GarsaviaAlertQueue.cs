/*
 * Keeps pending admin alerts about compromised users in a persistent store, with one queue per
 * AlertType, and sends them to an alert sender in batches. The enqueue methods turn a compromise
 * type (credential or password) into an AlertType queue. The "resolved" methods first try to
 * withdraw a still-pending compromise alert for that user, and queue a resolution alert only when
 * none was pending. The push methods read each queue in a fixed order, send its whole contents as
 * one batch and then delete the sent usernames from the store. Every store read, add and delete
 * runs under one shared lock, and the store's queue-full notification is raised again from this
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValdaTec;

using ObveRio.Abstract;
using ObveRio.Models;

using ValdaTec.Abstract;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;

namespace ObveRio.Concrete
{
    public class GarsaviaAlertQueue : IGarsaviaAlertQueue
    {
        private readonly IGarsaviaAlertSender alertSender;
        private readonly IGarsaviaAlertQueueDataAccess queueDataAccess;
        private readonly ILoggerService loggerService;
        /// <summary>
        /// Serializes all store access in this instance. C# Monitor locks are reentrant, so the
        /// push methods can hold it while PushAlertQueueItemsToDacQueue takes it again on the same
        /// thread. An Add made during a push waits until that batch's delete has finished.
        /// </summary>
        private readonly object syncObj = new object();

        public GarsaviaAlertQueue(IGarsaviaAlertSender alertSender, IGarsaviaAlertQueueDataAccess queueDataAccess, ILoggerService loggerService)
        {
            this.alertSender = alertSender;
            this.queueDataAccess = queueDataAccess;
            this.loggerService = loggerService;
            // Raises the store's event again with this queue as sender and the same args, so
            // subscribers to AlertQueueFull need no reference to the data access object.
            this.queueDataAccess.AlertQueueFull += (sender, args) =>
                {
                    this.AlertQueueFull?.Invoke(this, args);
                };
        }

        #region IGarsaviaAlertQueue Members
        public event EventHandler<AlertQueueFullEventArgs> AlertQueueFull;
        /// <summary>
        /// Only CompromiseAlertType.Credential selects the credential queue; any other value,
        /// Password included, goes to the PasswordMonitoring queue.
        /// </summary>
        public void EnqueueCompromiseAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            this.EnqueueAlert(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoring : AlertType.PasswordMonitoring, user);
        }

        public void EnqueueCompromiseResolvedAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            // If the user's compromise alert is still queued, deleting it cancels it, and the
            // admin is sent neither the compromise nor its resolution. A resolution alert is
            // queued only when nothing was removed, for example because the compromise alert was
            // already pushed or was never queued.
            if (this.RemoveAlertIfPresent(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoring : AlertType.PasswordMonitoring, user))
            {
                return;
            }

            this.EnqueueAlert(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoringAlertResolved : AlertType.PasswordMonitoringAlertResolved, user);
        }

        /// <summary>
        /// Same withdraw-or-queue rule as EnqueueCompromiseResolvedAlert; only the queue used when
        /// nothing was withdrawn differs.
        /// </summary>
        public void EnqueueCompromiseResolvedConfigChangedAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            if (this.RemoveAlertIfPresent(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoring : AlertType.PasswordMonitoring, user))
            {
                return;
            }

            this.EnqueueAlert(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoringAlertResolvedConfigChanged : AlertType.PasswordMonitoringAlertResolvedConfigChanged, user);
        }

        /// <summary>
        /// Same withdraw-or-queue rule again, with the user-deleted resolution queues as the
        /// fallback.
        /// </summary>
        public void EnqueueCompromiseResolvedUserDeletedAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            if (this.RemoveAlertIfPresent(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoring : AlertType.PasswordMonitoring, user))
            {
                return;
            }

            this.EnqueueAlert(type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoringAlertResolvedUserDeleted : AlertType.PasswordMonitoringAlertResolvedUserDeleted, user);
        }


        /// <summary>
        /// Unlike the resolution methods, this leaves any pending compromise alert in place, so
        /// both alerts can go out in the same push.
        /// </summary>
        public void EnqueueDelayedActionTakenAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            var actionTakenType = type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoringDelayedActionTaken : AlertType.PasswordMonitoringDelayedActionTaken;
            this.EnqueueAlert(actionTakenType, user);
        }

        /// <summary>
        /// Also leaves the pending compromise alert untouched. The sender later receives the
        /// AlertType itself for these queues, not the CompromiseAlertType.
        /// </summary>
        public void EnqueueCompromiseManualActionTakenAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            var actionTakenType = type == CompromiseAlertType.Credential ? AlertType.CredentialMonitoringManualActionTaken : AlertType.PasswordMonitoringManualActionTaken;
            this.EnqueueAlert(actionTakenType, user);
        }

        /// <summary>
        /// Pushes the six compromise and action-taken queues in a fixed order, then any further
        /// queue types the store reports. A 250 ms wait follows each push. The set records the
        /// types already pushed so the store-reported list does not push them twice.
        /// </summary>
        public void PushAnyAlertsToDacQueue(CancellationToken cancelToken)
        {
            lock (this.syncObj)
            {
                var processed = new HashSet<AlertType>();

                processed.Add(AlertType.PasswordMonitoring);
                this.PushAlertQueueItemsToDacQueue(AlertType.PasswordMonitoring, cancelToken);
                // A true result ends the pass here. Queues not yet reached stay in the store and
                // are picked up by a later call.
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                processed.Add(AlertType.CredentialMonitoring);
                this.PushAlertQueueItemsToDacQueue(AlertType.CredentialMonitoring, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                processed.Add(AlertType.PasswordMonitoringDelayedActionTaken);
                this.PushAlertQueueItemsToDacQueue(AlertType.PasswordMonitoringDelayedActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                processed.Add(AlertType.CredentialMonitoringDelayedActionTaken);
                this.PushAlertQueueItemsToDacQueue(AlertType.CredentialMonitoringDelayedActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                processed.Add(AlertType.PasswordMonitoringManualActionTaken);
                this.PushAlertQueueItemsToDacQueue(AlertType.PasswordMonitoringManualActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                processed.Add(AlertType.CredentialMonitoringManualActionTaken);
                this.PushAlertQueueItemsToDacQueue(AlertType.CredentialMonitoringManualActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                // Should not need this, but is done for safety/completeness in case recently added queues 
                // do not exist yet (i.e. may happen before database upgrade).
                var otherQueueTypes = this.queueDataAccess.GetQueueTypes();
                foreach (var queueType in otherQueueTypes)
                {
                    // HashSet.Add returns false for the six types handled above, so those are
                    // skipped. A reported type that has no case in PushAlertQueueItemsToDacQueue
                    // is read but not deleted.
                    if (processed.Add(queueType))
                    {

                        this.PushAlertQueueItemsToDacQueue(queueType, cancelToken);
                        if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                        {
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the same six queues as the first part of PushAnyAlertsToDacQueue, but ignores
        /// store-reported types and does not wait after the last push.
        /// </summary>
        public void PushCompromiseAndRemediationAlertsToDacQueue(CancellationToken cancelToken)
        {
            lock (this.syncObj)
            {
                this.PushAlertQueueItemsToDacQueue(AlertType.PasswordMonitoring, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                this.PushAlertQueueItemsToDacQueue(AlertType.CredentialMonitoring, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                this.PushAlertQueueItemsToDacQueue(AlertType.PasswordMonitoringDelayedActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CredentialMonitoringDelayedActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.PasswordMonitoringManualActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CredentialMonitoringManualActionTaken, cancelToken);
            }
        }

        /// <summary>
        /// Pushes only the six resolution queues, all password queues before all credential queues,
        /// with a 250 ms cancellable wait between pushes.
        /// </summary>
        public void PushResolutionAlertsToDacQueue(CancellationToken cancelToken)
        {
            lock (this.syncObj)
            {
                this.PushAlertQueueItemsToDacQueue(AlertType.PasswordMonitoringAlertResolved, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.PasswordMonitoringAlertResolvedConfigChanged, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.PasswordMonitoringAlertResolvedUserDeleted, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CredentialMonitoringAlertResolved, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CredentialMonitoringAlertResolvedConfigChanged, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CredentialMonitoringAlertResolvedUserDeleted, cancelToken);
            }
        }
        #endregion

        /// <summary>
        /// Loads the entire queue into memory, sends it to the sender as one array and deletes the
        /// sent usernames only when the queue type maps to a send call. If the sender throws, the
        /// delete is skipped and the items stay queued for the next push.
        /// </summary>
        private void PushAlertQueueItemsToDacQueue(AlertType queueType, CancellationToken cancelToken)
        {
            lock (this.syncObj)
            {
                List<AlertSubjectCompromisedUserData> items = new List<AlertSubjectCompromisedUserData>();
                // The callback keeps every item and returns true for each one, so the whole queue
                // ends up in the list before anything is sent.
                this.queueDataAccess.EnumerateQueue(queueType, item =>
                    {
                        items.Add(item);
                        return true;
                    }, cancelToken);

                // An empty queue produces no send and no delete.
                if (items.Any())
                {
                    var success = true;
                    // Every case picks the sender method and compromise type that match the queue.
                    // For example, CredentialMonitoringAlertResolvedConfigChanged becomes
                    // SendCompromiseResolvedConfigChangedAlert with Credential.
                    switch (queueType)
                    {
                        case AlertType.PasswordMonitoring:
                            this.alertSender.SendCompromiseAlert(CompromiseAlertType.Password, items.ToArray());
                            break;
                        case AlertType.PasswordMonitoringDelayedActionTaken:
                            this.alertSender.SendDelayedActionTakenAlert(CompromiseAlertType.Password, items.ToArray());
                            break;
                        case AlertType.PasswordMonitoringManualActionTaken:
                            // The manual-action sender takes the AlertType rather than a
                            // CompromiseAlertType, so the queue type is passed through unchanged.
                            this.alertSender.SendManualActionTakenAlert(AlertType.PasswordMonitoringManualActionTaken, items.ToArray());
                            break;
                        case AlertType.CredentialMonitoring:
                            this.alertSender.SendCompromiseAlert(CompromiseAlertType.Credential, items.ToArray());
                            break;
                        case AlertType.CredentialMonitoringDelayedActionTaken:
                            this.alertSender.SendDelayedActionTakenAlert(CompromiseAlertType.Credential, items.ToArray());
                            break;
                        case AlertType.CredentialMonitoringManualActionTaken:
                            this.alertSender.SendManualActionTakenAlert(AlertType.CredentialMonitoringManualActionTaken, items.ToArray());
                            break;
                        case AlertType.PasswordMonitoringAlertResolved:
                            this.alertSender.SendCompromiseResolvedAlert(CompromiseAlertType.Password, items.ToArray());
                            break;
                        case AlertType.PasswordMonitoringAlertResolvedConfigChanged:
                            this.alertSender.SendCompromiseResolvedConfigChangedAlert(CompromiseAlertType.Password, items.ToArray());
                            break;
                        case AlertType.PasswordMonitoringAlertResolvedUserDeleted:
                            this.alertSender.SendCompromiseResolvedUserDeletedAlert(CompromiseAlertType.Password, items.ToArray());
                            break;
                        case AlertType.CredentialMonitoringAlertResolved:
                            this.alertSender.SendCompromiseResolvedAlert(CompromiseAlertType.Credential, items.ToArray());
                            break;
                        case AlertType.CredentialMonitoringAlertResolvedConfigChanged:
                            this.alertSender.SendCompromiseResolvedConfigChangedAlert(CompromiseAlertType.Credential, items.ToArray());
                            break;
                        case AlertType.CredentialMonitoringAlertResolvedUserDeleted:
                            this.alertSender.SendCompromiseResolvedUserDeletedAlert(CompromiseAlertType.Credential, items.ToArray());
                            break;
                        // A queue type without a mapping is never sent and never deleted, so its
                        // items are read again on every later push.
                        default:
                            success = false;
                            break;
                    }

                    if (success)
                    {
                        // Deletion is by username, not by item. Example: if the queue held alice
                        // and bob, the batch of two is sent and then both names are deleted from
                        // that queue.
                        this.queueDataAccess.DeleteManyItems(queueType, items.Select(x => x.Username));
                    }

                    items.Clear();
                }
            }
        }

        /// <summary>
        /// Returns true only when the store reports that it deleted this user's item from the given
        /// queue. In that case it logs a text entry and an automation event. Callers use the result
        /// to decide whether a resolution alert is still needed.
        /// </summary>
        private bool RemoveAlertIfPresent(AlertType key, AlertSubjectCompromisedUserData user)
        {
            // Enum.GetName returns null for a value not defined in AlertType, so "INVALID" stands
            // in for the name in the log messages.
            var queueName = Enum.GetName(typeof(AlertType), key) ?? "INVALID";
            lock (this.syncObj)
            {
                // The delete runs under the lock so it cannot interleave with a push that is
                // enumerating, sending and deleting the same queue.
                if (this.queueDataAccess.DeleteOneItem(key, user.Username))
                {
                    this.loggerService.Info(LogEventCategory.DataAccess, LogEventFunctionalArea.AlertQueue, $"Remove User {user.Username} from {queueName} admin alert queue.");
                    this.loggerService.AutomationInfo(ValdaTec.Models.Logging.Automation.AutomationEventKind.AdminAlertRemovedFromQueue, new { UserName = user.Username, QueueName = queueName });
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the user to the given queue and logs whether the store accepted the item or
        /// reported it as already present. Neither case throws, and the store's result is not
        /// returned to the caller.
        /// </summary>
        private void EnqueueAlert(AlertType key, AlertSubjectCompromisedUserData user)
        {
            var queueName = Enum.GetName(typeof(AlertType), key) ?? "INVALID";
            lock (this.syncObj)
            {
                // A false result from Add is logged as the user already being in this queue, so
                // enqueuing the same user twice leaves one item.
                if (this.queueDataAccess.Add(key, user))
                {
                    this.loggerService.Info(LogEventCategory.DataAccess, LogEventFunctionalArea.AlertQueue, $"User {user.Username} added to {queueName} admin alert queue.");
                    this.loggerService.AutomationInfo(ValdaTec.Models.Logging.Automation.AutomationEventKind.AdminAlertAddedToQueue, new { UserName = user.Username, QueueName = queueName });
                }
                else
                {
                    this.loggerService.Info(LogEventCategory.DataAccess, LogEventFunctionalArea.AlertQueue, $"User {user.Username} already in {queueName} admin alert queue.");
                    this.loggerService.AutomationInfo(ValdaTec.Models.Logging.Automation.AutomationEventKind.AdminAlertAlreadyInQueue, new { UserName = user.Username, QueueName = queueName });
                }
            }
        }
    }
}
