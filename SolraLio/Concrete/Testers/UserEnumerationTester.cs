/*
 * Runs a user enumerator a chosen number of times, timing each run and counting its users and
 * skipped objects, while the base class monitors CPU, memory and LDAP load. RunTest subscribes to
 * the search and status events, starts the monitors, loops over the iterations, cancels the
 * monitors, writes two result files to the desktop, prints metrics, waits for the monitors and
 * then unsubscribes. PerformEnumeration fills a case-insensitive map from policy name to
 * usernames, which the dump methods sort and write. The policy map file is then hashed with
 * SHA-256, so result sets can be compared by their hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolraLio.Abstract;
using SolraLio.Models;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.Events;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.EntitySearch.Enumeration;

namespace SolraLio.Concrete.Testers
{
	public class UserEnumerationTester : TesterBase, IUserEnumerationTester
	{
		private readonly IDataHasher hasher;



		public UserEnumerationTester(Func<IStopwatch> stopwatchFactory, IAdAccessIssueStatusReporter ldapObjectSkipper, IAdDataAccessProvider adDataAccess, ITaskFactory taskFactory, IDataHasher hasher, IWmiQueryProvider wmiQueryProvider) : base(adDataAccess, ldapObjectSkipper, stopwatchFactory, taskFactory, wmiQueryProvider)

		{
			this.hasher = hasher;
		}



		public void RunTest(SelmeRioSharedSettings settings, ValdaTec.Abstract.EntitySearch.Enumeration.IMonitoredUserEnumerator enumerator, bool noThrottle, bool wantStats, int iterations)
		{
			AdDataAccess.CaptureSearchStats = wantStats;
			// Keys are compared case-insensitively, so policy names that differ only by case share
			// one list. The map is cleared at the start of each iteration, so the dump files
			// reflect the last iteration only.
			var dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

			using (var cts = new CancellationTokenSource())
			{
				AdDataAccess.LdapSearchWithStatsExecuted += AdDataAccessOnLdapSearchWithStatsExecuted;
				enumerator.StatusUpdate += EnumeratorOnStatusUpdate;
				try
				{
					var overallTimer = StopwatchFactory();

					string enumeratorTypeName = enumerator.GetType().Name;
					InitPerfMonitors(cts.Token);

					try
					{
						enumerator.NoThrottle = noThrottle;

						(int, IReadOnlyDictionary<string, IEnumerable<string>>) enumResult = (0, null);

						var timer = StopwatchFactory();

						overallTimer.ExecuteTimed(() =>
						{
							Console.WriteLine($"Executing {iterations} user enumeration test(s) using the {enumeratorTypeName} class...");
							Console.WriteLine(new string('-', 80));
							for (int i = 1; i <= iterations; i++)
							{
								// Counters are per thread, so this zeroes the counts for the
								// thread running this loop before each run.
								ResetQueryStats();

								Console.WriteLine($"Performing user enumeration test {i}...");
								dict.Clear();

								enumResult = PerformEnumeration(settings, enumerator, dict, timer, cts, i);
								// Item2 is the skipped-object map read from the skipper after that
								// run.
								Console.WriteLine($"Search {i} returned {enumResult.Item1} user(s) in {timer.GetElapsedText()} with {enumResult.Item2.Count} skipped object(s).");
								DumpLdapQueryStats(wantStats);

								Console.WriteLine(new string('-', 80));
							}
						});
					}
					finally
					{
						// Cancelling in finally stops the monitor tasks even when a run throws.
						cts.Cancel();
					}

					Console.WriteLine("All test runs completed.");

					Console.WriteLine("Calculating metrics...");
					CreateUserDump(dict, enumeratorTypeName);
					CreateUserToPolicyMapDump(dict, enumeratorTypeName);

					DumpProcessMetricsToConsole(overallTimer, iterations, wantStats);

					// Metrics were printed above; this joins the already-cancelled monitor tasks.
					WaitForPerfMonitorCompletion();
				}
				finally
				{
					// Unsubscribing even on failure stops the injected provider and enumerator
					// from calling back into this tester after the test.
					enumerator.StatusUpdate -= EnumeratorOnStatusUpdate;
					AdDataAccess.LdapSearchWithStatsExecuted -= AdDataAccessOnLdapSearchWithStatsExecuted;
				}
			}
		}



		/// <summary>
		/// Runs one enumeration inside a Begin/End bracket on the skipper so skipped objects are
		/// recorded for this run, and times it with timer. Returns the user count together with the
		/// skipped objects, which are read after End. CancellationToken.None means the enumeration
		/// itself is never cancelled.
		/// </summary>
		private (int, IReadOnlyDictionary<string, IEnumerable<string>>) PerformEnumeration(SelmeRioSharedSettings settings, ValdaTec.Abstract.EntitySearch.Enumeration.IMonitoredUserEnumerator enumerator, Dictionary<string, List<string>> dict, IStopwatch timer, CancellationTokenSource cts, int iteration)

		{
			int Inner()
			{
				LdapObjectSkipper.Begin(AdAccessSource.UserSearch);
				try
				{
					int userCount = 0;
					enumerator.DiscoverAllProtectedDomainUsers(settings, LdapObjectSkipper, CancellationToken.None, user =>
					{
						// Users with no effective policy id are left out of both the map and
						// userCount.
						if (string.IsNullOrWhiteSpace(user.EffectivePolicyId))
						{
							return;
						}

						void UserCallback()
						{
							// A blank policy name is grouped under ???.
							string policyName = string.IsNullOrWhiteSpace(user.EffectivePolicyName) ? "???" : user.EffectivePolicyName;

							if (!dict.TryGetValue(policyName, out List<string> userList))
							{
								userList = new List<string>();
								dict.Add(policyName, userList);
							}

							userList.Add(user.Username);
						}

						UserCallback();
						userCount++;
					});

					Console.WriteLine($"Test {iteration} complete.");
					return userCount;
				}
				finally
				{
					LdapObjectSkipper.End();
				}
			}

			int result = timer.ExecuteTimed(Inner);

			return (result, LdapObjectSkipper.GetSkippedObjects());
		}



		/// <summary>
		/// Writes a count line, then every username from all policies sorted with the default
		/// string comparer; FileMode.Create overwrites an earlier file for the same enumerator
		/// type.
		/// </summary>
		private void CreateUserDump(Dictionary<string, List<string>> dict, string enumeratorTypeNam)

		{
			string dumpFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EnumeratedUsers (" + enumeratorTypeNam + ").txt");

			using (var stream = new FileStream(dumpFile, FileMode.Create, FileAccess.Write, FileShare.Read))
			using (var writer = new StreamWriter(stream))
			{
				string[] allUsers = dict.Values.SelectMany(x => x).OrderBy(x => x).ToArray();

				writer.WriteLine($"User Count: {allUsers.Length}");
				foreach (string dn in allUsers)
				{
					writer.WriteLine(dn);
				}
			}

			Console.WriteLine("User dump saved to: " + dumpFile);
		}



		private void CreateUserToPolicyMapDump(Dictionary<string, List<string>> dict, string enumeratorTypeName)

		{
			string dumpFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EnumeratedPoliciesAndUsers (" + enumeratorTypeName + ").txt");

			using (var stream = new FileStream(dumpFile, FileMode.Create, FileAccess.Write, FileShare.Read))
			using (var writer = new StreamWriter(stream))
			{
				string[] allPolicies = dict.Keys.OrderBy(x => x).ToArray();

				writer.WriteLine($"Policy Count: {allPolicies.Length}");
				foreach (string policyName in allPolicies)
				{
					List<string> userList = dict[policyName];
					writer.WriteLine($"[Policy: {policyName} ({userList.Count} users)]");
					// Sorts in place by ordinal comparison of lower-cased names, so the order does
					// not depend on culture and the same results give a byte-identical, equally
					// hashed file.
					userList.Sort((l, r) => string.CompareOrdinal(l.ToLower(), r.ToLower()));
					foreach (string user in userList)
					{
						writer.WriteLine(user);
					}
					writer.WriteLine();
				}
			}

			Console.WriteLine("Policy to user mappings saved to: " + dumpFile);

			// The file is read back only after the writer is disposed, so the hash covers the
			// flushed content.
			string hashValue = hasher.calcSHA256HashHex(File.ReadAllBytes(dumpFile));
			Console.WriteLine("RESULTS HASH (SHA2): " + hashValue.ToUpper());
		}


		/// <summary>
		/// Subscribed only while RunTest runs; every update is ignored.
		/// </summary>
		private void EnumeratorOnStatusUpdate(object sender, StatusUpdateEventArgs e)
		{

		}
	}
}
