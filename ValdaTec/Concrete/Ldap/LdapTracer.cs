/*
 * Runs a Windows LDAP client event trace around work in this process. Start registers a
 * per-executable key under the ldap Tracing registry key, starts a logman session writing an ETL
 * file to the logs folder, and starts a thread that stops the trace when the timeout elapses. Stop
 * and that timeout both end in PerformStop, which stops the session, converts the ETL to text with
 * netsh and deletes the key. syncObj guards all shared state. While traceRunning is set, Start
 * does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.Ldap;
using ValdaTec.Models;
using ValdaTec.Models.Ldap;
using ValdaTec.PInvoke.Wldap32;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.Ldap
{
  public class LdapTracer : ILdapTracer
  {
    /// <summary>
    /// Looked up in the current app data folder. If it is missing or unreadable, LoadTraceConfig
    /// rewrites it with defaults.
    /// </summary>
    private const string UseLdapTracingFile = "LDAP-Trace.config";

    /// <summary>
    /// Called once per process execution, so each run gets its own runner and event subscriptions.
    /// </summary>
    private readonly Func<IExternalProcessRunner> externalProcessRunnerFactory;
    private readonly IFileOperations fileOperations;
    private readonly ILoggerService logger;

    /// <summary>
    /// Guards traceRunning, the file names and both token sources against callers and the waiter
    /// thread.
    /// </summary>
    private readonly object syncObj = new object();
    private bool traceRunning;
    private Wldap32Types.LdapTraceFlags traceFlags;
    private string regKeyName;
    private string traceId;
    private string etlFilename;
    private string txtFilename;
    /// <summary>
    /// Cancelled by CancelAfter once the timeout passes. The waiter thread then stops the trace.
    /// </summary>
    private CancellationTokenSource timeoutCancelTokenSource;
    /// <summary>
    /// Cancelled by an explicit Stop, so the waiter thread knows not to stop the trace a second
    /// time.
    /// </summary>
    private CancellationTokenSource immediateCancelTokenSource;

    public LdapTracer(
      Func<IExternalProcessRunner> externalProcessRunnerFactory,
      IFileOperations fileOperations,
      ILoggerService logger)
    {
      this.externalProcessRunnerFactory = externalProcessRunnerFactory;
      this.fileOperations = fileOperations;
      this.logger = logger;
    }

    public void Dispose()
    {
      Stop();
    }

    public LdapTraceConfig LoadTraceConfig()
    {
      var configFile = Path.Combine(Constants.LocalStorage.CurrentAppDataFolder, UseLdapTracingFile);
      
      // if the config file already exists and can be read, return it
      if (fileOperations.FileExists(configFile))
      {
        try
        {
          var configStr = fileOperations.ReadAllText(configFile);
          var config = JsonConvert.DeserializeObject<LdapTraceConfig>(configStr);
          
          return config;
        }
        catch (Exception exc)
        {
          // Execution falls through, and the unreadable file is overwritten with a default config.
          logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.Logging, exc, "Cannot read LDAP tracing config: " + exc.Message);
        }
      }

      // either failed to read, or the file doesn't exist - generate a new default config
      logger.Info(LogEventCategory.LDAP, LogEventFunctionalArea.Logging,"Generating default LDAP tracing config");
      var newConfig = new LdapTraceConfig();

      var json = JsonConvert.SerializeObject(newConfig, Formatting.Indented);
      // Persists the defaults so the next load reads them. Write failures are not caught here.
      fileOperations.WriteAllText(configFile, json);
      
      return newConfig;
    }

    public void Start(Wldap32Types.LdapTraceFlags flags, TimeSpan timeout)
    {
      lock (syncObj)
      {
        // A Start while a trace is active is ignored, including its flags and timeout.
        if (traceRunning) return;

        try
        {
          using (var currentProcess = Process.GetCurrentProcess())
          {
            if (currentProcess.MainModule != null)
            {
              // The key is named after the executable's file name, so app.exe gives
              // ...\Tracing\app.exe.
              regKeyName = @"System\CurrentControlSet\Services\ldap\Tracing\" + Path.GetFileName(currentProcess.MainModule.FileName);
            
              if (EnsureRegKeyExists())
              {
                traceFlags = flags;
                // The ETL and text files share this name and differ only by extension. Logman also
                // uses it as the session name.
                traceId    = $"e4ad_ldap_trace_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
                etlFilename = Path.Combine(logger.LogsPath, $"{traceId}.etl");
                txtFilename = Path.Combine(logger.LogsPath, $"{traceId}.txt");

                timeoutCancelTokenSource = new CancellationTokenSource();
                immediateCancelTokenSource = new CancellationTokenSource();
                
                ExecStartTrace();
              
                // setup timeout
                timeoutCancelTokenSource.CancelAfter(timeout);
                // Set only after logman was launched. If anything earlier throws, the catch logs
                // it and no trace counts as running.
                traceRunning = true;
              
                // start waiting thread to detect hitting the timeout
                StartTimeoutWaiter(timeoutCancelTokenSource.Token, immediateCancelTokenSource.Token);
              }
            }
          }
        }
        catch (Exception exc)
        {
          logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.Logging, exc, "Failed to start LDAP tracing session: " + exc.Message);
        }
      }
    }

    public void Stop()
    {
      lock (syncObj)
      {
        // only cancel if already running (InProcess check mode will have started it already to track more requests)
        if (traceRunning)
        {
          logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Logging, "Request immediate cancel of LDAP trace");
          // Cancelling first lets the waiter thread see an immediate cancel and skip its own stop.
          immediateCancelTokenSource?.Cancel();
          // Re-entering syncObj inside PerformStop works because lock is reentrant on the same
          // thread.
          PerformStop();
        }
      }
    }

    public T ExecWithTracing<T>(Wldap32Types.LdapTraceFlags flags, TimeSpan timeout, Func<T> func)
    {
      // If a trace is already running, this call adds no new trace, and the finally below still
      // stops the running one.
      Start(flags, timeout);
      
      try
      {
        return func();
      }
      finally
      {
        Stop();
      }
    }

    public void ExecWithTracing(Wldap32Types.LdapTraceFlags flags, TimeSpan timeout, Action action)
    {
      // Wraps the action so it can reuse the generic overload's Start/Stop handling.
      ExecWithTracing(flags, timeout, () =>
      {
        action();
        return (object)null;
      });
    }

    private void StartTimeoutWaiter(CancellationToken timeoutCancelToken, CancellationToken immediateCancelToken)
    {
      // while the time hasn't elapsed yet, sleep
      var waiterThread = new Thread(() =>
      {
        // Polls once a second, so either cancellation is noticed up to about a second late.
        while(!immediateCancelToken.IsCancellationRequested && !timeoutCancelToken.IsCancellationRequested)
        {
          Thread.Sleep(1000);
        }
        
        // if was a timeout (not an immediate cancel)
        lock (syncObj)
        {
          // Rechecked under the lock, because Stop may have run between the loop exit and here.
          // Any completed PerformStop clears traceRunning.
          if (traceRunning && !immediateCancelToken.IsCancellationRequested)
          {
            logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Logging, "Request timeout cancel of LDAP trace");
            PerformStop();
          }
        }
      });
      
      waiterThread.Start();
    }

    private void PerformStop()
    {
      // this lock shouldn't be necessary, but the cost of a redundant ETL file read and extra log messages should it somehow happen are low enough 
      // that we can't afford the performance implecations of the AutoResetEvent switching threads we normally would to protect this
      // (since it's likely to be a tight loop of in process requests and pre-authentication messages that would be common)
      lock (syncObj)
      {
        // (redudant second check now that we're inside the serializer, to prevent cancel getting called twice and returning bad data from 
        // the earlier call)
        if (!traceRunning) return;

        try
        {
          logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Logging,"Stopping LDAP trace");
          // The session is stopped before netsh converts the ETL, and the key is removed last. If
          // one step throws, the later ones are skipped.
          ExecStopTrace();
          ExecConvertTraceOutput();
          RemoveRegKey();
        }
        catch (Exception exc)
        {
          logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.Logging, exc, "Failed to stop LDAP tracing session: " + exc.Message);
        }
        finally
        {
          // Cancelling both sources makes a still-polling waiter thread leave its loop. Nulling
          // them lets the next Start create fresh ones.
          timeoutCancelTokenSource.Cancel();
          timeoutCancelTokenSource?.Dispose();
          timeoutCancelTokenSource = null;

          immediateCancelTokenSource.Cancel();
          immediateCancelTokenSource?.Dispose();
          immediateCancelTokenSource = null;
          
          // Cleared even when stopping failed, so a later Start can begin a new trace.
          traceRunning = false;
        }
      }
    }

    private bool EnsureRegKeyExists()
    {
      // CreateSubKey opens the key if it exists or creates it. The handle only confirms the key
      // exists, so it is disposed at once.
      var subKey = Registry.LocalMachine.CreateSubKey(regKeyName);
      
      if (subKey != null)
      {
        subKey.Dispose();
        return true;
      }

      return false;
    }

    private void RemoveRegKey()
    {
      // Deletes the key and all its subkeys. An exception here is caught and logged by
      // PerformStop.
      Registry.LocalMachine.DeleteSubKeyTree(regKeyName);
    }

    private void ExecStartTrace()
    {
      // Provider flags are written in hex, with level 0xff. The session uses 16 buffers of 1024 KB
      // and a circular file capped at 4096 MB. -ets starts it at once.
      ExecProcess("logman.exe", $"create trace \"{traceId}\" -ow -o \"{etlFilename}\" " +
        $"-p \"Microsoft-Windows-LDAP-Client\" 0x{traceFlags:x} 0xff -nb 16 16 -bs 1024 " +
        "-mode Circular -f bincirc -max 4096 -ets");
    }

    private void ExecStopTrace()
    {
      // Stops the session by the same traceId, which closes the ETL file before it is converted.
      ExecProcess("logman.exe", $"stop \"{traceId}\" -ets");
    }

    private void ExecConvertTraceOutput()
    {
      // use netsh to convert the ETL to a text file
      ExecProcess("netsh.exe", $"trace convert input=\"{etlFilename}\" output=\"{txtFilename}\" report=no");
    }

    private void ExecProcess(string target, string args)
    {
      // Output and error lines are written to the log as they arrive.
      var externalProcessRunner = externalProcessRunnerFactory();

      externalProcessRunner.OnOutputData += OutputData;
      externalProcessRunner.OnErrorData += ErrorData;

      logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Logging, $"EXECUTE PROCESS: [{target} {args}]");

      try
      {
        // The exit code is only logged, so a failing tool does not throw here. The run cannot be
        // cancelled.
        int result = externalProcessRunner.Execute(target, args, CancellationToken.None);
        logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Logging, $"[{target}]: EXIT CODE: {result}");
      }
      finally
      {
        // Unsubscribing the local handlers means the runner holds no references to this call once
        // it returns.
        externalProcessRunner.OnOutputData -= OutputData;
        externalProcessRunner.OnErrorData -= ErrorData;
      }
      
      // local methods
      
      void OutputData(object sender, DataReceivedEventArgs e)
      {
        // Blank stdout lines are dropped. Other lines are logged at Debug, tagged with the tool
        // name.
        if (!string.IsNullOrWhiteSpace(e.Data)) logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Logging, $"[{target}]: {e.Data}");
      }

      void ErrorData(object sender, DataReceivedEventArgs e)
      {
        // Stderr lines go to the log at Error level.
        if (!string.IsNullOrWhiteSpace(e.Data)) logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.Logging, $"[{target}]: {e.Data}");
      }
    }
  }
}
