/*
 * Caches the custom password policies of every domain on a recurring schedule. It starts sooner
 * than any other daemon in this folder, ten seconds after start, and afterwards runs with a
 * five-minute delay. Unlike the API-dependent daemons, it needs only the directory to be
 * available. Execute gives the policy provider the ErrorHandler inherited from the base class, so
 * errors from individual policies go to the same handler the daemon infrastructure was built with,
 * and it also passes the cancellation token.
 */
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Abstract;
using ValdaTec.Concrete;
using ValdaTec.Models;
using System;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class DomainPasswordPolicyReplicatorDaemon : ServiceDaemonBase<IDelayIntervalDaemonScheduler>
    {
        #region constructor & fields

        private readonly IDomainPasswordPolicyProvider domainPasswordPolicyProvider;
        private readonly IServiceHealthStatus serviceHealthStatus;

        public DomainPasswordPolicyReplicatorDaemon(Func<IMutex> mutexFactory, Func<IManualResetEvent> eventFactory,
            ITaskFactory taskFactory, ILoggerService loggerService, IUnexpectedErrorHandler errorHandler,
            ICompositeSettingsProvider settingsProvider, IMachinePersistentSettings machinePersistentSettings,
            IDelayIntervalDaemonScheduler scheduler, IDomainPasswordPolicyProvider domainPasswordPolicyProvider,
            IServiceHealthStatus serviceHealthStatus)
            : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider,
                machinePersistentSettings, scheduler)
        {
            this.domainPasswordPolicyProvider = domainPasswordPolicyProvider;
            this.serviceHealthStatus = serviceHealthStatus;
        }

        #endregion

        protected override TimeSpan DesiredInitialDelay
        {
            // Ten seconds, far shorter than the five-minute repeat delay, so the cache is filled
            // soon after start.
            get { return TimeSpan.FromSeconds(10); }
        }

        protected override bool NeedsToBeDelegate
        {
            get { return true; }
        }

        protected override void Execute(DaemonExecuteImmediateArgs immediateArgs, System.Threading.CancellationToken cancelToken)
        {
            // ErrorHandler is the IUnexpectedErrorHandler that the constructor passed to the base
            // class, reused here without being stored again.
            domainPasswordPolicyProvider.CacheAllDomainCustomPasswordPolicies(ErrorHandler, cancelToken);
        }

        protected override bool CheckPrerequisites()
        {
	        // Checks only directory availability; API reachability and key status are not
	        // considered, because this work reads from the directory alone.
	        return serviceHealthStatus.IsActiveDirectoryAvailable;
        }

        protected override void ConfigureSchedule()
        {
            Scheduler.RunAfterDelay(TimeSpan.FromMinutes(5));
        }
    }
}
