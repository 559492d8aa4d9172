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
        private readonly object syncObj = new object();

        public GarsaviaAlertQueue(IGarsaviaAlertSender alertSender, IGarsaviaAlertQueueDataAccess queueDataAccess, ILoggerService loggerService)
        {
            this.alertSender = alertSender;
            this.queueDataAccess = queueDataAccess;
            this.loggerService = loggerService;
            this.queueDataAccess.AlertQueueFull += (sender, args) =>
                {
                    this.AlertQueueFull?.Invoke(this, args);
                };
        }

        #region IGarsaviaAlertQueue Members
        public event EventHandler<AlertQueueFullEventArgs> AlertQueueFull;
        public void EnqueueCompromiseAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            this.EnqueueAlert(type == CompromiseAlertType.Domain ? AlertType.CompromisedUsersDomain : AlertType.CompromisedUsers, user);
        }

        public void EnqueueCompromiseResolvedAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            if (this.RemoveAlertIfPresent(type == CompromiseAlertType.Domain ? AlertType.CompromisedUsersDomain : AlertType.CompromisedUsers, user))
            {
                return;
            }

            this.EnqueueAlert(type == CompromiseAlertType.Domain ? AlertType.CompromiseResolvedManualActionTakenDomain : AlertType.CompromiseResolvedManualActionTakenLocal, user);
        }

        public void EnqueueCompromiseResolvedConfigChangedAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            if (this.RemoveAlertIfPresent(type == CompromiseAlertType.Domain ? AlertType.CompromisedUsersDomain : AlertType.CompromisedUsers, user))
            {
                return;
            }

            this.EnqueueAlert(type == CompromiseAlertType.Domain ? AlertType.CompromiseResolvedConfigChangedDomain : AlertType.CompromiseResolvedConfigChangedLocal, user);
        }

        public void EnqueueCompromiseResolvedUserDeletedAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            if (this.RemoveAlertIfPresent(type == CompromiseAlertType.Domain ? AlertType.CompromisedUsersDomain : AlertType.CompromisedUsers, user))
            {
                return;
            }

            this.EnqueueAlert(type == CompromiseAlertType.Domain ? AlertType.CompromiseResolvedUserDeletedDomain : AlertType.CompromiseResolvedUserDeletedLocal, user);
        }


        public void EnqueueDelayedActionTakenAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            var actionTakenType = type == CompromiseAlertType.Domain ? AlertType.CompromisedUserDomainActionTaken : AlertType.CompromisedUserActionTaken;
            this.EnqueueAlert(actionTakenType, user);
        }

        public void EnqueueCompromiseManualActionTakenAlert(CompromiseAlertType type, AlertSubjectCompromisedUserData user)
        {
            var actionTakenType = type == CompromiseAlertType.Domain ? AlertType.CompromisedUserManualActionTakenDomain : AlertType.CompromisedUserManualActionTaken;
            this.EnqueueAlert(actionTakenType, user);
        }

        public void PushAnyAlertsToDacQueue(CancellationToken cancelToken)
        {
            lock (this.syncObj)
            {
                var processed = new HashSet<AlertType>();

                processed.Add(AlertType.CompromisedUsers);
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUsers, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                processed.Add(AlertType.CompromisedUsersDomain);
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUsersDomain, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                processed.Add(AlertType.CompromisedUserActionTaken);
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUserActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                processed.Add(AlertType.CompromisedUserDomainActionTaken);
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUserDomainActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                processed.Add(AlertType.CompromisedUserManualActionTaken);
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUserManualActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                processed.Add(AlertType.CompromisedUserManualActionTakenDomain);
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUserManualActionTakenDomain, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                // Should not need this, but is done for safety/completeness in case recently added queues 
                // do not exist yet (i.e. may happen before database upgrade).
                var otherQueueTypes = this.queueDataAccess.GetQueueTypes();
                foreach (var queueType in otherQueueTypes)
                {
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

        public void PushCompromiseAndRemediationAlertsToDacQueue(CancellationToken cancelToken)
        {
            lock (this.syncObj)
            {
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUsers, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUsersDomain, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }

                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUserActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUserDomainActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUserManualActionTaken, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromisedUserManualActionTakenDomain, cancelToken);
            }
        }

        public void PushResolutionAlertsToDacQueue(CancellationToken cancelToken)
        {
            lock (this.syncObj)
            {
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromiseResolvedManualActionTakenLocal, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromiseResolvedConfigChangedLocal, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromiseResolvedUserDeletedLocal, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromiseResolvedManualActionTakenDomain, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromiseResolvedConfigChangedDomain, cancelToken);
                if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
                {
                    return;
                }
                this.PushAlertQueueItemsToDacQueue(AlertType.CompromiseResolvedUserDeletedDomain, cancelToken);
            }
        }
        #endregion

        private void PushAlertQueueItemsToDacQueue(AlertType queueType, CancellationToken cancelToken)
        {
            lock (this.syncObj)
            {
                List<AlertSubjectCompromisedUserData> items = new List<AlertSubjectCompromisedUserData>();
                this.queueDataAccess.EnumerateQueue(queueType, item =>
                    {
                        items.Add(item);
                        return true;
                    }, cancelToken);

                if (items.Any())
                {
                    var success = true;
                    switch (queueType)
                    {
                        case AlertType.CompromisedUsers:
                            this.alertSender.SendCompromiseAlert(CompromiseAlertType.Local, items.ToArray());
                            break;
                        case AlertType.CompromisedUserActionTaken:
                            this.alertSender.SendDelayedActionTakenAlert(CompromiseAlertType.Local, items.ToArray());
                            break;
                        case AlertType.CompromisedUserManualActionTaken:
                            this.alertSender.SendManualActionTakenAlert(AlertType.CompromisedUserManualActionTaken, items.ToArray());
                            break;
                        case AlertType.CompromisedUsersDomain:
                            this.alertSender.SendCompromiseAlert(CompromiseAlertType.Domain, items.ToArray());
                            break;
                        case AlertType.CompromisedUserDomainActionTaken:
                            this.alertSender.SendDelayedActionTakenAlert(CompromiseAlertType.Domain, items.ToArray());
                            break;
                        case AlertType.CompromisedUserManualActionTakenDomain:
                            this.alertSender.SendManualActionTakenAlert(AlertType.CompromisedUserManualActionTakenDomain, items.ToArray());
                            break;
                        case AlertType.CompromiseResolvedManualActionTakenLocal:
                            this.alertSender.SendCompromiseResolvedAlert(CompromiseAlertType.Local, items.ToArray());
                            break;
                        case AlertType.CompromiseResolvedConfigChangedLocal:
                            this.alertSender.SendCompromiseResolvedConfigChangedAlert(CompromiseAlertType.Local, items.ToArray());
                            break;
                        case AlertType.CompromiseResolvedUserDeletedLocal:
                            this.alertSender.SendCompromiseResolvedUserDeletedAlert(CompromiseAlertType.Local, items.ToArray());
                            break;
                        case AlertType.CompromiseResolvedManualActionTakenDomain:
                            this.alertSender.SendCompromiseResolvedAlert(CompromiseAlertType.Domain, items.ToArray());
                            break;
                        case AlertType.CompromiseResolvedConfigChangedDomain:
                            this.alertSender.SendCompromiseResolvedConfigChangedAlert(CompromiseAlertType.Domain, items.ToArray());
                            break;
                        case AlertType.CompromiseResolvedUserDeletedDomain:
                            this.alertSender.SendCompromiseResolvedUserDeletedAlert(CompromiseAlertType.Domain, items.ToArray());
                            break;
                        default:
                            success = false;
                            break;
                    }

                    if (success)
                    {
                        this.queueDataAccess.DeleteManyItems(queueType, items.Select(x => x.Username));
                    }

                    items.Clear();
                }
            }
        }

        private bool RemoveAlertIfPresent(AlertType key, AlertSubjectCompromisedUserData user)
        {
            var queueName = Enum.GetName(typeof(AlertType), key) ?? "INVALID";
            lock (this.syncObj)
            {
                if (this.queueDataAccess.DeleteOneItem(key, user.Username))
                {
                    this.loggerService.Info(LogEventCategory.DataAccess, LogEventFunctionalArea.AlertQueue, $"Remove User {user.Username} from {queueName} admin alert queue.");
                    this.loggerService.AutomationInfo(ValdaTec.Models.Logging.Automation.AutomationEventKind.AdminAlertRemovedFromQueue, new { UserName = user.Username, QueueName = queueName });
                    return true;
                }
            }

            return false;
        }

        private void EnqueueAlert(AlertType key, AlertSubjectCompromisedUserData user)
        {
            var queueName = Enum.GetName(typeof(AlertType), key) ?? "INVALID";
            lock (this.syncObj)
            {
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
