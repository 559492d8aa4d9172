using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    public class DomainUserDiscoveryProvider : IDomainUserDiscoveryProvider 
    {
        private readonly ITaskFactory taskFactory;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly IDirectoryEntryFactory directoryEntryFactory;
        private readonly IActiveDirectoryContainerInformationProvider infoProvider;
        private readonly IAdSearchQueryProvider searchQueryProvider;
        private readonly IActiveDirectoryUserBatchLoader userBatchLoader;

        //NOTE: The below constructor contains the default settings
        public DomainUserDiscoveryProvider(ITaskFactory taskFactory, IDateTimeProvider dateTimeProvider, IDirectoryEntryFactory directoryEntryFactory, IActiveDirectoryContainerInformationProvider infoProvider, IAdSearchQueryProvider searchQueryProvider, IActiveDirectoryUserBatchLoader userBatchLoader) {
            this.taskFactory = taskFactory;
            this.dateTimeProvider = dateTimeProvider;
            this.directoryEntryFactory = directoryEntryFactory;
            this.infoProvider = infoProvider;
            this.searchQueryProvider = searchQueryProvider;
            this.userBatchLoader = userBatchLoader;
            BatchSize = 2000;
            ThrottleMs = 0;
        }

        public int BatchSize { get; set; }
        public int ThrottleMs { get; set; }

        /// <summary>
        /// Performs a synchronization search for all users listed as AD users.
        /// </summary>
        /// <param name="settings">The configuration settings</param>
        /// <param name="cancelEvent">The event to cancel the process</param>
        /// <param name="uniqueUserDns">A unique collection of DNs that should be loaded if any of the search results contain them</param>
        /// <param name="uniqueContainers">A unique collection of containers that should be expected to be checked for the users about to be enumerated</param>
        /// <param name="setResultsAction">An action that will be called to set the search results that can then be disposed of</param>
        /// <param name="tasks">A collection of all of the batch loading tasks</param>
        /// <param name="batchLoadedAction">An action that will be performed with each batch loaded from AD as a list of interpreted results.  Only compatibly users will be loaded.</param>
        public ITask DiscoverAllDomainUsersAsync(SelmeRioSharedSettings settings, IManualResetEvent cancelEvent, HashSet<string> uniqueUserDns, HashSet<AdGroupSearchData> uniqueContainers, Action<ISearchResultCollection> setResultsAction, List<ITask> tasks, Action<IEnumerable<ActiveDirectoryUser>> batchLoadedAction)
        {
            int batchSize = BatchSize;
            int throttleMs = ThrottleMs;
            return taskFactory.Run(() => {
                DateTime lastBatchLoad = dateTimeProvider.Now;

                using (IDirectoryEntry searchRoot = directoryEntryFactory.Create($"LDAP://{infoProvider.GetDefaultNamingContext()}")) {
                    using (IDirectorySearcher searcher = searchRoot.NewSearch()) {
                        searcher.Filter = "(&(objectClass=User)(objectCategory=Person)(!(objectClass=Computer))(!(objectClass=msDS-ManagedServiceAccount)))";
                        searcher.SearchScope = SearchScope.Subtree;

                        searcher.AddUserPropertiesToLoad();

                        ISearchResultCollection results = searcher.FindAll();
                        setResultsAction(results);

                        List<AdUserSearchData> batch = new List<AdUserSearchData>();
                        foreach (ISearchResult sr in results) {
                            if (cancelEvent.WaitOne(TimeSpan.FromMilliseconds(throttleMs))) {
                                return;
                            }

                            if (searchQueryProvider.AccountIsCompatibleUser(sr)) {
                                AdUserSearchData data = new AdUserSearchData(sr.NativeGuid, sr);
                                batch.Add(data);

                                if ((DateTime.Now - lastBatchLoad).TotalMilliseconds > 1000) {
                                    if (batch.Count >= batchSize) {
                                        ITask task = userBatchLoader.LoadUserBatchAsync(settings, cancelEvent, uniqueUserDns, uniqueContainers, batch.ToList(), batchLoadedAction);
                                        lock (tasks) {
                                            tasks.Add(task);
                                        }
                                        task.ThreadCompleted += (sender, args) => {
                                            lock (tasks) {
                                                tasks.Remove(task);
                                            }
                                        };

                                        batch.Clear();
                                    }

                                    lastBatchLoad = dateTimeProvider.Now;
                                }
                            }
                        }

                        if (batch.Count > 0) {
                            if (cancelEvent.WaitOne(TimeSpan.Zero)) {
                                return;
                            }

                            ITask task = userBatchLoader.LoadUserBatchAsync(settings, cancelEvent, uniqueUserDns, uniqueContainers, batch.ToList(), batchLoadedAction);
                            lock (tasks) {
                                tasks.Add(task);
                            }
                            task.ThreadCompleted += (sender, args) =>
                            {
                                lock (tasks) {
                                    tasks.Remove(task);
                                }
                            };
                        }
                    }
                }
            });
        }
    }
}
