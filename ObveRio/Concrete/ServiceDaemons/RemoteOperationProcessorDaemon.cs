/*
 * Watches a per-machine directory container for changed child entries and, on a repeating daemon
 * cycle, either processes pending remote operation requests or forces a pull replication.
 * DoStarted registers HandleChangeEvent with the change notifier, and that handler only bumps a
 * shared counter. Execute drains the counter one processing pass at a time. DoStopped unregisters
 * the handler using the path saved in DoStarted, so DoStarted must have run first.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DCComms;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Concrete;
using ValdaTec.Concrete.ActiveDirectory.Services;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Events;

namespace ObveRio.Concrete.ServiceDaemons
{
    public class RemoteOperationProcessorDaemon : DaemonBase
    {
        private readonly IDomainControllerRemoteRequestReceiver domainControllerRemoteRequestReceiver;
        private readonly IAdObjectChangeNotifier objectChangeNotifier;
        private readonly IReplicationExecutor replicationExecutor;
        /// <summary>
        /// Set only in DoStarted and reused by DoStopped to unregister the same handler.
        /// </summary>
        private string monitorPath;
        /// <summary>
        /// Written by the notifier callback and by Execute, so it is always accessed through
        /// Interlocked.
        /// </summary>
        private long changeCount;

        public RemoteOperationProcessorDaemon(
            Func<IMutex> mutexFactory, 
            Func<IManualResetEvent> eventFactory, 
            ITaskFactory taskFactory, 
            ILoggerService loggerService, 
            IUnexpectedErrorHandler errorHandler, 
            ICompositeSettingsProvider settingsProvider, 
            IDomainControllerRemoteRequestReceiver domainControllerRemoteRequestReceiver, 
            IAdObjectChangeNotifier objectChangeNotifier, 
            IMachinePersistentSettings machinePersistentSettings,
            IReplicationExecutor replicationExecutor) : base(mutexFactory, eventFactory, taskFactory, loggerService, errorHandler, settingsProvider, machinePersistentSettings)
        {
            this.domainControllerRemoteRequestReceiver = domainControllerRemoteRequestReceiver;
            this.objectChangeNotifier = objectChangeNotifier;
            this.replicationExecutor = replicationExecutor;
            this.changeCount = 0;
        }

        protected override TimeSpan InitialDelay => TimeSpan.FromSeconds(10);

        protected override TimeSpan NormalDelay => TimeSpan.FromSeconds(5);

        protected override bool NeedsToBeDelegate => false;

        protected override void DoStarted()
        {
            this.monitorPath = AdContainerId.GarsaviaServerRemoteCommandRequests(this.MachinePersistentSettings.MachineId).DistinguishedName.ToString();
            this.objectChangeNotifier.RegisterChangeEventHandler(this.monitorPath, this.HandleChangeEvent);
            ContainerDataChangeStateData stateData = new ContainerDataChangeStateData();
            // Only child entries of the container are watched. Entries whose name contains
            // "CN=FREE-" in any letter case are rejected by the filter, since the name is
            // upper-cased first.
            this.objectChangeNotifier.Listen(this.monitorPath, "(objectClass=*)", new[] { "objectGUID", "url" }, SearchScope.OneLevel, stateData, (ctx, args) => !args.DistinguishedName.ToUpper().Contains("CN=FREE-"));
            base.DoStarted();
        }

        protected override void Execute(CancellationToken cancelToken)
        {
            if (Interlocked.Read(ref this.changeCount) > 0)
            {
                // Each pass consumes one change, so three events give three processing passes,
                // each followed by a five-second wait.
                while (Interlocked.Read(ref this.changeCount) > 0)
                {
                    this.Logger.Debug("Processing remote operation requests");
                    try
                    {
                        this.domainControllerRemoteRequestReceiver.ProcessPendingRemoteRequests(cancelToken);
                    }
                    finally
                    {
                        // Decrementing in finally lowers the count even when processing throws, so
                        // the loop still ends.
                        Interlocked.Decrement(ref this.changeCount);
                    }

                    // If cancellation is signalled during the wait, the loop stops and any changes
                    // not yet handled stay counted.
                    if (cancelToken.WaitHandle.WaitOne(this.NormalDelay))
                    {
                        break;
                    }
                }

                this.Logger.Debug("All remote operation request processed");
            }
            else
            {
                // if there were no requests, then just go ahead and run replication anyway every 5 seconds so that the server can see files that got dropped into the directory manually
                this.replicationExecutor.ForceReplication(cancelToken, ReplicationDirection.Pull, false);
            }
        }

        protected override void DoStopped()
        {
            try
            {
                this.objectChangeNotifier.UnregisterChangeEventHandler(this.monitorPath, this.HandleChangeEvent);
            }
            catch (Exception ex)
            {
                // The error is caught and logged so that base.DoStopped still runs.
                this.Logger.Error(ex, GetType().Name + " stopped with an error: " + ex.Message);
            }

            base.DoStopped();
        }

        private void HandleChangeEvent(AdObjectChangedEventArgs args)
        {
            Interlocked.Increment(ref this.changeCount);
        }
    }
}
