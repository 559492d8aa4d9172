/*
 * Runs usage reporting from the shared daemon base, but only when a prerequisite check passes. The
 * APIs must be reachable, Active Directory must be available and the API key status must be Valid.
 * The health status object is read at each check, and reporting receives the cancellation token.
 * The initial delay is five minutes, and the recurring delay is one hour, or two minutes when the
 * ShortUsageReportingDelay testing flag is set.
 */
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ObveRio.Abstract;
using ValdaTec.Models;
using System;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class UsageReporterDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        private readonly IUsageReporter reporter;
        private readonly IServiceHealthStatus serviceHealthStatus;

        public UsageReporterDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IUsageReporter reporter,
            IMachinePersistentSettings machinePersistentSettings, IServiceHealthStatus serviceHealthStatus,
            IUnexpectedErrorHandler errorHandler, ICompositeSettingsProvider settingsProvider,
            IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.reporter = reporter;
            this.serviceHealthStatus = serviceHealthStatus;
        }

        protected override TimeSpan DesiredInitialDelay
        {
            get { return TimeSpan.FromMinutes(5); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return false; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            reporter.ReportUsage(cancelToken);
        }

        protected override bool CheckPrerequisites()
        {
            // Short-circuits left to right, so once the APIs are unreachable neither the directory
            // nor the key status is read; any key status other than Valid fails the check.
            return serviceHealthStatus.AreApisReachable && 
                   serviceHealthStatus.IsActiveDirectoryAvailable &&
                   serviceHealthStatus.KeyStatus == ApiKeyStatus.Valid;
        }

        protected override void ConfigureSchedule()
        {
            // Chosen on each call from the persistent testing flag; for example, with the flag set
            // the requested delay is 2 minutes instead of 60.
            TimeSpan delay = MachinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.ShortUsageReportingDelay)
                ? TimeSpan.FromMinutes(2)
                : TimeSpan.FromHours(1);
            Scheduler.RunAfterDelay(delay);
        }
    }
}
