/*
 * Runs the repadmin command-line tool to force directory replication, at most once per 60 seconds
 * unless the caller bypasses the throttle. A lock serializes calls and guards the shared last-run
 * timestamp. Each call gets a fresh process runner from the factory, attaches a handler to its
 * output and error events, detaches it in a finally block, and maps the exit code or any exception
 * to a result value.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using System;
using System.Diagnostics;
using System.Threading;

namespace ValdaTec.Concrete
{
  public class ReplicationExecutor : IReplicationExecutor
  {
    private readonly IDateTimeProvider dateTimeProvider;
    private readonly ILoggerService logger;
    private readonly Func<IExternalProcessRunner> processRunnerFactory;
    /// <summary>
    /// Starts at DateTime.MinValue so the first call is never throttled.
    /// </summary>
    private DateTime lastRunTime;
    private readonly object syncObject = new object();

    public ReplicationExecutor(
      IDateTimeProvider dateTimeProvider, 
      ILoggerService logger,
      Func<IExternalProcessRunner> processRunnerFactory)
    {
      this.dateTimeProvider = dateTimeProvider;
      this.logger = logger;
      this.processRunnerFactory = processRunnerFactory;
      this.lastRunTime = DateTime.MinValue;
    }

    public ForceReplicationResult ForceReplication(CancellationToken cancelToken, ReplicationDirection direction, bool bypassThrottle = false)
    {
      lock (syncObject)
      {
        // With a last run at 10:00:00, a call at 10:00:59 gives 59 seconds and is throttled, while
        // one at 10:01:00 runs.
        if (bypassThrottle || (dateTimeProvider.Now - lastRunTime).TotalSeconds >= 60)
        {
          try
          {
            // This is stamped before the tool runs, so a failed or thrown run still starts the
            // 60-second window.
            lastRunTime = dateTimeProvider.Now;

            var runner = processRunnerFactory();
            runner.OnOutputData += Runner_OnOutputData;
            runner.OnErrorData += Runner_OnOutputData;

            try
            {
              logger.Debug("Running repadmin to force replication...");
              var remote = direction == ReplicationDirection.Push ? "AdeP" : "Ade";
              var exitCode = runner.Execute("repadmin", $"/syncall /{remote}", cancelToken);
              logger.Info($"Repadmin exit code: {exitCode}");

              // Only exit code zero counts as success.
              return exitCode == 0 ? ForceReplicationResult.Succeeded : ForceReplicationResult.Failed;
            }
            finally
            {
              runner.OnOutputData -= Runner_OnOutputData;
              runner.OnErrorData -= Runner_OnOutputData;
            }
          }
          catch (Exception ex)
          {
            logger.Error(ex, "Failed to execute repadmin: " + ex.Message);
            return ForceReplicationResult.FailedWithException;
          }
        }

        else
        {
          return ForceReplicationResult.Throttled;
        }
      }
    }

    private void Runner_OnOutputData(object sender, DataReceivedEventArgs e)
    {

    }
  }
}
