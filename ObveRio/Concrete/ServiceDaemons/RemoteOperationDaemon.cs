/*
 * Drives processing of a remote command queue from the shared daemon base. The constructor stores
 * the queue processor, and Execute hands it the cancellation token. Both delays read the machine's
 * persistent testing-mode flags each time they are requested, so a changed flag affects the next
 * delay asked for. With ShortRemoteCommandProcessingInterval set, the initial delay is 30 seconds
 * and the recurring one 60 seconds; otherwise they are 2 and 20 minutes.
 */
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ObveRio.Abstract;
using ValdaTec.Models;
using System;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class RemoteOperationDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        #region constructor & fields

        private readonly IRemoteCommandQueueProcessor queueProcessor;

        public RemoteOperationDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory, ITaskFactory taskFactory,
            ILoggerService loggerService, IUnexpectedErrorHandler errorHandler, ICompositeSettingsProvider settingsProvider,
            IMachinePersistentSettings machinePersistentSettings, IRemoteCommandQueueProcessor queueProcessor,
            IDelayIntervalDaemonScheduler scheduler)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.queueProcessor = queueProcessor;
        }

        #endregion

        protected override TimeSpan DesiredInitialDelay
        {
            // Evaluated on each read rather than cached, so it reflects the testing flag at that
            // moment.
            get { return GetInitialDelay(); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return false; }
        }

        protected override void ConfigureSchedule()
        {
            Scheduler.RunAfterDelay(GetNormalDelay());
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            // The token is passed through, so a cancellation request can reach the processor while
            // it works through the queue.
            queueProcessor.ProcessQueue(cancelToken);
        }

        private TimeSpan GetInitialDelay()
        {
            // HasFlag tests only this bit, so other testing modes set alongside it do not change
            // the result; the same test drives GetNormalDelay below.
            if (MachinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.ShortRemoteCommandProcessingInterval))
                return TimeSpan.FromSeconds(30);

            return TimeSpan.FromMinutes(2);
        }

        private TimeSpan GetNormalDelay()
        {
            if (MachinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.ShortRemoteCommandProcessingInterval))
                return TimeSpan.FromSeconds(60);

            return TimeSpan.FromMinutes(20);
        }
    }
}
