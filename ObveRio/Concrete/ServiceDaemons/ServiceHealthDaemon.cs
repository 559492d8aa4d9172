/*
 * Records a heartbeat, runs a health checkup and synchronizes health status with the server on a
 * recurring schedule, first one minute after start. The repeat delay is not fixed; each time the
 * schedule is configured, it is taken from the testing-mode adjusted value provider. The three
 * steps run in a fixed order on every pass, and the last two receive the cancellation token. No
 * CheckPrerequisites override is present, so this daemon does not gate itself on the health status
 * it helps maintain.
 */
using ObveRio.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ValdaTec.Models;
using System;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class ServiceHealthDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        #region constructor and fields

        private readonly IServiceHealthMonitor healthMonitor;
        private readonly IServiceHeartbeatProvider heartbeatProvider;
        /// <summary>
        /// Used only in ConfigureSchedule, to supply the health check interval.
        /// </summary>
        private readonly ITestingModeAdjustedValueProvider testingValueProvider;
        private readonly IServerHealthDataSynchronizer healthDataSynchronizer;

        public ServiceHealthDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory, ITaskFactory taskFactory,
            ILoggerService loggerService, IServiceHealthMonitor healthMonitor, IServiceHeartbeatProvider heartbeatProvider,
            IUnexpectedErrorHandler errorHandler, ICompositeSettingsProvider settingsProvider,
            ITestingModeAdjustedValueProvider testingValueProvider, IServerHealthDataSynchronizer healthDataSynchronizer,
            IMachinePersistentSettings machinePersistentSettings, IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.healthMonitor = healthMonitor;
            this.heartbeatProvider = heartbeatProvider;
            this.testingValueProvider = testingValueProvider;
            this.healthDataSynchronizer = healthDataSynchronizer;
        }

        #endregion

        protected override TimeSpan DesiredInitialDelay
        {
            get { return TimeSpan.FromMinutes(1); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return false; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            // Pulsed first and synchronously, so the heartbeat is recorded on every pass even if
            // the checkup or synchronization later throws or is cancelled.
            heartbeatProvider.Pulse();

            // The checkup runs before synchronization in the same pass, so what gets synchronized
            // follows the checkup from that pass.
            healthMonitor.PerformCheckup(cancelToken);

            healthDataSynchronizer.SynchronizeHealthStatus(cancelToken);
        }

        protected override void ConfigureSchedule()
        {
            // This is the only daemon here whose repeat delay is not a literal; it is read from
            // GetHealthCheckInterval each time this method runs.
            Scheduler.RunAfterDelay(testingValueProvider.GetHealthCheckInterval());
        }
    }
}
