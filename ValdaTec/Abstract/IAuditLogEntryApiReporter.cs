using System;
using ValdaTec.Models.Audit;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// Forwards the entries of the audit log to the event-log endpoint of the AD API.
    /// </summary>
    public interface IAuditLogEntryApiReporter
    {
        /// <summary>
        /// Starts forwarding every audit entry logged by the logger service.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops forwarding.
        /// </summary>
        void Stop();

        /// <summary>
        /// Posts one audit entry.
        /// </summary>
        void Report(DateTime timestamp, AuditEvent auditEvent);
    }
}
