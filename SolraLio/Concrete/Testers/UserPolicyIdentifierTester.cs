using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolraLio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.PolicyEnforcement;

namespace SolraLio.Concrete.Testers
{
    /// <summary>
    /// Identifies the effective monitoring policy of one user repeatedly, on one or more threads, and reports the
    /// policy found, the time each lookup took, the LDAP query statistics and the process metrics.
    /// </summary>
    public class UserPolicyIdentifierTester : TesterBase, IUserPolicyIdentifierTester
    {
        /// <summary>
        /// Pause between two lookups on the same thread unless throttling is disabled.
        /// </summary>
        private static readonly TimeSpan ThrottleDelay = TimeSpan.FromMilliseconds(250);

        private readonly Func<IUserEffectivePolicyIdentifier> policyIdentifierFactory;
        private readonly Func<IAdAccessIssueStatusReporter> ldapObjectSkipperFactory;
        private readonly object syncObj = new object();
        private readonly List<TimeSpan> lookupDurations = new List<TimeSpan>();

        public UserPolicyIdentifierTester(Func<IStopwatch> stopwatchFactory, IAdAccessIssueStatusReporter ldapObjectSkipper, Func<IAdAccessIssueStatusReporter> ldapObjectSkipperFactory, IAdDataAccessProvider adDataAccess, ITaskFactory taskFactory, IWmiQueryProvider wmiQueryProvider, Func<IUserEffectivePolicyIdentifier> policyIdentifierFactory) : base(adDataAccess, ldapObjectSkipper, stopwatchFactory, taskFactory, wmiQueryProvider)
        {
            this.policyIdentifierFactory = policyIdentifierFactory;
            this.ldapObjectSkipperFactory = ldapObjectSkipperFactory;
        }

        public void RunTest(SelmeRioSharedSettings settings, string domain, string username, bool noThrottle, bool wantStats, int iterations, int threads)
        {
            AdDataAccess.CaptureSearchStats = wantStats;
            lock (syncObj)
            {
                lookupDurations.Clear();
            }

            using (var cts = new CancellationTokenSource())
            {
                AdDataAccess.LdapSearchWithStatsExecuted += AdDataAccessOnLdapSearchWithStatsExecuted;
                try
                {
                    var overallTimer = StopwatchFactory();

                    InitPerfMonitors(cts.Token);

                    try
                    {
                        overallTimer.ExecuteTimed(() =>
                        {
                            Console.WriteLine($@"Executing {iterations} user policy identification test(s) for {domain}\{username} on {threads} thread(s)...");
                            Console.WriteLine(new string('-', 80));

                            var tasks = Enumerable.Range(1, threads)
                                                  .Select(threadNumber => (ITask)TaskFactory.Run(() => RunTestLoop(settings, domain, username, noThrottle, wantStats, iterations, threadNumber)))
                                                  .ToArray();

                            TaskHelpers.WhenAllTasksComplete(tasks);

                            foreach (var failedTask in tasks.Where(x => x.ExecutionError != null))
                            {
                                Console.WriteLine($"[{failedTask.ManagedThreadId}] Test loop failed: {failedTask.ExecutionError.Message}");
                            }
                        });
                    }
                    finally
                    {
                        cts.Cancel();
                    }

                    Console.WriteLine("All test runs completed.");

                    Console.WriteLine("Calculating metrics...");
                    DumpLookupDurationsToConsole();

                    DumpProcessMetricsToConsole(overallTimer, iterations, wantStats);

                    WaitForPerfMonitorCompletion();
                }
                finally
                {
                    AdDataAccess.LdapSearchWithStatsExecuted -= AdDataAccessOnLdapSearchWithStatsExecuted;
                }
            }
        }

        private void RunTestLoop(SelmeRioSharedSettings settings, string domain, string username, bool noThrottle, bool wantStats, int iterations, int threadNumber)
        {
            var policyIdentifier = policyIdentifierFactory();
            var ldapObjectSkipper = ldapObjectSkipperFactory();
            var tid = Thread.CurrentThread.ManagedThreadId;

            for (int i = 1; i <= iterations; i++)
            {
                ResetQueryStats();

                Console.WriteLine($"[{tid}] Thread {threadNumber}: performing user policy identification test {i}...");

                var timer = StopwatchFactory();
                GetEffectiveUserPolicyResult result;

                ldapObjectSkipper.Begin(AdAccessSource.UserSearch);
                try
                {
                    result = timer.ExecuteTimed(() => policyIdentifier.GetEffectiveUserPolicy(settings, domain, username, ldapObjectSkipper));
                }
                finally
                {
                    ldapObjectSkipper.End();
                }

                lock (syncObj)
                {
                    lookupDurations.Add(timer.Elapsed);
                }

                var skippedCount = ldapObjectSkipper.GetSkippedObjects().Count;

                if (result == null || !result.UserExists)
                {
                    Console.WriteLine($@"[{tid}] Test {i}: user {domain}\{username} was not found ({timer.GetElapsedText()}, {skippedCount} skipped object(s)).");
                }
                else if (!result.UserIsMonitored)
                {
                    Console.WriteLine($"[{tid}] Test {i}: user {result.UserDn} is not covered by any enabled policy ({timer.GetElapsedText()}, {skippedCount} skipped object(s)).");
                }
                else
                {
                    Console.WriteLine($"[{tid}] Test {i}: user {result.UserDn} is covered by policy \"{result.EffectivePolicy.DisplayName}\" (Id {result.EffectivePolicy.Id}) ({timer.GetElapsedText()}, {skippedCount} skipped object(s)).");
                }

                DumpLdapQueryStats(wantStats);

                Console.WriteLine(new string('-', 80));

                if (!noThrottle && i < iterations)
                {
                    Thread.Sleep(ThrottleDelay);
                }
            }
        }

        private void DumpLookupDurationsToConsole()
        {
            TimeSpan[] durations;
            lock (syncObj)
            {
                durations = lookupDurations.ToArray();
            }

            if (durations.Length == 0)
            {
                Console.WriteLine("No policy lookup completed.");
                return;
            }

            Console.WriteLine(new string('-', 80));
            Console.WriteLine($"Policy lookups completed: {durations.Length}");
            Console.WriteLine($"Fastest policy lookup: {durations.Min(x => x.TotalMilliseconds):F0} ms");
            Console.WriteLine($"Slowest policy lookup: {durations.Max(x => x.TotalMilliseconds):F0} ms");
            Console.WriteLine($"Average policy lookup: {durations.Average(x => x.TotalMilliseconds):F0} ms");
        }
    }
}
