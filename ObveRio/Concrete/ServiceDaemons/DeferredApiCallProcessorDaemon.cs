/*
 * Runs a recurring background job that sends queued API calls on to the remote API through the
 * deferred-call provider. The overridden hooks supply a start delay, a health check, the work
 * itself and the wait between runs, while the base daemon is given the locking, task, logging,
 * settings and scheduler services.
 */
namespace ObveRio.Concrete.ServiceDaemons
{
    using System;
    using System.Threading;
    using ValdaTec.Abstract;
    using ValdaTec.Abstract.DotNetFramework;
    using ValdaTec.Abstract.DataStorage;
    using ValdaTec.Abstract.DataStorage.Local.Settings;
    using ValdaTec.Models;
    using ValdaTec.Models.GarsaviaApi;

    public class DeferredApiCallProcessorDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        private readonly IDeferredApiCallProvider deferredApiCallProvider;
        private readonly IServiceHealthStatus serviceHealthStatus;

        public DeferredApiCallProcessorDaemon(
            Func<IMutex> mutexFactory,
            Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory,
            ILoggerService loggerService,
            IDeferredApiCallProvider deferredApiCallProvider,
            IServiceHealthStatus serviceHealthStatus,
            IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider,
            IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider, machinePersistentSettings, scheduler)
        {
            this.deferredApiCallProvider = deferredApiCallProvider;
            this.serviceHealthStatus = serviceHealthStatus;
        }

        /// <summary>
        /// Initial delay of 30 seconds, separate from the 1 or 3 minute wait set in
        /// ConfigureSchedule.
        /// </summary>
        protected override TimeSpan DesiredInitialDelay => TimeSpan.FromSeconds(30);
        protected override bool NeedsToBeDelegate => false;

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, CancellationToken cancelToken)
        {
            // All pushing is left to the provider; the token is passed on unchanged and
            // immediateArgs is not used.
            this.deferredApiCallProvider.PushToApi(cancelToken);
        }

        protected override bool CheckPrerequisites()
        {
            // All three must hold; any key status other than Valid gives false.
            return this.serviceHealthStatus.AreApisReachable
                && this.serviceHealthStatus.IsActiveDirectoryAvailable
                && this.serviceHealthStatus.KeyStatus == ApiKeyStatus.Valid;
        }

        protected override void ConfigureSchedule()
        {
            // TestingMode is a flag set, so HasFlag is true even when other flags are also set;
            // the wait is then 1 minute instead of 3.
            var waitTime = this.MachinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.SpeedUpDeferredApiCalls) ? TimeSpan.FromMinutes(1) : TimeSpan.FromMinutes(3);
            this.Scheduler.RunAfterDelay(waitTime);
        }
    }
}
