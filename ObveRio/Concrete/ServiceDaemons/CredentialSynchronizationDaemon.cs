/*
 * Runs the credential synchronization provider as a recurring background job on a delay scheduler:
 * first after one minute, then with a one-minute delay between runs. The constructor passes the
 * shared locking, event, task, logging, settings and scheduler dependencies to ServiceDaemonBase
 * and keeps only the provider and the health status. CheckPrerequisites decides from the health
 * status whether a run may go ahead, and Execute passes the cancellation token straight to the
 * provider so that a long synchronization can stop early.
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
    public class CredentialSynchronizationDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        #region constructor & fields

        private readonly IServiceHealthStatus serviceHealthStatus;
        private readonly ICredentialSynchronizationProvider provider;

        public CredentialSynchronizationDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IServiceHealthStatus serviceHealthStatus,
            ICredentialSynchronizationProvider provider, IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider, IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.serviceHealthStatus = serviceHealthStatus;
            this.provider = provider;
        }

        #endregion

        protected override TimeSpan DesiredInitialDelay
        {
            get { return TimeSpan.FromMinutes(1); }
        }

        protected override bool NeedsToBeDelegate
        {
            // Returns false. DelayedRemediationDaemon has the same timing and prerequisites but
            // returns true, so this flag is the main setting that differs between the two.
            get { return false; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            provider.Execute(cancelToken);
        }

        protected override bool CheckPrerequisites()
        {
            // All three conditions must hold. Because && short-circuits, KeyStatus is not read
            // when the APIs are unreachable or the directory is unavailable.
            return serviceHealthStatus.AreApisReachable && 
                   serviceHealthStatus.IsActiveDirectoryAvailable &&
                   serviceHealthStatus.KeyStatus == ApiKeyStatus.Valid;
        }

        protected override void ConfigureSchedule()
        {
            // Uses the same one-minute value as DesiredInitialDelay, so the delay before the first
            // run equals the delay between later runs.
            Scheduler.RunAfterDelay(TimeSpan.FromMinutes(1));
        }
    }
}
