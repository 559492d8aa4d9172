/*
 * Runs an account-status sync as a scheduled background daemon, built on the shared daemon base
 * with its mutex, event, task, logging and settings services. The sync is gated by health checks
 * that the base class is expected to consult, and timing is set through the delay-interval
 * scheduler.
 */
namespace ObveRio.Concrete.ServiceDaemons
{
    using System;
    using System.Threading;
    using global::ObveRio.Abstract;
    using ValdaTec.Abstract;
    using ValdaTec.Abstract.DotNetFramework;
    using ValdaTec.Abstract.DataStorage;
    using ValdaTec.Abstract.DataStorage.Local.Settings;
    using ValdaTec.Models;
    using ValdaTec.Models.GarsaviaApi;

    public class AccountStatusDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        private readonly IAccountStatusSynchronizer accountStatusSynchronizer;
        private readonly IServiceHealthStatus serviceHealthStatus;

        public AccountStatusDaemon(
            Func<IMutex> mutexFactory,
            Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory,
            ILoggerService loggerService,
            IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider,
            IAccountStatusSynchronizer accountStatusSynchronizer,
            IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler,
            IServiceHealthStatus serviceHealthStatus)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider, machinePersistentSettings, scheduler)
        {
            this.accountStatusSynchronizer = accountStatusSynchronizer;
            this.serviceHealthStatus = serviceHealthStatus;
        }

        /// <summary>
        /// The first run waits 20 seconds, while later runs are spaced by the five-minute delay set
        /// in ConfigureSchedule.
        /// </summary>
        protected override TimeSpan DesiredInitialDelay => TimeSpan.FromSeconds(20);
        protected override bool NeedsToBeDelegate => true;

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, CancellationToken cancelToken)
        {
            // Neither argument is passed on, so the token does not reach the synchronizer.
            this.accountStatusSynchronizer.Sync();
        }

        protected override bool CheckPrerequisites()
        {
            // All three must hold; with && evaluation stops at the first false check, so
            // unreachable APIs skip the directory and key reads.
            return this.serviceHealthStatus.AreApisReachable
                && this.serviceHealthStatus.IsActiveDirectoryAvailable
                && this.serviceHealthStatus.KeyStatus == ApiKeyStatus.Valid;
        }

        protected override void ConfigureSchedule()
        {
            // Waits five minutes between runs.
            this.Scheduler.RunAfterDelay(TimeSpan.FromMinutes(5));
        }
    }
}
