using System;
using ValdaTec.Models.Audit;

namespace ValdaTec.Abstract
{
    /// <summary>
    /// Sends the entries of the audit log to the Crowdstrike NG-SIEM configured in the shared settings.
    /// </summary>
    public interface ICrowdstrikeSiemReporter
    {
        /// <summary>
        /// Starts sending every audit entry logged by the logger service.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops sending.
        /// </summary>
        void Stop();

        /// <summary>
        /// Sends one audit entry; returns false when the NG-SIEM reporting is disabled or the event was not accepted.
        /// </summary>
        bool Report(DateTime timestamp, AuditEvent auditEvent);
    }
}
