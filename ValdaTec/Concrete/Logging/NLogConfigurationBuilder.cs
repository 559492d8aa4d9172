/*
 * Builds one NLog LoggingConfiguration through chained calls: the constructor seeds the shared
 * config with an appName variable and a default log folder, each Configure method adds a target
 * and a named logging rule to it, and Build hands back that same object. The text debug log's
 * minimum level comes from a JSON settings file, which falls back to Normal verbosity when the
 * file is missing or unreadable. After WatchForConfigChanges, edits to that file retune the
 * "debug" rule on LogManager's active configuration, and the outcome is reported through the
 * ConfigurationChanged and Error events. SetBaseFolder only affects Configure calls made after it,
 * because each one reads baseLogFolder when it runs.
 */
using System;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.Events;
using ValdaTec.Models.Logging;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets.Wrappers;

namespace ValdaTec.Concrete.Logging
{
    public class NLogConfigurationBuilder : INLogConfigurationBuilder, IDisposable
    {
        #region Fields
        private readonly IFileOperations fileOperations;
        private readonly IMachinePersistentSettings machinePersistentSettings;
        private readonly Func<IFileSystemWatcher> fileSystemWatcherFactory;
        private readonly IWaitService waitService;

        /// <summary>
        /// Every Configure method adds to this one instance, and Build returns it as is, so any
        /// Configure call made after Build still changes it.
        /// </summary>
        private readonly LoggingConfiguration config;
        private string baseLogFolder;
        /// <summary>
        /// Stays null until WatchForConfigChanges runs; Dispose checks for that.
        /// </summary>
        private IFileSystemWatcher configWatcher;
        #endregion

        public NLogConfigurationBuilder(IFileOperations fileOperations, IMachinePersistentSettings machinePersistentSettings, Func<IFileSystemWatcher> fileSystemWatcherFactory, IWaitService waitService)
        {
            this.fileOperations = fileOperations;
            this.machinePersistentSettings = machinePersistentSettings;
            this.fileSystemWatcherFactory = fileSystemWatcherFactory;
            this.waitService = waitService;

            config = new LoggingConfiguration();
            // File names below use ${var:appName}, so this variable has to be registered before
            // any target writes.
            config.Variables.Add("appName", Constants.CurrentAppName);
            baseLogFolder = Constants.LocalStorage.LogsFolder;
        }

        public void Dispose()
        {
            if(configWatcher != null)
            {
                configWatcher.FileChanged -= OnFileWatcherOnFileChanged;
                configWatcher.Dispose();
            }
        }

        public INLogConfigurationBuilder SetBaseFolder(string path)
        {
            baseLogFolder = path;
            return this;
        }

        public INLogConfigurationBuilder ConfigureTextDebugLog()
        {
            LogLevel currentLogLevel;
            // Maps verbosity to the lowest enabled level: Minimal gives Info, Normal gives Debug,
            // Diagnostic gives Trace, and any other value gives Debug. For example, Minimal lets
            // Info, Warn, Error and Fatal through.
            switch(LoadGarsaviaLoggingConfig().Verbosity)
            {
                case LogVerbosity.Minimal:
                    currentLogLevel = LogLevel.Info;
                    break;
                case LogVerbosity.Normal:
                    currentLogLevel = LogLevel.Debug;
                    break;
                case LogVerbosity.Diagnostic:
                    currentLogLevel = LogLevel.Trace;
                    break;
                default:
                    currentLogLevel = LogLevel.Debug;
                    break;
            }

            var textFile = new NLog.Targets.FileTarget("TextDebugLogFile");
            // Produces one file per local date in the base folder, named from the appName
            // variable.
            textFile.FileName = System.IO.Path.Combine(baseLogFolder, "${var:appName}_${date:format=yyyy-MM-dd}.log");
            // The file is opened and closed for each write instead of being held open between
            // writes.
            textFile.KeepFileOpen = false;
            // The line holds the local time with its offset, the thread id, the upper-case level
            // and the message. The exception text is added on a new line only when the event
            // carries one.
            textFile.Layout = "${date:universalTime=false:format=yyyy-MM-dd HH\\:mm\\:ss.ffffK} ${threadid}- ${level:uppercase=true}: ${message}"
                                +"${onexception:${newline}EXCEPTION: ${exception:format=ToString}}";

            config.AddTarget(textFile);

            // The plain target is registered, but the rule points at this wrapper, so writes are
            // queued and done off the calling thread.
            var async = new AsyncTargetWrapper("AsyncTextDebugLogFile", textFile);
            config.AddTarget(async);

            var severityFilterRule = new LoggingRule("debug");
            // Only loggers named exactly "debug" reach this file. The handler below finds this
            // rule by its rule name "debug", so changing the name breaks the runtime level
            // changes.
            severityFilterRule.LoggerNamePattern = "debug";
            severityFilterRule.SetLoggingLevels(currentLogLevel, LogLevel.Fatal);
            severityFilterRule.Targets.Add(async);
            config.LoggingRules.Add(severityFilterRule);

            return this;
        }

        public INLogConfigurationBuilder ConfigureWindowsEventLog()
        {
            var winEvent = new NLog.Targets.EventLogTarget("WindowsEventLog");
            winEvent.Source = Constants.CurrentAppName;
            winEvent.Layout = new SimpleLayout("${message}${newline}${exception:format=ToString}");
            
            config.AddTarget(winEvent);

            var severityFilterRule = new LoggingRule("event");
            severityFilterRule.LoggerNamePattern = "event";
            // Only Error and Fatal events from the "event" logger reach the Windows event log.
            severityFilterRule.SetLoggingLevels(LogLevel.Error, LogLevel.Fatal);
            severityFilterRule.Targets.Add(winEvent);
            config.LoggingRules.Add(severityFilterRule);

            return this;
        }

        public INLogConfigurationBuilder ConfigureJsonAuditLog()
        {
            var jsonAuditFile = new NLog.Targets.FileTarget("JSONAuditLogFile");
            jsonAuditFile.FileName = System.IO.Path.Combine(baseLogFolder, "${var:appName}_${date:format=yyyy-MM-dd}.json");
            jsonAuditFile.KeepFileOpen = false;

            // Each record gets fixed time, threadId, level and event fields from this outer
            // layout.
            var layout = new JsonLayout();
            layout.IncludeEventProperties = false;
            layout.Attributes.Add(new JsonAttribute("time","${date:universalTime=false:format=yyyy-MM-dd HH\\:mm\\:ss.ffffK}"));
            layout.Attributes.Add(new JsonAttribute("threadId","${threadid}"));
            layout.Attributes.Add(new JsonAttribute("level","${level:upperCase=true}"));
            layout.Attributes.Add(new JsonAttribute("event","${message}"));

            var eventData = new JsonLayout();
            eventData.IncludeEventProperties = true;
            // The nested layout writes the event's own properties, and the recursion limit caps
            // how deep nested objects are expanded.
            eventData.MaxRecursionLimit = 2;

            var eventDataJson = new JsonAttribute("eventData",eventData);
            // With encoding off, the nested JSON is written as an object rather than as an escaped
            // string.
            eventDataJson.Encode = false;
            layout.Attributes.Add(eventDataJson);

            jsonAuditFile.Layout = layout;

            config.AddTarget(jsonAuditFile);

            var async = new AsyncTargetWrapper("AsyncJSONAuditLogFile", jsonAuditFile);
            config.AddTarget(async);

            var severityFilterRule = new LoggingRule("audit");
            severityFilterRule.LoggerNamePattern = "audit";
            // Audit records are kept from Info upward.
            severityFilterRule.SetLoggingLevels(LogLevel.Info, LogLevel.Fatal);
            severityFilterRule.Targets.Add(async);
            config.LoggingRules.Add(severityFilterRule);

            return this;
        }

        public INLogConfigurationBuilder ConfigureAutomationLog()
        {
            // Without the UseDevEndpoint testing flag this method adds nothing and just returns
            // the builder.
            if (machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.UseDevEndpoint))
            {
                var dest = new NLog.Targets.FileTarget("AutomationEventLogFile");
                dest.FileName = System.IO.Path.Combine(baseLogFolder, "${var:appName}_automation_${date:format=yyyy-MM-dd}.log");
                // Uses a UTC timestamp, unlike the other logs, with the time and the message each
                // wrapped in double brackets.
                dest.Layout = new SimpleLayout("[[${date:universalTime=true:format=yyyy-MM-ddTHH\\:mm\\:ss.fff}]] [[${message}]]");
                dest.KeepFileOpen = false;

                config.AddTarget(dest);

                var async = new AsyncTargetWrapper("AsyncAutomationEventLogFile", dest);
                config.AddTarget(async);

                var severityFilterRule = new LoggingRule("automation");
                severityFilterRule.LoggerNamePattern = "automation";
                severityFilterRule.SetLoggingLevels(LogLevel.Trace, LogLevel.Fatal);
                severityFilterRule.Targets.Add(async);
                config.LoggingRules.Add(severityFilterRule);
            }

            return this;
        }

        public INLogConfigurationBuilder WatchForConfigChanges()
        {
            // The watcher is created outside the try, so even if setup fails it is stored and
            // Dispose still releases it.
            configWatcher = fileSystemWatcherFactory();
            try
            {
                var folder = System.IO.Path.GetDirectoryName(Constants.LocalStorage.LoggingConfigFile);
                // The settings folder is created first, so the watch has a directory to watch even
                // before the settings file exists.
                if(!fileOperations.DirectoryExists(folder))
                {
                    fileOperations.CreateDirectory(folder);
                }

                configWatcher.WatchFileForCreationOrChanges(Constants.LocalStorage.LoggingConfigFile);
                //subscribe to event changes
                configWatcher.FileChanged += OnFileWatcherOnFileChanged;
            }
            catch (Exception ex)
            {
                // Setup failures are not thrown. They are reported as Critical through Error, and
                // the builder stays usable.
                LogError(NLogConfigurationBuilderNotifyTypes.Critical, LogEventCategory.Startup, LogEventFunctionalArea.Logging, ex, "Error occurred while setting up logging config file watcher: " + ex.Message);
            }

            return this;
        }

        public event EventHandler<NLogConfigurationBuilderNotifyEventArgs> ConfigurationChanged;
        public event EventHandler<NLogConfigurationBuilderNotifyEventArgs> Error;

        public LoggingConfiguration Build()
        {
            return config;
        }        

        /// <summary>
        /// Never returns null. A missing file, a read or parse exception, or contents that
        /// deserialize to null all give a Normal-verbosity config.
        /// </summary>
        private GarsaviaLoggingConfig LoadGarsaviaLoggingConfig()
        {
            GarsaviaLoggingConfig ret = null;
            string configContents = null;

            try
            {
                if (fileOperations.FileExists(Constants.LocalStorage.LoggingConfigFile))
                {
                    configContents = fileOperations.ReadAllText(Constants.LocalStorage.LoggingConfigFile);
                    ret = JsonConvert.DeserializeObject<GarsaviaLoggingConfig>(configContents,  JsonHelpers.GetSerializerSettings(Formatting.Indented));
                }
            }
            catch (Exception)
            {
            }

            // default to Normal verbosity
            return ret ?? new GarsaviaLoggingConfig { Verbosity = LogVerbosity.Normal };
        }

        /// <summary>
        /// Reacts to changes of the settings file, and catches every failure so that none escapes
        /// into the watcher.
        /// </summary>
        private void OnFileWatcherOnFileChanged(object sender, FileChangedEventArgs args)
        {
            try
            {
                // Waits one second before reading the file, per the comment, to let the writer
                // release its lock.
                waitService.Wait(TimeSpan.FromSeconds(1)); // Wait for file to release lock.
                // Looks in LogManager's active configuration, not in the builder's own config, so
                // the built config must have been applied there. Single throws if there are zero
                // or several rules named "debug", for example when ConfigureTextDebugLog ran
                // twice, and the catch below reports that.
                var loggingRule = LogManager.Configuration.LoggingRules.Single(x => x.RuleName == "debug");

                var config = LoadGarsaviaLoggingConfig();
                // Only Trace and Debug are toggled here; the other levels keep what the rule was
                // built with. Minimal turns both off, Normal keeps Debug and drops Trace, and
                // Diagnostic turns both on. Any other value leaves the rule unchanged but still
                // reports a change.
                switch (config.Verbosity)
                {
                    case LogVerbosity.Minimal:
                        loggingRule.DisableLoggingForLevels(LogLevel.Trace, LogLevel.Debug);
                        break;
                    case LogVerbosity.Normal:
                        loggingRule.DisableLoggingForLevel(LogLevel.Trace);
                        loggingRule.EnableLoggingForLevel(LogLevel.Debug);
                        break;
                    case LogVerbosity.Diagnostic:
                        loggingRule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Debug);
                        break;
                }
                // Pushes the edited rule to loggers that were already created; without this call
                // they keep their old levels.
                LogManager.ReconfigExistingLoggers();
                RaiseChanged(NLogConfigurationBuilderNotifyTypes.Info, LogEventCategory.Telemetry, LogEventFunctionalArea.Logging, $"Logging Level changed to {config.Verbosity}");
            }
            catch (Exception ex)
            {
                LogError(NLogConfigurationBuilderNotifyTypes.Error,
                    LogEventCategory.Telemetry,
                    LogEventFunctionalArea.Logging,
                    ex,
                    ex.Message);
            }
        }

        /// <summary>
        /// The change notice carries no exception. When nothing is subscribed, the null-conditional
        /// call does nothing.
        /// </summary>
        private void RaiseChanged(NLogConfigurationBuilderNotifyTypes type, LogEventCategory category, LogEventFunctionalArea area, string text)
        {
            var eventArgs = new NLogConfigurationBuilderNotifyEventArgs(type, category, area, null, text);
            ConfigurationChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handlers run synchronously on the thread that hit the failure, which may be the
        /// watcher's thread.
        /// </summary>
        private void LogError(NLogConfigurationBuilderNotifyTypes type, LogEventCategory category, LogEventFunctionalArea area, Exception ex, string text)
        {
            var eventArgs = new NLogConfigurationBuilderNotifyEventArgs(type, category, area, ex, text);
            Error?.Invoke(this, eventArgs);
        }
    }
}
