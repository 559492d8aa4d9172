/*
 * Sends the periodic summary email by checking every five minutes whether a send is due. The first
 * check comes one minute after start. The runner decides the timing, and this daemon only polls
 * it, so the five-minute delay limits how late a due send can start. Runs require an available
 * directory, reachable APIs and a valid key. Cancellation is checked once, between the due check
 * and the send.
 */
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ObveRio.Abstract;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using System;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class PeriodicSummaryEmailDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        #region constructor and fields

        private readonly IPeriodicSummaryEmailRunner runner;
        private readonly IServiceHealthStatus healthStatus;

        public PeriodicSummaryEmailDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IUnexpectedErrorHandler errorHandler,
            IPeriodicSummaryEmailRunner runner, IServiceHealthStatus healthStatus,
            ICompositeSettingsProvider settingsProvider, IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.runner = runner;
            this.healthStatus = healthStatus;
        }

        #endregion

        protected override TimeSpan DesiredInitialDelay
        {
            get { return TimeSpan.FromMinutes(1); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return true; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            // IsTimeToRun is asked on every pass, so a pass on which it returns false does
            // nothing. The five-minute polling interval therefore sets the worst-case lag after
            // the runner becomes due.
            if (runner.IsTimeToRun())
            {
                // Checked after the due check so that a stop request which arrives while
                // IsTimeToRun is running prevents the send. RunNow receives no token, so once it
                // starts it cannot be cancelled from here.
                if (cancelToken.IsCancellationRequested)
                    return;

                runner.RunNow();
            }
        }

        protected override bool CheckPrerequisites()
        {
            // The conditions are checked with the directory first, unlike the other daemons here,
            // but all three must hold, so the result is the same and only the order of evaluation
            // differs.
            return healthStatus.IsActiveDirectoryAvailable &&
                   healthStatus.AreApisReachable &&
                   healthStatus.KeyStatus == ApiKeyStatus.Valid;
        }

        protected override void ConfigureSchedule()
        {
            Scheduler.RunAfterDelay(TimeSpan.FromMinutes(5));
        }
    }
}
