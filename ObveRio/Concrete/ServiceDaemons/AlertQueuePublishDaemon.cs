using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ObveRio.Abstract;
using ObveRio.Models;
using ValdaTec.Models;
using System;

namespace ObveRio.Concrete.ServiceDaemons
{
    /// <summary>
    /// Moves the alerts waiting in the local alert queue into the deferred API call queue. A full queue triggers an
    /// immediate run that pushes the compromise and remediation alerts.
    /// </summary>
    public class AlertQueuePublishDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        private readonly IGarsaviaAlertQueue alertQueue;
        private readonly IServiceHealthStatus serviceHealthStatus;

        public AlertQueuePublishDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IGarsaviaAlertQueue alertQueue,
            IServiceHealthStatus serviceHealthStatus, IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider, IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.alertQueue = alertQueue;
            this.serviceHealthStatus = serviceHealthStatus;
            this.alertQueue.AlertQueueFull += AlertQueueOnAlertQueueFull;
        }

        protected override TimeSpan DesiredInitialDelay
        {
            get { return TimeSpan.FromMinutes(2); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return false; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            if (immediateArgs is AlertQueuePublishDaemonExecuteImmediateArgs publishArgs && publishArgs.FlushCompromiseAndRemediationOnly)
                alertQueue.PushCompromiseAndRemediationAlertsToDacQueue(cancelToken);
            else
                alertQueue.PushAnyAlertsToDacQueue(cancelToken);
        }

        protected override bool CheckPrerequisites()
        {
            return serviceHealthStatus.IsActiveDirectoryAvailable;
        }

        protected override void ConfigureSchedule()
        {
            TimeSpan delay = MachinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.ShortAlertPublish)
                ? TimeSpan.FromMinutes(1)
                : TimeSpan.FromMinutes(15);
            Scheduler.RunAfterDelay(delay);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                alertQueue.AlertQueueFull -= AlertQueueOnAlertQueueFull;

            base.Dispose(disposing);
        }

        private void AlertQueueOnAlertQueueFull(object sender, AlertQueueFullEventArgs e)
        {
            Logger.Info(LogEventCategory.Notification, LogEventFunctionalArea.Daemon,
                $"Alert queue {e.Queue} holds {e.Count} item(s); publishing compromise and remediation alerts now.");
            ExecuteImmediate(new AlertQueuePublishDaemonExecuteImmediateArgs(true));
        }
    }
}
