/*
 * Lists the compromise tracking records stored under the compromised-users container and wraps
 * each as a minimal ActiveDirectoryUser carrying only its guid, name, policy and tracking item.
 * LoadAsync does the work on a task from the injected factory and brackets it with Begin and End
 * on a fresh issue reporter. Load simply waits for that task. A limit of zero means no cap, and a
 * set cancel event stops the loop early with whatever has been gathered so far.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    public class CompromisedUserLoader : ICompromisedUserLoader
    {
        private readonly ITaskFactory taskFactory;
        private readonly IReadOnlySharedSettingsProvider settingsProvider;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IActiveDirectoryUserLoader userLoader;
        /// <summary>
        /// A factory rather than a single reporter, so each load call creates its own reporter
        /// instance.
        /// </summary>
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;

        public CompromisedUserLoader(ITaskFactory taskFactory, IReadOnlySharedSettingsProvider settingsProvider, IAdDataAccessProvider adDataAccessProvider, IActiveDirectoryUserLoader userLoader, Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory)
        {
            this.taskFactory = taskFactory;
            this.settingsProvider = settingsProvider;
            this.adDataAccessProvider = adDataAccessProvider;
            this.userLoader = userLoader;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
        }

        public ITaskFunc<IReadOnlyList<IActiveDirectoryUserCompromiseInfo>> LoadAsync(IManualResetEvent cancelEvent,
                                                                                      int limit = 0)
        {
            return taskFactory.Run<IReadOnlyList<IActiveDirectoryUserCompromiseInfo>>(() =>
            {
                IAdAccessIssueStatusReporter ldapObjectSkipper = adAccessIssueStatusReporterFactory();

                // End sits in the finally block, so it runs after the early return on reaching the
                // limit and after exceptions too.
                ldapObjectSkipper.Begin(AdAccessSource.CompromisedUserLoader);
                try
                {
                    List<ActiveDirectoryUser> result = new List<ActiveDirectoryUser>();

                    AdContainerId containerId = AdContainerId.GarsaviaCompromisedUsers();
                    // If the container does not exist, the result is an empty list rather than an
                    // error.
                    if (adDataAccessProvider.ObjectExists(containerId.DistinguishedName.ToString()))
                    {
                        SelmeRioSharedSettings settings = settingsProvider.Load();

                        // The limit is passed to the payload read and is also enforced in the loop
                        // below.
                        IReadOnlyList<CompromiseTrackingItem> items =
                            adDataAccessProvider.ReadChildUrlPayloads<CompromiseTrackingItem>(containerId.DistinguishedName.ToString(),
                                limit);
                        foreach (CompromiseTrackingItem item in items)
                        {
                            // A zero timeout polls the event without blocking; once it is set the
                            // loop stops and the users gathered so far are returned.
                            if (cancelEvent.WaitOne(TimeSpan.Zero))
                                break;

                            // Only identity, policy and tracking fields are filled; the user
                            // object itself is not looked up in the directory here.
                            ActiveDirectoryUser aduserItem = new ActiveDirectoryUser
                            {
                                NativeGuid = item.AccountGuid,
                                Username = item.AccountName,
                                CompromiseData = item,
                                EffectivePolicyId = item.EffectivePolicyId
                            };
                            result.Add(aduserItem);

                            // With limit 3 and five stored items, the method returns right after
                            // the third item; limit 0 never matches, so every item is taken.
                            if (limit > 0 && result.Count == limit)
                            {
                                return result;
                            }
                        }
                    }
                    return result;
                }
                finally
                {
                    ldapObjectSkipper.End();
                }
            });
        }

        /// <summary>
        /// Blocks the caller until the background load completes, then returns its result.
        /// </summary>
        public IReadOnlyList<IActiveDirectoryUserCompromiseInfo> Load(IManualResetEvent cancelEvent, int limit = 0)
        {
            ITaskFunc<IReadOnlyList<IActiveDirectoryUserCompromiseInfo>> task = LoadAsync(cancelEvent, limit);
            task.WaitFor();
            return task.Result;
        }
    }
}
