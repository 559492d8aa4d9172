/*
 * Reads the accounts recorded as compromised from the sub-containers of a fixed container and
 * turns each record into an ActiveDirectoryUser on a background task. Users are raised in
 * time-based batches. LoadAsync raises BeforeEnumeration, then BatchLoaded per batch, then
 * AfterEnumeration from a finally block. The end event therefore fires even when the container is
 * missing, the run is cancelled or loading throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.Events;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    public class CompromisedUserBatchLoader : ICompromisedUserBatchLoader
    {
        private readonly ITaskFactory taskFactory;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IActiveDirectoryStorage adStorage;
        private readonly IActiveDirectoryUserLoader userLoader;

        public CompromisedUserBatchLoader(ITaskFactory taskFactory, IDateTimeProvider dateTimeProvider, ICompositeSettingsProvider settingsProvider, IActiveDirectoryStorage adStorage, IActiveDirectoryUserLoader userLoader)
        {
            this.taskFactory = taskFactory;
            this.dateTimeProvider = dateTimeProvider;
            this.settingsProvider = settingsProvider;
            this.adStorage = adStorage;
            this.userLoader = userLoader;
        }

        public event EventHandler BeforeEnumeration;
        public event EventHandler<ProtectedEntityLoadedEventArgs> BatchLoaded;
        public event EventHandler AfterEnumeration;

        public ITask LoadAsync(IManualResetEvent cancelEvent) {
            return taskFactory.Run(() => {
                BeforeEnumeration?.Invoke(this, EventArgs.Empty);

                try {
                    // The sub-containers of this name chain are each read as a
                    // CompromiseTrackingItem. When the container does not exist, the task raises
                    // only the Before and After events.
                    ContainerIdentifier compromisedContainer = ContainerIdentifier.FromNameChain("CompromisedUsers", "Garsavia", "System");
                    if (compromisedContainer.Info.Exists()) 
                    {
                        DateTime lastBatchLoadTime = dateTimeProvider.Now;
                        var addBatch = new List<ActiveDirectoryUser>();

                        var garsaviaSettings = settingsProvider.Load().SharedSettings;

                        // Sub-containers are gathered into a list before iteration begins.
                        List<ContainerIdentifier> containerList = adStorage.GetSubContainers(compromisedContainer, cancelEvent).ToList();
                        foreach (ContainerIdentifier container in containerList) {
                            // Cancelling returns at once, so users collected but not yet raised
                            // are dropped, while AfterEnumeration still fires.
                            if (cancelEvent.WaitOne(TimeSpan.Zero)) 
                            {
                                return;
                            }

                            CompromiseTrackingItem compromise = adStorage.Read<CompromiseTrackingItem>(container, "url");
                            // Sub-containers without a readable record, and records whose account
                            // GUID yields no user, are skipped.
                            if (compromise != null) {
                                ActiveDirectoryUser user = userLoader.CreateUserItemByNativeGuid(compromise.AccountGuid, compromise, garsaviaSettings);

                                if (user != null) {
                                    addBatch.Add(user);

                                    // A batch goes out once more than 1000 ms have passed since
                                    // the last one, checked only after a user is added. Users
                                    // added at 0.2 s, 0.7 s and 1.3 s are raised together at 1.3
                                    // s, and the timer restarts then.
                                    if ((dateTimeProvider.Now - lastBatchLoadTime).TotalMilliseconds > 1000) {
                                        BatchLoaded?.Invoke(this, new ProtectedEntityLoadedEventArgs(addBatch));
                                        // The list is cleared right after the event returns and is
                                        // reused for the next batch.
                                        addBatch.Clear();
                                        lastBatchLoadTime = dateTimeProvider.Now;
                                    }
                                }
                            }
                        }

                        //Load any remaining accounts that were not part of a previous batch
                        if (addBatch.Count > 0) {
                            // Sends whatever is left after the loop, such as users collected
                            // within the last second. Nothing is sent when the remainder is empty.
                            BatchLoaded?.Invoke(this, new ProtectedEntityLoadedEventArgs(addBatch));
                        }
                    }
                }
                finally {
                    AfterEnumeration?.Invoke(this, EventArgs.Empty);
                }
            });
        }
    }
}
