/*
 * Reports domain controller telemetry every fifteen minutes, with the first report fifteen minutes
 * after start. Each run requires reachable APIs, an available directory and a valid key, checked
 * left to right with short-circuiting. Execute calls the reporter with no arguments, so the
 * cancellation token the daemon receives is not used during a report.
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
    public class TelemetryReportingDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        #region constructor and fields

        private readonly IDomainControllerTelemetryReporter telemetryReporter;
        private readonly IServiceHealthStatus serviceHealthStatus;

        public TelemetryReportingDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider, IDomainControllerTelemetryReporter telemetryReporter,
            IServiceHealthStatus serviceHealthStatus, IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.telemetryReporter = telemetryReporter;
            this.serviceHealthStatus = serviceHealthStatus;
        }

        #endregion

        protected override TimeSpan DesiredInitialDelay
        {
            // Fifteen minutes, the longest first-run delay in this folder, which equals the repeat
            // delay set in ConfigureSchedule.
            get { return TimeSpan.FromMinutes(15); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return false; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            // Report takes no token, so a cancellation request has no effect once the call has
            // begun; it can only prevent later runs.
            telemetryReporter.Report();
        }

        protected override bool CheckPrerequisites()
        {
            // Same three-part gate as the credential and remediation daemons; if any part is
            // false, the run is skipped.
            return serviceHealthStatus.AreApisReachable && 
                   serviceHealthStatus.IsActiveDirectoryAvailable &&
                   serviceHealthStatus.KeyStatus == ApiKeyStatus.Valid;
        }

        protected override void ConfigureSchedule()
        {
            Scheduler.RunAfterDelay(TimeSpan.FromMinutes(15));
        }
    }
}
