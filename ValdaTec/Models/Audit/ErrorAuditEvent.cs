using System;

namespace ValdaTec.Models.Audit
{
    /// <summary>
    /// Audit entry of an error, with the exception (if any) that caused it.
    /// </summary>
    public class ErrorAuditEvent : AuditEvent
    {
        public ErrorAuditEvent(LogEventCategory category, LogEventFunctionalArea area, string message, Exception exception)
            : base(AuditEventKind.Error, category, area, message)
        {
            ExceptionType = exception?.GetType().FullName;
            ExceptionMessage = exception?.Message;
            ExceptionDetails = exception?.ToString();
        }

        public string ExceptionType { get; set; }

        public string ExceptionMessage { get; set; }

        public string ExceptionDetails { get; set; }

        public override string ToString(bool otherFormat)
        {
            return string.IsNullOrWhiteSpace(ExceptionMessage) ? ToString() : ToString() + " (" + ExceptionType + ": " + ExceptionMessage + ")";
        }
    }
}
