/*
 * Deletes trashed containers under the Garsavia container in the directory on a recurring
 * schedule, first two minutes after start and then with a five-minute delay. Only directory
 * availability gates a run. Execute builds the distinguished name of the starting container on
 * each pass and passes it to the disposer together with the cancellation token, so a long deletion
 * pass can stop early.
 */
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ObveRio.Abstract;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models;
using System;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class TrashedContainerDisposalDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        #region constructor and fields

        private readonly ITrashedContainerDisposer trashedContainerDisposer;
        private readonly IServiceHealthStatus serviceHealthStatus;

        public TrashedContainerDisposalDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider, IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler, ITrashedContainerDisposer trashedContainerDisposer,
            IServiceHealthStatus serviceHealthStatus)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.trashedContainerDisposer = trashedContainerDisposer;
            this.serviceHealthStatus = serviceHealthStatus;
        }

        #endregion

        protected override TimeSpan DesiredInitialDelay
        {
            // Two minutes before the first pass, while later passes wait five minutes.
            get { return TimeSpan.FromMinutes(2); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return true; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            // The Garsavia container's DistinguishedName is passed as the root, so only containers
            // the disposer finds under that name are considered for deletion on this pass.
            trashedContainerDisposer.DeleteTrashContainers(AdContainerId.Garsavia().DistinguishedName, cancelToken);
        }

        protected override bool CheckPrerequisites()
        {
	        // Directory availability is enough here, because the work touches only the directory;
	        // API reachability and key status are ignored.
	        return serviceHealthStatus.IsActiveDirectoryAvailable;
        }

        protected override void ConfigureSchedule()
        {
            Scheduler.RunAfterDelay(TimeSpan.FromMinutes(5));
        }
    }
}
