/*
 * Forces a garbage collection every ten minutes, with the first one ten minutes after start. The
 * class takes only the shared daemon infrastructure and stores no state of its own. It does not
 * override CheckPrerequisites, so the inherited behaviour decides whether a run goes ahead, and no
 * health status is consulted.
 */
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ValdaTec.Models;
using System;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class GarbageCollectionDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        public GarbageCollectionDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService,
            IUnexpectedErrorHandler errorHandler, ICompositeSettingsProvider settingsProvider,
            IMachinePersistentSettings machinePersistentSettings, IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
        }

        protected override TimeSpan DesiredInitialDelay
        {
            get { return TimeSpan.FromMinutes(10); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return false; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            // GC.Collect with no arguments performs a blocking collection of all generations. The
            // cancellation token is not consulted, because the call has no point at which it could
            // stop.
            GC.Collect();
        }

        protected override void ConfigureSchedule()
        {
            // Matches the ten-minute initial delay, so collections happen at a steady cadence.
            Scheduler.RunAfterDelay(TimeSpan.FromMinutes(10));
        }
    }
}
