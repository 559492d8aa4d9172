/*
 * Routes the program's log calls to four named NLog loggers (debug, audit, automation, event) and
 * builds and swaps the NLog configuration at run time. Configure takes a fresh builder from the
 * injected factory, lets the caller pick targets through a private adapter, installs the result,
 * and then trims surplus log files. Warnings, errors, critical and fatal calls each write to
 * several loggers at once, tagging the debug text and the automation JSON with one shared
 * correlation ID. The current builder is the only mutable state; it is released before each
 * reconfiguration and on Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Models;
using ValdaTec.Models.Audit;
using ValdaTec.Models.Events;
using ValdaTec.Models.Logging.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace ValdaTec.Concrete
{
	/// <summary>
	/// Every logging method writes through loggers obtained once in the constructor, so changing
	/// the configuration never replaces these fields.
	/// </summary>
	public class LoggerService : ILoggerService
	{
		/// <summary>
		/// Logger names must match the rule names used by the configuration builder, or entries
		/// written here reach no target.
		/// </summary>
		private readonly Logger auditLogger;
		private readonly Logger automationLogger;
		private readonly Logger debugLogger;
		private readonly Logger windowsEventLogger;

		private readonly JsonSerializerSettings jsonSerializerSettings;

		/// <summary>
		/// Only the factory constructor sets this, so an instance made with the parameterless
		/// constructor cannot be configured.
		/// </summary>
		private readonly Func<INLogConfigurationBuilder> configurationBuilderFactory;
		/// <summary>
		/// Replaced on each Configure call and set to null by ReleaseConfigurationBuilder.
		/// </summary>
		private INLogConfigurationBuilder configurationBuilder;

		public event EventHandler<AuditEntryLoggedEventArgs> AuditEventLogged;

		public LoggerService(Func<INLogConfigurationBuilder> configurationBuilderFactory)
			: this()
		{
			this.configurationBuilderFactory = configurationBuilderFactory;
		}

		public LoggerService()
		{
			debugLogger = LogManager.GetLogger("debug");
			auditLogger = LogManager.GetLogger("audit");
			automationLogger = LogManager.GetLogger("automation");
			windowsEventLogger = LogManager.GetLogger("event");

			jsonSerializerSettings = CreateJsonSerializerSettings();
		}

		/// <summary>
		/// Holds the default logs folder until Configure copies in the adapter's base folder.
		/// </summary>
		public string LogsPath { get; private set; } = Constants.LocalStorage.LogsFolder;

		/// <summary>
		/// Sets up the log targets (NLog) chosen by <paramref name="configAction"/> and activates them.
		/// </summary>
		public void Configure(Action<ILoggerConfigurationBuilder> configAction)
		{
			// Checked before anything is released, so a failing call leaves the current
			// configuration in place.
			if (configurationBuilderFactory == null)
				throw new InvalidOperationException("No logging configuration builder is available.");

			// Drops the previous builder and its change subscription, so repeated Configure calls
			// do not reconfigure the loggers more than once per change.
			ReleaseConfigurationBuilder();

			configurationBuilder = configurationBuilderFactory();
			var adapter = new NLogConfigurationBuilderAdapter(configurationBuilder, Constants.LocalStorage.LogsFolder);
			// A null action is allowed and builds the default configuration with the default base
			// folder.
			configAction?.Invoke(adapter);

			LogsPath = adapter.BaseFolder;
			configurationBuilder.ConfigurationChanged += OnConfigurationChanged;

			LoggingConfiguration configuration = configurationBuilder.Build();
			if (adapter.ConsoleLogRequested)
			{
				var console = new ConsoleTarget("Console") { Layout = "${longdate} [${uppercase:${level}}] ${message}${onexception:${newline}${exception:format=tostring}}" };
				configuration.AddTarget(console);
				// The console rule only matches the logger named "debug", at Debug through Fatal,
				// so audit, automation and event entries never reach the console.
				configuration.AddRule(LogLevel.Debug, LogLevel.Fatal, console, "debug");
			}

			LogManager.Configuration = configuration;
			// Runs after the new configuration is installed, because the purge reads the file
			// targets from LogManager.Configuration.
			PurgeOverflowLogs();
		}

		public void Dispose()
		{
			ReleaseConfigurationBuilder();
			LogManager.Flush();
		}

		private void ReleaseConfigurationBuilder()
		{
			if (configurationBuilder == null) return;

			// Unsubscribes before disposing, so the old builder cannot push a reconfiguration
			// after it is released; the null check makes repeated calls harmless.
			configurationBuilder.ConfigurationChanged -= OnConfigurationChanged;
			(configurationBuilder as IDisposable)?.Dispose();
			configurationBuilder = null;
		}

		private void OnConfigurationChanged(object sender, NLogConfigurationBuilderNotifyEventArgs e)
		{
			// Reapplies the current rules to loggers already handed out, which includes the four
			// fields obtained in the constructor.
			LogManager.ReconfigExistingLoggers();
		}

		public void PurgeOverflowLogs()
		{
			try
			{
				// Any failure while gathering targets is logged to the debug logger rather than
				// thrown, so Configure still completes.
				FileTarget[] targets = LogManager.Configuration.AllTargets.OfType<FileTarget>().ToArray();

				foreach (FileTarget target in targets)
				{
					try
					{
						// The file name layout is rendered with the current time, so a date-based
						// layout resolves to today's path; the result is lowercased to match the
						// lowercased names the purge compares against.
						string targetFile = target.FileName.Render(new LogEventInfo {TimeStamp = DateTime.Now}).ToLower();

						// For "c:\logs\service_debug.log" the prefix is "service" and the suffix
						// ".log", so the purge searches for "service_*.log".
						string prefix = Path.GetFileName(targetFile)?.Split('_')[0];
						string suffix = Path.GetExtension(targetFile);

						string dir = Path.GetDirectoryName(targetFile) ?? string.Empty;

						if (Directory.Exists(dir))
						{
							PurgeOverflowLogs(dir, prefix, suffix, targetFile.Contains("_automation_"));
						}
					}
					catch (Exception ex)
					{
						debugLogger.Error(ex, "Failed to purge old " + target.Name + " log files: " + ex.Message);
					}
				}
			}
			catch (Exception ex)
			{
				debugLogger.Error(ex, "Failed to collect log targets: " + ex.Message);
			}
		}

		public void Audit(AuditEvent data)
		{
			// The same entry goes as text to the debug log and as a structured "{data}" property
			// to the audit log.
			Info(data.Category, data.Area, data.ToString(true) ?? "");
			auditLogger.Info("{data}", data);
		}

		/// <summary>
		/// Writes the audit entry (flushed at once when <paramref name="runSynchronously"/>) and raises
		/// <see cref="AuditEventLogged"/>.
		/// </summary>
		public void Audit(AuditEvent data, bool runSynchronously = false)
		{
			// Resolves to the single-argument overload, not back to this method, because C#
			// prefers the overload that needs no omitted optional parameter.
			Audit(data);
			if (runSynchronously) LogManager.Flush();

			// Raised after the write, with a UTC timestamp taken at that moment.
			AuditEventLogged?.Invoke(this, new AuditEntryLoggedEventArgs(DateTime.UtcNow, data));
		}

		public void AutomationInfo(AutomationEventKind eventKind, object details = null)
		{
			// Records the calling thread's managed ID with the event, so automation entries can be
			// grouped by thread.
			AutomationEvent eventData = new AutomationEvent(eventKind, Thread.CurrentThread.ManagedThreadId, details);
			automationLogger.Info(JsonConvert.SerializeObject(eventData, jsonSerializerSettings));
		}

		public void Info(LogEventCategory category, LogEventFunctionalArea area, string text)
		{
			debugLogger.Info(RenderNonJsonLogText(category, area, text));
		}

		public void Info(string text)
		{
			Info(LogEventCategory.General, LogEventFunctionalArea.General, text);
		}

		public void Debug(LogEventCategory category, LogEventFunctionalArea area, string text)
		{
			// The enabled check skips building the formatted string when Debug entries would be
			// discarded.
			if (debugLogger.IsDebugEnabled)	debugLogger.Debug(RenderNonJsonLogText(category, area, text));
		}

		public void Debug(string text)
		{
			Debug(LogEventCategory.General, LogEventFunctionalArea.General, text);
		}

		public void Trace(LogEventCategory category, LogEventFunctionalArea area, string text)
		{
			if (debugLogger.IsTraceEnabled)	debugLogger.Trace(RenderNonJsonLogText(category, area, text));
		}

		public void Trace(string text)
		{
			Trace(LogEventCategory.General, LogEventFunctionalArea.General, text);
		}

		public void Trace(TraceLoggingCategory category, string text)
		{
			// With category Startup and text "x", the message becomes "[Startup] x" under the
			// General category and area.
			if (debugLogger.IsTraceEnabled) debugLogger.Trace(RenderNonJsonLogText(LogEventCategory.General, LogEventFunctionalArea.General, "[" + category + "] " + text));
		}

		public void Warn(LogEventCategory category, LogEventFunctionalArea area, string text)
		{
			// One ID ties the debug line to the automation entry; the audit event does not carry
			// it.
			string correlationId = GenerateCorrelationId();

			debugLogger.Warn(RenderNonJsonLogText(category, area, text, correlationId));
			auditLogger.Warn("{data}", new AuditEvent(AuditEventKind.Warning, category, area, text, (object)null));
			WriteAutomationWarning(correlationId, text);
		}

		public void Warn(string text)
		{
			Warn(LogEventCategory.General, LogEventFunctionalArea.General, text);
		}

		public void Error(LogEventCategory category, LogEventFunctionalArea area, string text)
		{
			string correlationId = GenerateCorrelationId();

			debugLogger.Error(RenderNonJsonLogText(category, area, text, correlationId));
			auditLogger.Error("{data}", new ErrorAuditEvent(category, area, text, null));
			WriteAutomationError(correlationId, text);
		}

		public void Error(string text)
		{
			Error(LogEventCategory.General, LogEventFunctionalArea.General, text);
		}

		public void Error(LogEventCategory category, LogEventFunctionalArea area, Exception ex, string text)
		{
			string correlationId = GenerateCorrelationId();

			debugLogger.Error(ex, RenderNonJsonLogText(category, area, text, correlationId));
			auditLogger.Error("{data}", new ErrorAuditEvent(category, area, text, ex));
			WriteAutomationError(correlationId, text);
		}

		public void Error(Exception ex, string text)
		{
			Error(LogEventCategory.General, LogEventFunctionalArea.General, ex, text);
		}

		public void Critical(LogEventCategory category, LogEventFunctionalArea area, string text)
		{
			Critical(category, area, text, false);
		}

		/// <summary>
		/// Logs a critical error; <paramref name="dontFireEvent"/> keeps it out of the Windows event log.
		/// </summary>
		public void Critical(LogEventCategory category, LogEventFunctionalArea area, string text, bool dontFireEvent)
		{
			string correlationId = GenerateCorrelationId();
			string logText = RenderNonJsonLogText(category, area, text, correlationId);

			// Critical entries are written at Error level to the debug and audit logs; only the
			// Windows event entry marks them as critical by logger choice.
			debugLogger.Error(logText);
			auditLogger.Error("{data}", new ErrorAuditEvent(category, area, text, null));
			WriteAutomationError(correlationId, text);
			if (!dontFireEvent) windowsEventLogger.Error(logText);
		}

		public void Critical(string text)
		{
			Critical(LogEventCategory.General, LogEventFunctionalArea.General, text);
		}

		public void Critical(LogEventCategory category, LogEventFunctionalArea area, Exception ex, string text)
		{
			string correlationId = GenerateCorrelationId();
			string logText = RenderNonJsonLogText(category, area, text, correlationId);

			debugLogger.Error(ex, logText);
			auditLogger.Error("{data}", new ErrorAuditEvent(category, area, text, ex));
			WriteAutomationError(correlationId, text);
			// The exception overload has no dontFireEvent flag, so it always writes to the event
			// logger.
			windowsEventLogger.Error(ex, logText);
		}

		public void Critical(Exception ex, string text)
		{
			Critical(LogEventCategory.General, LogEventFunctionalArea.General, ex, text);
		}

		public void Fatal(LogEventCategory category, LogEventFunctionalArea area, Exception ex, string text)
		{
			string correlationId = GenerateCorrelationId();
			string logText = RenderNonJsonLogText(category, area, text, correlationId);

			debugLogger.Fatal(ex, logText);
			auditLogger.Fatal("{data}", new ErrorAuditEvent(category, area, text, ex));
			WriteAutomationError(correlationId, text);
			windowsEventLogger.Fatal(ex, logText);
		}

		public void Fatal(Exception ex, string text)
		{
			Fatal(LogEventCategory.General, LogEventFunctionalArea.General, ex, text);
		}

		private string RenderNonJsonLogText(LogEventCategory category, LogEventFunctionalArea area, string text, string correlationId = null)
		{
			string correlationIdDisplay = string.Empty;
			if (!string.IsNullOrWhiteSpace(correlationId))
			{
				correlationIdDisplay = " [" + correlationId + "]";
			}

			// With category General, area General, ID "abc" and text "x", this yields "[General]
			// [General] [abc] x"; without an ID the bracket and its leading space are omitted.
			return string.Format("[{0}] [{1}]{2} {3}", category, area, correlationIdDisplay, text);
		}

		private void WriteAutomationWarning(string correlationId, string message)
		{
			// Anonymous-type members become the camelCase keys "correlation" and "message" in the
			// serialized details.
			var details = new
			{
				correlation = correlationId,
				message = GetFirstChunkOfText(message)
			};

			AutomationEvent eventData = new AutomationEvent(AutomationEventKind.GenericWarning, Thread.CurrentThread.ManagedThreadId, details);
			automationLogger.Warn(JsonConvert.SerializeObject(eventData, jsonSerializerSettings));
		}

		private void WriteAutomationError(string correlationId, string message)
		{
			var details = new
			{
				correlation = correlationId,
				message = GetFirstChunkOfText(message)
			};

			AutomationEvent eventData = new AutomationEvent(AutomationEventKind.GenericError, Thread.CurrentThread.ManagedThreadId, details);
			automationLogger.Error(JsonConvert.SerializeObject(eventData, jsonSerializerSettings));
		}

		private string GetFirstChunkOfText(string text)
		{
			if (string.IsNullOrWhiteSpace(text)) return "No message.";

			// Only the first non-empty line is kept; if that line is only spaces, the result is an
			// empty string rather than "No message.".
			string[] chunks = text.Split(new []{"\n"}, StringSplitOptions.RemoveEmptyEntries);

			var retVal = chunks[0].Trim();
			// Text is cut to 260 characters and trimmed again, so the result can be shorter than
			// 260.
			if (retVal.Length > 260) retVal = retVal.Substring(0, 260).Trim();

			return retVal;
		}

		private string GenerateCorrelationId()
		{
			// The "N" format gives 32 hex digits with no hyphens.
			return Guid.NewGuid().ToString("N");
		}

		internal static void PurgeOverflowLogs (string path, string prefix, string suffix, bool isAutomationLog)
		{
			// Names are sorted before lowercasing, and only the target's own directory is
			// searched, not its subfolders.
			string[] files = Directory.GetFiles(path, prefix + "_*" + suffix, SearchOption.TopDirectoryOnly).OrderBy(x => x).Select(x => x.ToLower()).ToArray();

			// Check if this is a file that holds automation events. We want to keep automation event logs separated from regular log events so that
			// they can be deleted in a different way
			if (files.FirstOrDefault(x => x.Contains("_automation_")) != null)
			{
				// Since we have automation event logs and regular logs, only purge one type or the other based on the current log file being purged

				if (isAutomationLog)
					files = files.Where(x => x.Contains("_automation_")).ToArray();
				else
					files = files.Where(x => !x.Contains("_automation_")).ToArray();
			}

			// Save up to 8 log files of each type, the current one and the next 7 in case we're hit with a high volume of requests 
			// Deleting old file on startup to avoid concurrency issues (multiple requests writing to a log file that is being deleted)
			if (files.Length > 8)
			{
				// With 11 matching files, the first 3 in sorted order are deleted and the last 8
				// kept.
				int filesToRemove = files.Length - 8;

				for (int x = 0; x < filesToRemove; x++)
				{
					File.Delete(files[x]);		
				}
			}	
		}

		/// <summary>
		/// Compact, camelCase output with null members left out keeps each automation entry on one
		/// line.
		/// </summary>
		private JsonSerializerSettings CreateJsonSerializerSettings()
		{
			return new JsonSerializerSettings()
			{
				ContractResolver = new CamelCasePropertyNamesContractResolver {NamingStrategy = new CamelCaseNamingStrategy() },
				Formatting = Formatting.None,
				NullValueHandling = NullValueHandling.Ignore,
			};
		}

		/// <summary>
		/// Presents the NLog configuration builder through the logger-neutral builder interface the programs use.
		/// </summary>
		private sealed class NLogConfigurationBuilderAdapter : ILoggerConfigurationBuilder
		{
			/// <summary>
			/// The adapter forwards target choices to this builder but never disposes it.
			/// </summary>
			private readonly INLogConfigurationBuilder inner;

			public NLogConfigurationBuilderAdapter(INLogConfigurationBuilder inner, string baseFolder)
			{
				this.inner = inner;
				BaseFolder = baseFolder;
			}

			/// <summary>
			/// Starts at the folder passed in and follows SetBaseFolder, so Configure can read back
			/// the folder that was actually chosen.
			/// </summary>
			public string BaseFolder { get; private set; }

			/// <summary>
			/// Read by Configure after the caller's action runs; the console target is added there,
			/// not in the wrapped builder.
			/// </summary>
			public bool ConsoleLogRequested { get; private set; }

			public ILoggerConfigurationBuilder SetBaseFolder(string path)
			{
				inner.SetBaseFolder(path);
				BaseFolder = path;
				return this;
			}

			/// <summary>
			/// The NLog file targets never keep the files open, so several processes can write the same log.
			/// </summary>
			public ILoggerConfigurationBuilder UseMultiProcessLogFiles()
			{
				// Returns the adapter unchanged so the call can be chained; nothing is passed on
				// to the wrapped builder.
				return this;
			}

			/// <summary>
			/// The NLog file targets are always wrapped in asynchronous writers.
			/// </summary>
			public ILoggerConfigurationBuilder UseAsyncLogging()
			{
				return this;
			}

			public ILoggerConfigurationBuilder ConfigureTextDebugLog()
			{
				inner.ConfigureTextDebugLog();
				return this;
			}

			public ILoggerConfigurationBuilder ConfigureWindowsEventLog()
			{
				inner.ConfigureWindowsEventLog();
				return this;
			}

			public ILoggerConfigurationBuilder ConfigureJsonAuditLog()
			{
				inner.ConfigureJsonAuditLog();
				return this;
			}

			public ILoggerConfigurationBuilder ConfigureAutomationLog()
			{
				inner.ConfigureAutomationLog();
				return this;
			}

			public ILoggerConfigurationBuilder ConfigureConsoleLog()
			{
				ConsoleLogRequested = true;
				return this;
			}

			/// <summary>
			/// Debug entries are relayed to the console (the NLog counterpart of the event relay).
			/// </summary>
			public ILoggerConfigurationBuilder UseEventRelay()
			{
				// Sets the same flag as ConfigureConsoleLog, so calling both adds only one console
				// target.
				ConsoleLogRequested = true;
				return this;
			}

			public ILoggerConfigurationBuilder WatchForConfigChanges()
			{
				inner.WatchForConfigChanges();
				return this;
			}

			public void Dispose()
			{
				// the wrapped builder is owned, and disposed, by the logger service
			}
		}
	}
}
