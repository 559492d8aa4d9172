/*
 * Plugs log archiving into the shared daemon base. When run, it asks the archiver to archive
 * previous logs and purge beyond a retention count of 30. It uses a one-minute initial delay and
 * then asks the scheduler for a twelve-hour delay. It keeps no state beyond the archiver handed in
 * through the constructor.
 */
using System;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ValdaTec.Models;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class LogCleanupDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        #region constructor & fields

        /// <summary>
        /// Supplied by the constructor; it is the only collaborator Execute uses.
        /// </summary>
        private readonly ILogArchiver logArchiver;

        public LogCleanupDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider, IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler, ILogArchiver logArchiver)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.logArchiver = logArchiver;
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
            // Both the immediate-run arguments and the cancellation token are ignored, so the
            // archiver never sees a cancellation request from here; retainCount is fixed at 30.
            logArchiver.ArchivePreviousAndPurgeOverflow(retainCount: 30);
        }

        protected override void ConfigureSchedule()
        {
            // Asks for a fixed twelve-hour delay, much longer than the one-minute initial delay
            // above.
            Scheduler.RunAfterDelay(TimeSpan.FromHours(12));
        }
    }
}
