/*
 * Gathers logging options through chained calls and turns them into a Serilog LoggerConfiguration
 * in Build. Build reads the JSON logging config file once to choose a starting minimum level and
 * places it in a LoggingLevelSwitch that controls the whole pipeline. It adds the relay sink
 * outside any async wrapper, then adds the console, file and event log sinks either directly or
 * inside an async wrapper. Finally it asks the verbosity manager to start watching the config
 * file. The builder keeps the manager only until either object is disposed, after which Build
 * skips that step.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.Logging;
using Newtonsoft.Json;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using ILogger = Serilog.ILogger;
using LogEventLevel = Serilog.Events.LogEventLevel;

namespace ValdaTec.Concrete.Logging.Serilog
{
  public class SerilogLoggerConfigurationBuilder : ILoggerConfigurationBuilder, ISerilogConfigurationHelper
  {
    private const string OutputTemplate =
      "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u}] {Message:lj}{NewLine}{Exception}";

    private const string JsonOnlyOutputTemplate = "{Message:lj}{NewLine}";

    //Custom format with encapsulating double brackets for sending JSON log entries to Automation Server -- For Future Development
    private const string AutomationJsonOutputTemplate =
      "[[{Timestamp:yyyy-MM-ddTHH:mm:ss.fff}]] [[{Message:lj}]]{NewLine}";

    /// <summary>
    /// Build adds sinks to this one instance and returns it, and the option flags are read during
    /// Build, so options must be set before calling it.
    /// </summary>
    private readonly LoggerConfiguration config = new LoggerConfiguration();
    private readonly IFileOperations fileOperations;
    private readonly IMachinePersistentSettings machinePersistentSettings;
    /// <summary>
    /// The folder used by every file sink; SetBaseFolder replaces it and LogsPath reports it.
    /// </summary>
    private string basePath = Constants.LocalStorage.LogsFolder;
    private ILogVerbosityManager verbosityManager;
    private LoggingLevelSwitch loggingLevelSwitch;
    private bool useDebugLog;
    private bool useWinEventLog;
    private bool useAuditLog;
    private bool useAutomationLog;
    private bool useEventRelay;
    private bool multiProcessFiles;
    private bool watchForConfigChanges;
    private bool useAsyncLogging;
    private bool useConsoleLog;

    public SerilogLoggerConfigurationBuilder(IFileOperations fileOperations,
      IMachinePersistentSettings machinePersistentSettings, ILogVerbosityManager verbosityManager)
    {
      this.fileOperations = fileOperations;
      this.machinePersistentSettings = machinePersistentSettings;
      this.verbosityManager = verbosityManager;
      // Subscribing lets the builder drop its reference when the manager is disposed first.
      this.verbosityManager.Disposing += VerbosityManagerOnDisposing;
    }

    public string LogsPath => basePath;

    public LoggingLevelSwitch LevelSwitch => loggingLevelSwitch;
    public bool AuditLogEnabled => useAuditLog;
    public bool AutomationLogEnabled => useAutomationLog;

    public ILoggerConfigurationBuilder SetBaseFolder(string path)
    {
      basePath = path;
      return this;
    }

    public ILoggerConfigurationBuilder UseMultiProcessLogFiles()
    {
      multiProcessFiles = true;
      return this;
    }

    public ILoggerConfigurationBuilder UseAsyncLogging()
    {
      useAsyncLogging = true;
      return this;
    }

    public ILoggerConfigurationBuilder ConfigureTextDebugLog()
    {
      useDebugLog = true;
      return this;
    }

    public ILoggerConfigurationBuilder ConfigureWindowsEventLog()
    {
      useWinEventLog = true;
      return this;
    }

    public ILoggerConfigurationBuilder ConfigureJsonAuditLog()
    {
      useAuditLog = true;
      return this;
    }

    public ILoggerConfigurationBuilder ConfigureAutomationLog()
    {
      // Enabled only when TestingMode includes UseDevEndpoint; otherwise the call sets the flag to
      // false, even if it was true before.
      useAutomationLog = machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.UseDevEndpoint);
      return this;
    }

    public ILoggerConfigurationBuilder ConfigureConsoleLog()
    {
      useConsoleLog = true;
      return this;
    }

    public ILoggerConfigurationBuilder UseEventRelay()
    {
      useEventRelay = true;
      return this;
    }

    public ILoggerConfigurationBuilder WatchForConfigChanges()
    {
      watchForConfigChanges = true;
      return this;
    }

    public void Dispose()
    {
      ReleaseVerbosityManager();
    }

    public LoggerConfiguration Build()
    {
      var logConfig = LoadGarsaviaLoggingConfig();
      // Example: Minimal maps to Information, so Debug and Verbose events are dropped. Any
      // unrecognized value falls back to Debug, the same as Normal.
      var loggingLevel = logConfig.Verbosity switch
      {
        LogVerbosity.Minimal => global::Serilog.Events.LogEventLevel.Information,
        LogVerbosity.Normal => global::Serilog.Events.LogEventLevel.Debug,
        LogVerbosity.Diagnostic => global::Serilog.Events.LogEventLevel.Verbose,
        _ => global::Serilog.Events.LogEventLevel.Debug
      };
      // Kept in a field so LevelSwitch can expose it for changing the level after the logger is
      // built.
      loggingLevelSwitch = new LoggingLevelSwitch(loggingLevel);

      config.MinimumLevel.ControlledBy(loggingLevelSwitch);
      // The relay sink is added to the outer configuration, so it receives events directly even
      // when the other sinks are wrapped in Async.
      if (useEventRelay) config.WriteTo.Sink(new LogEventRelaySink());
      if (useAsyncLogging) config.WriteTo.Async(ls => this.ConfigureSinks(ls));
      else ConfigureSinks(config.WriteTo);

      // Uses a null-conditional call because the manager reference is cleared once either object
      // is disposed.
      if (watchForConfigChanges) verbosityManager?.WatchForConfigChanges();

      return config;
    }

    private GarsaviaLoggingConfig LoadGarsaviaLoggingConfig()
    {
      // when in RDP mode we are just logging, so don't worry about verbosity
      if (useEventRelay) return new GarsaviaLoggingConfig() {Verbosity = LogVerbosity.Diagnostic};

      try
      {
        if (fileOperations.FileExists(Constants.LocalStorage.LoggingConfigFile))
        {
          var configJson = fileOperations.ReadAllText(Constants.LocalStorage.LoggingConfigFile);
          var loadedConfig = JsonConvert.DeserializeObject<GarsaviaLoggingConfig>(configJson, JsonHelpers.GetSerializerSettings());
          if (loadedConfig != null) return loadedConfig;
        }
      }
      catch (Exception)
      {
      }

      return new GarsaviaLoggingConfig() {Verbosity = Constants.DefaultLogVerbosity};
    }

    private void VerbosityManagerOnDisposing(object sender, EventArgs e)
    {
      ReleaseVerbosityManager();
    }

    private void ReleaseVerbosityManager()
    {
      if (verbosityManager != null)
      {
        // Unhooking and clearing the reference makes release idempotent, so it does no harm
        // whether Dispose, the manager's Disposing, or both run first.
        verbosityManager.Disposing -= VerbosityManagerOnDisposing;
        verbosityManager = null;
      }
    }

    private void ConfigureSinks(LoggerSinkConfiguration writeTo)
    {
      // The console sink has Debug as its own floor and also follows the shared switch, so it
      // never shows Verbose events even when the switch allows them.
      if (useConsoleLog) writeTo.Console(global::Serilog.Events.LogEventLevel.Debug, OutputTemplate,
        formatProvider: CultureInfo.InvariantCulture, levelSwitch: loggingLevelSwitch);
      // The debug text log takes every event except audit and automation ones. With a daily roll,
      // the file sink inserts the date into the _.log name, giving the app name, an underscore and
      // eight date digits, which is the form the archiver matches. 1073741824 bytes is 1 GiB; a
      // larger day rolls to a suffixed file, and the sink itself keeps at most 31 files.
      if (useDebugLog) writeTo
        .Logger(lc => lc
          .Filter
          .ByExcluding(f => f.Properties.ContainsKey("AuditEventData") || f.Properties.ContainsKey("AutomationEventData"))
          .WriteTo
          .File(
            Path.Combine(basePath,
              Constants.CurrentAppName + "_.log"),
            global::Serilog.Events.LogEventLevel.Verbose,
            OutputTemplate,
            formatProvider: CultureInfo.InvariantCulture,
            fileSizeLimitBytes: 1073741824,
            shared: multiProcessFiles,
            rollingInterval: RollingInterval.Day,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 31,
            encoding: Encoding.UTF8
          )
        );
      // The audit log keeps only events with AuditEventData at Information or above, and writes
      // just the rendered message and a newline per event.
      if (useAuditLog) writeTo
        .Logger(lc => lc
          .Filter
          .ByIncludingOnly(f => f.Properties.ContainsKey("AuditEventData"))
          .WriteTo
          .File(
            Path.Combine(basePath,
              Constants.CurrentAppName + "_.json"),
            global::Serilog.Events.LogEventLevel.Information,
            JsonOnlyOutputTemplate,
            formatProvider: CultureInfo.InvariantCulture,
            fileSizeLimitBytes: 1073741824,
            shared: multiProcessFiles,
            rollingInterval: RollingInterval.Day,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 31,
            encoding: Encoding.UTF8
          )
        );
      // The automation log keeps only AutomationEventData events, wrapping the timestamp and the
      // message each in double brackets.
      if (useAutomationLog) writeTo
        .Logger(lc => lc
          .Filter
          .ByIncludingOnly(f => f.Properties.ContainsKey("AutomationEventData"))
          .WriteTo
          .File(
            Path.Combine(basePath, Constants.CurrentAppName + "_automation_.log"),
            global::Serilog.Events.LogEventLevel.Verbose,
            AutomationJsonOutputTemplate,
            formatProvider: CultureInfo.InvariantCulture,
            fileSizeLimitBytes: 1073741824,
            shared: multiProcessFiles,
            rollingInterval: RollingInterval.Day,
            rollOnFileSizeLimit: true,
            retainedFileCountLimit: 31,
            encoding: Encoding.UTF8
          )
        );
      // Only Fatal events reach the Windows event log, under the app name as source in the
      // Application log; manageEventSource lets the sink create that source if it does not exist.
      if (useWinEventLog) writeTo.EventLog(Constants.CurrentAppName, "Application", Environment.MachineName,
        manageEventSource: true, outputTemplate: OutputTemplate, formatProvider: CultureInfo.InvariantCulture,
        restrictedToMinimumLevel: global::Serilog.Events.LogEventLevel.Fatal);
    }
  }
}
