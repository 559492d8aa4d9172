using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ObveRio.Abstract;
using ObveRio.Models;
using ValdaTec.Models;
using System;

namespace ObveRio.Concrete.ServiceDaemons
{
    /// <summary>
    /// Runs the continuous password protection cycle: re-checks the cached credentials of every monitored user and
    /// remediates the compromised ones.
    /// </summary>
    public class ContinuousPasswordProtectionDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        private readonly IContinuousMonitoringCycleProvider cycleProvider;
        private readonly IServiceHealthStatus serviceHealthStatus;

        public ContinuousPasswordProtectionDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IContinuousMonitoringCycleProvider cycleProvider,
            IServiceHealthStatus serviceHealthStatus, IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider, IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.cycleProvider = cycleProvider;
            this.serviceHealthStatus = serviceHealthStatus;
        }

        protected override TimeSpan DesiredInitialDelay
        {
            get { return TimeSpan.FromMinutes(5); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return true; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            try
            {
                cycleProvider.ExecuteCycle(cancelToken);
            }
            catch (ContinuousMonitoringProtectionException ex)
            {
                // Monitoring disabled, or initial setup/scan not complete: the cycle was skipped and is tried again next time.
                Logger.Debug(LogEventCategory.Cpm, LogEventFunctionalArea.OuterProvider,
                    GetType().Name + " cycle skipped: " + ex.GetType().Name);
            }
        }

        protected override bool CheckPrerequisites()
        {
            return serviceHealthStatus.AreApisReachable &&
                   serviceHealthStatus.IsActiveDirectoryAvailable &&
                   serviceHealthStatus.KeyStatus == ApiKeyStatus.Valid;
        }

        protected override void ConfigureSchedule()
        {
            // A cycle spreads its checks over about 22 hours (unless cycle spanning is skipped for testing), so the
            // next cycle starts about a day after the previous one started.
            TimeSpan delay = MachinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.SkipCmpCycleSpanning)
                ? TimeSpan.FromMinutes(5)
                : TimeSpan.FromHours(2);
            Scheduler.RunAfterDelay(delay);
        }
    }
}
