/*
 * Processes deferred remediations as a recurring background job. The first run comes one minute
 * after start, and later runs come one minute apart. ServiceDaemonBase receives the shared
 * infrastructure, and this class keeps only the processor and the health status. Each run is gated
 * on API reachability, directory availability and a valid key. The cancellation token is handed to
 * the processor, so stopping the daemon can interrupt a batch of remediations part way.
 */
using System;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ObveRio.Abstract;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class DelayedRemediationDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        #region constructor and fields

        private readonly IDelayedRemediationProcessor processor;
        private readonly IServiceHealthStatus serviceHealthStatus;

        public DelayedRemediationDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IDelayedRemediationProcessor processor,
            IServiceHealthStatus serviceHealthStatus, IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider, IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.processor = processor;
            this.serviceHealthStatus = serviceHealthStatus;
        }

        #endregion

        protected override TimeSpan DesiredInitialDelay
        {
            get { return TimeSpan.FromMinutes(1); }
        }

        protected override bool NeedsToBeDelegate
        {
            // Returns true, as the password-policy, summary-email, trashed-container and
            // monitor-status daemons also do.
            get { return true; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            // Passing the token lets the processor stop between deferred items instead of
            // finishing the whole queue after cancellation.
            processor.ProcessDeferredRemediations(cancelToken);
        }

        protected override bool CheckPrerequisites()
        {
            // Same gate as the credential synchronization daemon: a run needs reachable APIs, an
            // available directory and ApiKeyStatus.Valid, and the conditions are checked left to
            // right.
            return serviceHealthStatus.AreApisReachable && 
                   serviceHealthStatus.IsActiveDirectoryAvailable &&
                   serviceHealthStatus.KeyStatus == ApiKeyStatus.Valid;
        }

        protected override void ConfigureSchedule()
        {
            Scheduler.RunAfterDelay(TimeSpan.FromMinutes(1));
        }
    }
}
