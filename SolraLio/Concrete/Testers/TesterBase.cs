/*
 * Measures resource use and LDAP query load during a test run for derived testers. Three
 * background tasks, started by InitPerfMonitors and stopped by cancelling the token passed to it,
 * sample CPU and memory once a second for the current process, the lsass process and the whole
 * machine, and write into the three ProcessMetrics fields. DumpProcessMetricsToConsole reads those
 * fields after cancellation, and WaitForPerfMonitorCompletion then joins the tasks. Separately,
 * the LDAP search event handler adds query counts and server time to per-thread counters under
 * syncObj, which ResetQueryStats zeroes and DumpLdapQueryStats prints for the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SolraLio.Abstract;
using SolraLio.Models;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.Events;

namespace SolraLio.Concrete.Testers
{
	public abstract class TesterBase

	{
		/// <summary>
		/// Handles to the three sampling tasks, set by InitPerfMonitors and awaited together by
		/// WaitForPerfMonitorCompletion; they stay null until InitPerfMonitors runs.
		/// </summary>
		private ITask harnessMonitorTask;
		private ITask lsassMonitorTask;
		private ITask systemMonitorTask;

		/// <summary>
		/// Guards queryCounts and the counters in it, since the search event can fire while other
		/// members read or reset them.
		/// </summary>
		private readonly object syncObj = new object();

		/// <summary>
		/// Each is written only by its own monitor task and read by DumpProcessMetricsToConsole
		/// once the token has been cancelled.
		/// </summary>
		private readonly ProcessMetrics testHarnessMetrics = new ProcessMetrics();
		private readonly ProcessMetrics lsassMetrics = new ProcessMetrics();
		private readonly ProcessMetrics systemMetrics = new ProcessMetrics();



		/// <summary>
		/// LDAP counters keyed by managed thread id, so each thread that runs searches keeps its
		/// own totals; entries are created on first use and never removed.
		/// </summary>
		private Dictionary<int, LdapQueryCounters> queryCounts { get; } = new Dictionary<int, LdapQueryCounters>();



		protected TesterBase(IAdDataAccessProvider adDataAccess, IAdAccessIssueStatusReporter ldapObjectSkipper, Func<IStopwatch> stopwatchFactory, ITaskFactory taskFactory, IWmiQueryProvider wmiQueryProvider)

		{
			AdDataAccess = adDataAccess;
			LdapObjectSkipper = ldapObjectSkipper;
			StopwatchFactory = stopwatchFactory;
			TaskFactory = taskFactory;
			WmiQueryProvider = wmiQueryProvider;
		}



		protected IAdDataAccessProvider AdDataAccess { get; }
		protected IAdAccessIssueStatusReporter LdapObjectSkipper { get; }
		protected Func<IStopwatch> StopwatchFactory { get; }
		protected ITaskFactory TaskFactory { get; }
		protected IWmiQueryProvider WmiQueryProvider { get; }



		#region Query stat tracking methods

		/// <summary>
		/// Starts the three monitors, which run until cancelToken is cancelled, then blocks five
		/// seconds so the counters have samples before the test starts. First throws
		/// InvalidOperationException if no process named lsass is found.
		/// </summary>
		protected void InitPerfMonitors(CancellationToken cancelToken)
		{
			harnessMonitorTask = StartProcessMonitoringTask(Process.GetCurrentProcess(), testHarnessMetrics, cancelToken);
			lsassMonitorTask = StartProcessMonitoringTask(Process.GetProcessesByName("lsass").First(), lsassMetrics, cancelToken);
			systemMonitorTask = StartMachineMonitoringTask(systemMetrics, cancelToken);

			Console.WriteLine("Pausing 5 seconds to allow perf counters to reach a baseline...");
			Thread.Sleep(TimeSpan.FromSeconds(5));
		}



		protected void DumpProcessMetricsToConsole(IStopwatch overallTimer, int iterations, bool wantStats)
		{
			// Double so the byte divisions below keep fractions: 3,145,728 bytes prints 3.00 MB.
			const double BYTES_PER_MEGABYTE = 1024L * 1024L;

			Console.WriteLine(new string('-', 80));
			// Each monitor checks the token only after a one-second sleep, so this pause gives
			// them time to write their ending values before they are read here.
			Thread.Sleep(1000);
			Console.WriteLine("Overall test duration: " + overallTimer.GetElapsedText());
			// The average is total milliseconds over iterations: 90,000 ms over 3 runs prints 30
			// seconds. iterations must be positive; zero yields a non-finite value that
			// TimeSpan.FromMilliseconds rejects.
			Console.WriteLine("Average test run duration: " + GetElapsedText(TimeSpan.FromMilliseconds(overallTimer.Elapsed.TotalMilliseconds / iterations)));
			Console.WriteLine(new string('-', 80));
			Console.WriteLine("Test Harness Starting physical memory used: " + (testHarnessMetrics.StartingPhysicalMemory / BYTES_PER_MEGABYTE).ToString("F2") + " MB");
			Console.WriteLine("Test Harness Peak physical memory used: " + (testHarnessMetrics.PeakPhysicalMemory / BYTES_PER_MEGABYTE).ToString("F2") + " MB");
			Console.WriteLine("Test Harness Ending physical memory used: " + (testHarnessMetrics.EndingPhysicalMemory / BYTES_PER_MEGABYTE).ToString("F2") + " MB");
			Console.WriteLine("Test Harness Peak CPU %: " + testHarnessMetrics.CpuPeak.ToString("F2") + "%");
			Console.WriteLine("Test Harness Average CPU %: " + testHarnessMetrics.CpuAverage.ToString("F2") + "%");
			Console.WriteLine(new string('-', 80));
			Console.WriteLine("LSASS Starting physical memory used: " + (lsassMetrics.StartingPhysicalMemory / BYTES_PER_MEGABYTE).ToString("F2") + " MB");
			Console.WriteLine("LSASS Peak physical memory used: " + (lsassMetrics.PeakPhysicalMemory / BYTES_PER_MEGABYTE).ToString("F2") + " MB");
			Console.WriteLine("LSASS Ending physical memory used: " + (lsassMetrics.EndingPhysicalMemory / BYTES_PER_MEGABYTE).ToString("F2") + " MB");
			Console.WriteLine("LSASS Peak CPU %: " + lsassMetrics.CpuPeak.ToString("F2") + "%");
			Console.WriteLine("LSASS Average CPU %: " + lsassMetrics.CpuAverage.ToString("F2") + "%");
			Console.WriteLine(new string('-', 80));

			// In-use memory as a share of installed RAM: 4 GB in use of 16 GB prints 25.00%.
			// TotalPhysicalMemory is queried again for each of the three lines.
			var percentage = (systemMetrics.StartingPhysicalMemory * 100.0) / (long)WmiQueryProvider.TotalPhysicalMemory();
			Console.WriteLine("System-wide Starting physical memory used: " + (systemMetrics.StartingPhysicalMemory / BYTES_PER_MEGABYTE).ToString("F2") + " MB (" + percentage.ToString("F2") + "%)");

			percentage = (systemMetrics.PeakPhysicalMemory * 100.0) / (long)WmiQueryProvider.TotalPhysicalMemory();
			Console.WriteLine("System-wide Peak physical memory used: " + (systemMetrics.PeakPhysicalMemory / BYTES_PER_MEGABYTE).ToString("F2") + " MB (" + percentage.ToString("F2") + "%)");

			percentage = (systemMetrics.EndingPhysicalMemory * 100.0) / (long)WmiQueryProvider.TotalPhysicalMemory();
			Console.WriteLine("System-wide Ending physical memory used: " + (systemMetrics.EndingPhysicalMemory / BYTES_PER_MEGABYTE).ToString("F2") + " MB (" + percentage.ToString("F2") + "%)");

			Console.WriteLine("System-wide Peak CPU %: " + systemMetrics.CpuPeak.ToString("F2") + "%");
			Console.WriteLine("System-wide Average CPU %: " + systemMetrics.CpuAverage.ToString("F2") + "%");
			Console.WriteLine(new string('-', 80));

			if (wantStats)
			{
				// Explains the asterisk that DumpLdapQueryStats appends to each per-thread total.
				Console.WriteLine("* The LDAP server only reports query processing time in a linear fashion. Some queries may overlap, and the total can exceed the actual test duration.");
			}
		}



		/// <summary>
		/// Call after cancelling the token given to InitPerfMonitors, since the tasks loop until
		/// then.
		/// </summary>
		protected void WaitForPerfMonitorCompletion()
		{
			TaskHelpers.WhenAllTasksComplete(new[] { harnessMonitorTask, lsassMonitorTask, systemMonitorTask });
		}



		/// <summary>
		/// Samples one process once a second until cancellation; the task owns process and disposes
		/// it on exit. CPU readings go into a window, and once the window is five minutes old its
		/// mean moves to cpuRunningAverages and a new window starts. CpuAverage is the unweighted
		/// mean of those window means plus the last partial window, so windows of 40 and 20 and a
		/// partial 10 give 23.33; with no samples it is 0.
		/// </summary>
		private ITask StartProcessMonitoringTask(Process process, ProcessMetrics metrics, CancellationToken cancelToken)

		{
			void Inner()
			{
				metrics.PeakPhysicalMemory = 0;
				metrics.CpuPeak = 0.0f;
				metrics.CpuAverage = 0.0f;

				var cpuRunningAverages = new List<float>();
				var cpuTimeWindow = new List<float>();
				DateTime cpuTimeWindowStartPoint = DateTime.Now;

				using (process)
				{
					// Refresh drops cached process data so WorkingSet64 is current.
					process.Refresh();
					using (var cpuPerfCounter = new PerformanceCounter("Process", "% Processor Time", process.ProcessName))
					{
						metrics.StartingPhysicalMemory = metrics.PeakPhysicalMemory = process.WorkingSet64;
						while (!cancelToken.IsCancellationRequested)
						{
							Thread.Sleep(1000);
							float temp = cpuPerfCounter.NextValue();
							// The per-process counter sums over all cores, so it is divided by
							// core count and clamped to 0..100: a reading of 350 on 4 cores gives
							// 87.5.
							float normedCpu = Math.Min(100, Math.Max(0, temp / Environment.ProcessorCount));
							if (normedCpu > metrics.CpuPeak)
							{
								metrics.CpuPeak = normedCpu;
							}

							if ((DateTime.Now - cpuTimeWindowStartPoint).TotalMinutes >= 5.0)
							{
								cpuRunningAverages.Add(cpuTimeWindow.Average());
								cpuTimeWindow.Clear();
								cpuTimeWindowStartPoint = DateTime.Now;
							}
							else
							{
								cpuTimeWindow.Add(normedCpu);
							}

							process.Refresh();
							if (process.WorkingSet64 > metrics.PeakPhysicalMemory)
							{
								metrics.PeakPhysicalMemory = process.WorkingSet64;
							}
						}

						if (cpuTimeWindow.Any())
						{
							cpuRunningAverages.Add(cpuTimeWindow.Average());
						}

						if (cpuRunningAverages.Count == 0)
						{
							cpuRunningAverages.Add(0.0f);
						}

						metrics.CpuAverage = cpuRunningAverages.Average();
						metrics.EndingPhysicalMemory = process.WorkingSet64;
					}
				}
			}

			return TaskFactory.Run(Inner);
		}



		/// <summary>
		/// Same sampling and windowed averaging as StartProcessMonitoringTask, but for the whole
		/// machine: CPU comes from the _Total processor instance, which is only clamped, and memory
		/// is installed RAM minus the Available Bytes counter, that is, memory in use.
		/// </summary>
		private ITask StartMachineMonitoringTask(ProcessMetrics metrics, CancellationToken cancelToken)

		{
			void Inner()
			{
				metrics.PeakPhysicalMemory = 0;
				metrics.CpuPeak = 0.0f;
				metrics.CpuAverage = 0.0f;

				var cpuRunningAverages = new List<float>();
				var cpuTimeWindow = new List<float>();
				DateTime cpuTimeWindowStartPoint = DateTime.Now;

				UInt64 totalPhysicalMemory = WmiQueryProvider.TotalPhysicalMemory();

				using (var memPerfCounter = new PerformanceCounter("Memory", "Available Bytes"))
				using (var cpuPerfCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
				{
					// 16 GB installed with 12 GB available stores 4 GB as both the starting and
					// the peak value.
					float availMemory = totalPhysicalMemory - memPerfCounter.NextValue();
					metrics.StartingPhysicalMemory = metrics.PeakPhysicalMemory = Convert.ToInt64(availMemory);

					while (!cancelToken.IsCancellationRequested)
					{
						Thread.Sleep(1000);
						float temp = cpuPerfCounter.NextValue();
						float normedCpu = Math.Min(100, Math.Max(0, temp));
						if (normedCpu > metrics.CpuPeak)
						{
							metrics.CpuPeak = normedCpu;
						}

						if ((DateTime.Now - cpuTimeWindowStartPoint).TotalMinutes >= 5.0)
						{
							cpuRunningAverages.Add(cpuTimeWindow.Average());
							cpuTimeWindow.Clear();
							cpuTimeWindowStartPoint = DateTime.Now;
						}
						else
						{
							cpuTimeWindow.Add(normedCpu);
						}

						availMemory = totalPhysicalMemory - memPerfCounter.NextValue();
						if (availMemory > metrics.PeakPhysicalMemory)
						{
							metrics.PeakPhysicalMemory = Convert.ToInt64(availMemory);
						}
					}

					if (cpuTimeWindow.Any())
					{
						cpuRunningAverages.Add(cpuTimeWindow.Average());
					}

					if (cpuRunningAverages.Count == 0)
					{
						cpuRunningAverages.Add(0.0f);
					}

					metrics.CpuAverage = cpuRunningAverages.Average();
					availMemory = totalPhysicalMemory - memPerfCounter.NextValue();
					metrics.EndingPhysicalMemory = Convert.ToInt64(availMemory);
				}
			}

			return TaskFactory.Run(Inner);
		}



		/// <summary>
		/// Zeroes only the calling thread's counters; other threads keep theirs.
		/// </summary>
		protected void ResetQueryStats()
		{
			lock (syncObj)
			{
				LdapQueryCounters current = GetQueryCountersForCurrentThread();
				current.TotalQueryCount = 0;
				current.TotalQueryServerTimeMs = 0;
			}
		}



		/// <summary>
		/// Prints the calling thread's totals, prefixed with its managed thread id, so it reports
		/// the searches counted against that thread.
		/// </summary>
		protected void DumpLdapQueryStats(bool wantStats)
		{
			if (wantStats)
			{
				lock (syncObj)
				{
					LdapQueryCounters current = GetQueryCountersForCurrentThread();
					var elapsed = TimeSpan.FromMilliseconds(current.TotalQueryServerTimeMs);
					Console.WriteLine($"[{Thread.CurrentThread.ManagedThreadId}] LDAP server spent {GetElapsedText(elapsed)} executing a total of {current.TotalQueryCount} queries*");
				}
			}
			else
			{
				Console.WriteLine($"[{Thread.CurrentThread.ManagedThreadId}] NOTE: The LDAP server metrics not output because --stats was not specified.");
			}
		}



		/// <summary>
		/// Handler for the data-access search event: counts the query against the thread that
		/// raises the event, adds the Total call time (in ms) stat when present, and sets
		/// DoNotLogStats on searches not flagged expensive or inefficient.
		/// </summary>
		protected void AdDataAccessOnLdapSearchWithStatsExecuted(object sender, AdSearchStatsEventArgs e)
		{
			lock (syncObj)
			{
				LdapQueryCounters current = GetQueryCountersForCurrentThread();
				current.TotalQueryCount++;

				if (e.Stats.TryGetValue("Total call time (in ms)", out var statValue))
				{
					current.TotalQueryServerTimeMs += statValue.NumericValue;
				}

				if (!e.IsExpensiveOrInefficient)
				{
					e.DoNotLogStats = true;
				}
			}
		}



		/// <summary>
		/// Monitor locks are re-entrant, so callers that already hold syncObj can call this; the
		/// lock here also protects the dictionary when it is called alone.
		/// </summary>
		private LdapQueryCounters GetQueryCountersForCurrentThread()
		{
			lock (syncObj)
			{
				int tid = Thread.CurrentThread.ManagedThreadId;
				if (!queryCounts.TryGetValue(tid, out LdapQueryCounters counters))
				{
					counters = new LdapQueryCounters();
					queryCounts.Add(tid, counters);
				}
				return counters;
			}
		}



		/// <summary>
		/// Uses the Hours, Minutes, Seconds and Milliseconds components: 1 h 2 min 3.456 s gives 1
		/// hour(s), 2 minute(s), 3 seconds, and 456 milliseconds.
		/// </summary>
		private string GetElapsedText(TimeSpan elapsed)
		{
			return $"{Tts(elapsed.Hours)} hour(s), {Tts(elapsed.Minutes)} minute(s), {Tts(elapsed.Seconds)} seconds, and {elapsed.Milliseconds} milliseconds";
		}



		/// <summary>
		/// Truncates before converting so Convert.ToInt32 does not round: 2.9 gives 2.
		/// </summary>
		private string Tts(double value)
		{
			return Convert.ToInt32(Math.Truncate(value)).ToString();
		}

		#endregion Query stat tracking methods


		#region Inner Classes

		/// <summary>
		/// Mutable per-thread totals, changed only while syncObj is held.
		/// </summary>
		private class LdapQueryCounters
		{
			public uint TotalQueryCount;
			public uint TotalQueryServerTimeMs;
		}

		#endregion Inner Classes
	}
}
