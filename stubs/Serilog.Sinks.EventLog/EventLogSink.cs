// Stands in for the sink class of the NuGet package Serilog.Sinks.EventLog (not served by NuGet here):
// renders each event with the given formatter and writes it with System.Diagnostics.EventLog.WriteEntry.
using System;
using System.Diagnostics;
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Serilog.Sinks.EventLog
{
    public class EventLogSink : ILogEventSink
    {
        // An event log entry holds at most 31839 characters.
        private const int MaximumPayloadLengthChars = 31839;

        private readonly ITextFormatter textFormatter;
        private readonly System.Diagnostics.EventLog log;

        public EventLogSink(string source, string logName, ITextFormatter textFormatter, string machineName, bool manageEventSource)
        {
            this.textFormatter = textFormatter ?? throw new ArgumentNullException(nameof(textFormatter));
            if (string.IsNullOrWhiteSpace(logName)) logName = "Application";
            if (string.IsNullOrWhiteSpace(machineName)) machineName = ".";

            if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source, machineName))
            {
                System.Diagnostics.EventLog.CreateEventSource(new EventSourceCreationData(source, logName) { MachineName = machineName });
            }

            log = new System.Diagnostics.EventLog(logName, machineName, source);
        }

        public void Emit(LogEvent logEvent)
        {
            if (logEvent == null) throw new ArgumentNullException(nameof(logEvent));

            string payload;
            using (var writer = new StringWriter())
            {
                textFormatter.Format(logEvent, writer);
                payload = writer.ToString();
            }

            if (payload.Length > MaximumPayloadLengthChars)
                payload = payload.Substring(0, MaximumPayloadLengthChars);

            log.WriteEntry(payload, LevelToEventLogEntryType(logEvent.Level));
        }

        private static EventLogEntryType LevelToEventLogEntryType(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Error:
                case LogEventLevel.Fatal:
                    return EventLogEntryType.Error;
                case LogEventLevel.Warning:
                    return EventLogEntryType.Warning;
                default:
                    return EventLogEntryType.Information;
            }
        }
    }
}
