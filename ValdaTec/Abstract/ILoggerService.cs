/*
 * Declares the application logger. Configure passes an ILoggerConfigurationBuilder to a caller's
 * action. Audit takes an AuditEvent, with an AuditEventLogged event alongside. Level methods run
 * from Trace to Fatal in a tagged group and an untagged group.
 */
using System;
using ValdaTec.Models;
using ValdaTec.Models.Audit;
using ValdaTec.Models.Events;
using ValdaTec.Models.Logging.Automation;

namespace ValdaTec.Abstract
{
    public interface ILoggerService : IDisposable
    {
        event EventHandler<AuditEntryLoggedEventArgs> AuditEventLogged;

        string LogsPath { get; }

        void Configure(Action<ILoggerConfigurationBuilder> configAction);

        /// <summary>
        /// runSynchronously is optional and defaults to false. AutomationInfo's details argument
        /// likewise defaults to null.
        /// </summary>
        void Audit(AuditEvent data, bool runSynchronously = false);

        void AutomationInfo(AutomationEventKind eventKind, object details = null);

        /// <summary>
        /// Members in this group tag each entry with a LogEventCategory and a
        /// LogEventFunctionalArea. The group from Info(string) down takes text alone.
        /// </summary>
        void Info(LogEventCategory category, LogEventFunctionalArea area, string text);
        void Debug(LogEventCategory category, LogEventFunctionalArea area, string text);
        void Trace(LogEventCategory category, LogEventFunctionalArea area, string text);
        void Warn(LogEventCategory category, LogEventFunctionalArea area, string text);
        void Error(LogEventCategory category, LogEventFunctionalArea area, string text);
        void Error(LogEventCategory category, LogEventFunctionalArea area, Exception ex, string text);

        /// <summary>
        /// dontFireEvent defaults to false and appears only on this overload. Neither
        /// exception-taking Critical overload can suppress the event through its signature.
        /// </summary>
        void Critical(LogEventCategory category, LogEventFunctionalArea area, string text, bool dontFireEvent = false);
        void Critical(LogEventCategory category, LogEventFunctionalArea area, Exception ex, string text);

        /// <summary>
        /// Fatal exists only in forms that take an Exception, in both the tagged and the untagged
        /// group.
        /// </summary>
        void Fatal(LogEventCategory category, LogEventFunctionalArea area, Exception ex, string text);

        void Info(string text);
        void Debug(string text);
        void Trace(string text);
        /// <summary>
        /// Trace is the only level with a TraceLoggingCategory overload.
        /// </summary>
        void Trace(TraceLoggingCategory category, string text);
        void Warn(string text);
        void Error(string text);
        void Error(Exception ex, string text);
        void Critical(string text);
        void Critical(Exception ex, string text);
        void Fatal(Exception ex, string text);
    }
}
