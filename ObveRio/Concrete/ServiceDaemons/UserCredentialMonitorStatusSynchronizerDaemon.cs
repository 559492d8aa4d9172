/*
 * Synchronizes user credential monitor status every three minutes, with the first run also three
 * minutes after start. The constructor keeps the synchronizer provider and the health status and
 * passes the rest to ServiceDaemonBase. A run needs reachable APIs, an available directory and a
 * valid key. Execute forwards the cancellation token to the provider, so stopping the daemon can
 * cut a synchronization short instead of waiting for it to finish.
 */
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ObveRio.Abstract;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models;
using System;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class UserCredentialMonitorStatusSynchronizerDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        #region constructor & fields

        private readonly IUserCredentialMonitorStatusSynchronizerProvider provider;
        private readonly IServiceHealthStatus serviceHealthStatus;

        public UserCredentialMonitorStatusSynchronizerDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IUserCredentialMonitorStatusSynchronizerProvider provider,
            IServiceHealthStatus serviceHealthStatus, IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider, IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.provider = provider;
            this.serviceHealthStatus = serviceHealthStatus;
        }

        #endregion

        protected override TimeSpan DesiredInitialDelay
        {
            // Three minutes, the same as the repeat delay, so runs are evenly spaced from start.
            get { return TimeSpan.FromMinutes(3); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return true; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            // Delegates the whole pass to the provider; the token lets the provider stop between
            // users when the daemon is stopped.
            provider.Execute(cancelToken);
        }

        protected override bool CheckPrerequisites()
        {
            // All three conditions must be true. Evaluation stops at the first false one, so
            // KeyStatus is read only when the APIs are reachable and the directory is available.
            return serviceHealthStatus.AreApisReachable && 
                   serviceHealthStatus.IsActiveDirectoryAvailable &&
                   serviceHealthStatus.KeyStatus == ApiKeyStatus.Valid;
        }

        protected override void ConfigureSchedule()
        {
            Scheduler.RunAfterDelay(TimeSpan.FromMinutes(3));
        }
    }
}
