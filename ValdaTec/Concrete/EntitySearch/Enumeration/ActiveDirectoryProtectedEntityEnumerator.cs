/*
 * Produces the users to protect, either by scanning the domain for users matching the monitoring
 * settings or by reading accounts recorded as compromised. They are reported in batches through
 * ProtectedEntityLoaded, between BeforeEnumeration and AfterEnumeration. The monitored path turns
 * the configured users, containers and groups into lookup sets and a container tree, then starts
 * domain user discovery. It waits until that task, and every batch task it adds to a shared locked
 * task list, has finished. The compromised path relays the batch loader's three events as this
 * class's own. Synchronous versions of both paths collect every batch into one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Concrete.EntitySearch;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.Events;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    public class ActiveDirectoryProtectedEntityEnumerator : ActiveDirectorySearcherBase, IActiveDirectoryProtectedEntityEnumerator
    {
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly ITaskFactory taskFactory;
        private readonly Func<IStopwatch> stopwatchFactory;
        private readonly ILoggerService loggerService;
        private readonly IGroupExpander groupExpander;
        private readonly ICompromisedUserBatchLoader compromisedUserBatchLoader;
        private readonly IDomainUserDiscoveryProvider userDiscoveryProvider;

        public ActiveDirectoryProtectedEntityEnumerator(ICompositeSettingsProvider settingsProvider, ILoggerService loggerService, ITaskFactory taskFactory, Func<IStopwatch> stopwatchFactory, IGroupExpander groupExpander, ICompromisedUserBatchLoader compromisedUserBatchLoader, IDomainUserDiscoveryProvider userDiscoveryProvider) 
        {
            this.settingsProvider = settingsProvider;
            this.taskFactory = taskFactory;
            this.stopwatchFactory = stopwatchFactory;
            this.loggerService = loggerService;
            this.groupExpander = groupExpander;
            this.compromisedUserBatchLoader = compromisedUserBatchLoader;
            this.userDiscoveryProvider = userDiscoveryProvider;
        }

        /// <summary>
        /// Each run raises BeforeEnumeration, then zero or more ProtectedEntityLoaded batches, then
        /// AfterEnumeration, which is what ends the wait in SynchronousEnumeratorShim.
        /// </summary>
        public event EventHandler BeforeEnumeration;
        public event EventHandler<ProtectedEntityLoadedEventArgs> ProtectedEntityLoaded;
        public event EventHandler AfterEnumeration;

        public ITask EnumerateProtectedEntitiesAsync(IManualResetEvent cancelEvent) 
        {
            // Both events are raised on the task's thread. AfterEnumeration sits in finally, so it
            // fires even when settings are missing or enumeration throws.
            return taskFactory.Run(() => {
                BeforeEnumeration?.Invoke(this, EventArgs.Empty);

                try {
                    SelmeRioSharedSettings settings = settingsProvider.Load().SharedSettings;
                    if (settings != null) {
                        IStopwatch stopwatch = stopwatchFactory();

                        loggerService.Info("Begin protected entity enumeration");
                        stopwatch.ExecuteTimed(() => EnumerateMonitoredUsers(settings, cancelEvent));
                        // Reports the Elapsed components, so a run of 65.25 s logs as 1 Minute(s),
                        // 5 second(s), 250 millisecond(s).
                        loggerService.Info($"End protected entity enumeration. Took {stopwatch.Elapsed.Minutes} Minute(s), {stopwatch.Elapsed.Seconds} second(s), {stopwatch.Elapsed.Milliseconds} millisecond(s).");
                    }
                    else {
                        loggerService.Warn("Cannot enumerate users: Unable to load settings. Users not counted.");
                    }
                }
                finally {
                    AfterEnumeration?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        public IEnumerable<ActiveDirectoryUser> EnumerateProtectedEntities(IManualResetEvent cancelEvent) 
        {
            return SynchronousEnumeratorShim(EnumerateProtectedEntitiesAsync, cancelEvent);
        }

        public ITask EnumerateCompromisedAccountsAsync(IManualResetEvent cancelEvent) 
        {
            // Forwarders are attached on each call and removed in OnCompromisedAfterEnumeration,
            // so the loader's events are relayed only for the duration of one run.
            compromisedUserBatchLoader.BeforeEnumeration += OnCompromisedBeforeEnumeration;
            compromisedUserBatchLoader.BatchLoaded += OnCompromisedBatchLoaded;
            compromisedUserBatchLoader.AfterEnumeration += OnCompromisedAfterEnumeration;

            return compromisedUserBatchLoader.LoadAsync(cancelEvent);
        }

        public IEnumerable<ActiveDirectoryUser> EnumerateCompromisedAccounts(IManualResetEvent cancelEvent)
        {
            return SynchronousEnumeratorShim(EnumerateCompromisedAccountsAsync, cancelEvent);
        }

        /// <summary>
        /// Turns an event-driven async enumeration into a list. A temporary ProtectedEntityLoaded
        /// handler appends each batch, and the call returns once this class's AfterEnumeration
        /// clears running.
        /// </summary>
        private IEnumerable<ActiveDirectoryUser> SynchronousEnumeratorShim(Func<IManualResetEvent, ITask> asyncEnumerator, IManualResetEvent cancelEvent) 
        {
            List<ActiveDirectoryUser> result = new List<ActiveDirectoryUser>();
            bool running = true;

            void Handler(object sender, ProtectedEntityLoadedEventArgs args) => result.AddRange(args.Users);
            // Local function named like the event: this.AfterEnumeration below refers to the
            // event, and the bare name refers to this function.
            void AfterEnumeration(object sender, EventArgs args) => running = false;

            ProtectedEntityLoaded += Handler;
            this.AfterEnumeration += AfterEnumeration;

            try {
                ITask enumeratorTask = asyncEnumerator(cancelEvent);
                // Polls in 1 ms steps until AfterEnumeration has fired. Once the cancel event is
                // set, each pass blocks on the task, and the loop still ends only when running is
                // cleared.
                while (running) 
                {
                    if (cancelEvent.WaitOne(TimeSpan.FromMilliseconds(1)))
                    {
                        enumeratorTask.WaitFor();
                    }
                }
            }
            finally {
                // Handlers are removed even after an exception, so later enumerations do not
                // append to this returned list.
                ProtectedEntityLoaded -= Handler;
                this.AfterEnumeration -= AfterEnumeration;
            }

            return result;
        }

        private void EnumerateMonitoredUsers(SelmeRioSharedSettings settings, IManualResetEvent cancelEvent)
        {
            // Tree of expanded group and container references. It is filled only when recursive
            // checks are enabled and is then logged at debug level.
            ContainerTree containerTree = new ContainerTree(null);

            HashSet<AdGroupSearchData> uniqueContainers = new HashSet<AdGroupSearchData>(new AdGroupSearchDataEqualityComparer());
            // Case-insensitive, so DNs differing only in letter case are stored once.
            HashSet<string> userDnCollection = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

            // With EnforceForAllUsers set, nothing is collected and the discovery task receives
            // empty sets.
            if (settings.MonitoredUsers.EnforceForAllUsers == false) {
                BuildUniqueDnCollections(settings, cancelEvent, uniqueContainers, containerTree, userDnCollection);
                // Cancellation during collection stops here, before any discovery task starts.
                // AfterEnumeration still fires from the caller's finally.
                if (cancelEvent.WaitOne(TimeSpan.Zero)) 
                {
                    return;
                }

                if (settings.MonitoredUsers.DisableRecursiveChecks == false) {
                    loggerService.Debug("Group/Container/OU reference map:" + Environment.NewLine + containerTree);
                }
            }

            // Shared with the discovery provider, which adds and removes batch-loading tasks from
            // other threads, so every access here takes lock(tasks).
            List<ITask> tasks = new List<ITask>();
            ISearchResultCollection results = null;

            try 
            {
                // The discovery task hands back its search result collection through this
                // callback, so the finally block can dispose it after all batches are done.
                void SetResultsAction(ISearchResultCollection sr) => results = sr;
                void BatchLoadedAction(IEnumerable<ActiveDirectoryUser> lu) => ProtectedEntityLoaded?.Invoke(this, new ProtectedEntityLoadedEventArgs(lu));

                ITask[] CheckBatchTasks() {
                    lock (tasks) {
                        return tasks.ToArray();
                    }
                }

                ITask task = userDiscoveryProvider.DiscoverAllDomainUsersAsync(settings, cancelEvent, userDnCollection, uniqueContainers, SetResultsAction, tasks, BatchLoadedAction);

                lock (tasks) {
                    tasks.Add(task);
                }
                // The discovery task removes itself from the list when its thread completes, as
                // the batch tasks it spawns do.
                task.ThreadCompleted += (sender, args) =>
                {
                    lock (tasks) 
                    {
                        tasks.Remove(task);
                    }
                };

                loggerService.Info("Waiting for DiscoverAllDomainUsersAsync threads to run complete.");

                // Waits up to 500 ms on a snapshot of the list and exits only when the helper
                // reports zero remaining and the list is also empty. The second check matters
                // because a batch task may be added during the wait: a snapshot holding just the
                // finished discovery task is not enough if that task queued a batch still running.
                do
                {
                    int remainingThreadCount = TaskHelpers.WhenAllTasksComplete(TimeSpan.FromMilliseconds(500), CheckBatchTasks());
                    if (remainingThreadCount == 0 && CheckBatchTasks().Length == 0)
                    {
                        loggerService.Info("All DiscoverAllDomainUsersAsync threads completed.");
                        break;
                    }
                } while (true);
            }
            finally {
                // results is still null if the discovery task never reached its search.
                results?.Dispose();
            }
        }

        /// <summary>
        /// Fills the user DN set and the container set from the configured users, containers/OUs
        /// and groups, checking cancellation before each item so it can stop part way.
        /// </summary>
        private void BuildUniqueDnCollections(SelmeRioSharedSettings settings, IManualResetEvent cancelEvent, HashSet<AdGroupSearchData> uniqueContainers, ContainerTree tree, HashSet<string> uniqueUserDns)
        {
            /*
             First step is to split up all of the AD containers into the different data structures that we need them in.  Each user needs to be added to a unique list of users.
             Each container, group, user, etc. needs to have its full DN added to unique collections of containers that a user needs to check for monitoring.
             */
            foreach (ActiveDirectoryPath user in settings.MonitoredUsers.Users) {
                if (cancelEvent.WaitOne(TimeSpan.Zero)) return;

                uniqueUserDns.Add(user.Path);
            }

            foreach (ActiveDirectoryPath container in settings.MonitoredUsers.ContainersOUs) {
                if (cancelEvent.WaitOne(TimeSpan.Zero)) return;

                if (settings.MonitoredUsers.DisableRecursiveChecks) {
                    //Since we're not going to check for monitoring, we don't need to expand the container... We just need to add it to the list.
                    uniqueContainers.Add(new AdGroupSearchData(container.Path, 0));
                }
                else {
                    //Since we're going to check for monitoring eventually, we need to expand the container so we can create our tree for validation.
                    groupExpander.ExpandGroup(container.Path, uniqueContainers, tree.RootNode, cancelEvent);
                }
            }

            foreach (ActiveDirectoryPath group in settings.MonitoredUsers.Groups) {
                // break has the same effect as the earlier returns, since this is the last loop.
                if (cancelEvent.WaitOne(TimeSpan.Zero)) break;

                // Unlike containers, which get 0, a group is stored with the RID the expander
                // looks up.
                if (settings.MonitoredUsers.DisableRecursiveChecks) {
                    //Since we're not going to check for monitoring, we don't need to expand the group... We just need to add it to the list.
                    uniqueContainers.Add(new AdGroupSearchData(group.Path, groupExpander.GetGroupRid(group.Path)));
                }
                else {
                    //Since we're going to check for monitoring eventually, we need to expand the group so we can create our tree for validation.
                    groupExpander.ExpandGroup(group.Path, uniqueContainers, tree.RootNode, cancelEvent);
                }
            }
        }

        /// <summary>
        /// Relays each batch with the same args, so subscribers receive compromised accounts
        /// through the same event as monitored ones.
        /// </summary>
        private void OnCompromisedBatchLoaded(object sender, ProtectedEntityLoadedEventArgs args)
        {
            ProtectedEntityLoaded?.Invoke(this, args);
        }

        private void OnCompromisedBeforeEnumeration(object sender, EventArgs args)
        {
            BeforeEnumeration?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Detaches all three forwarders first, undoing the subscriptions made in
        /// EnumerateCompromisedAccountsAsync, then passes on the end of the run.
        /// </summary>
        private void OnCompromisedAfterEnumeration(object sender, EventArgs args)
        {
            compromisedUserBatchLoader.BeforeEnumeration -= OnCompromisedBeforeEnumeration;
            compromisedUserBatchLoader.BatchLoaded -= OnCompromisedBatchLoaded;
            compromisedUserBatchLoader.AfterEnumeration -= OnCompromisedAfterEnumeration;

            AfterEnumeration?.Invoke(this, EventArgs.Empty);
        }
    }
}
