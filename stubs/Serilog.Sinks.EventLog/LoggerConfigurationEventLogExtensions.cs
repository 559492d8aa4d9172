// Stands in for the NuGet package Serilog.Sinks.EventLog (not served by NuGet here): only the
// WriteTo.EventLog(...) extension that SerilogLoggerConfigurationBuilder calls, writing through
// System.Diagnostics.EventLog.
using System;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.EventLog;

namespace Serilog
{
    public static class LoggerConfigurationEventLogExtensions
    {
        private const string DefaultOutputTemplate = "{Message}{NewLine}{Exception}";

        /// <summary>
        /// Writes log events to the Windows event log <paramref name="logName"/> under the source <paramref name="source"/>.
        /// </summary>
        public static LoggerConfiguration EventLog(
            this LoggerSinkConfiguration loggerConfiguration,
            string source,
            string logName = null,
            string machineName = ".",
            bool manageEventSource = false,
            string outputTemplate = DefaultOutputTemplate,
            IFormatProvider formatProvider = null,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
        {
            if (loggerConfiguration == null) throw new ArgumentNullException(nameof(loggerConfiguration));
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (outputTemplate == null) throw new ArgumentNullException(nameof(outputTemplate));

            var formatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);
            var sink = new EventLogSink(source, logName, formatter, machineName, manageEventSource);
            return loggerConfiguration.Sink(sink, restrictedToMinimumLevel);
        }
    }
}
