using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.Audit;
using ValdaTec.Models.Events;

namespace ValdaTec.Concrete
{
    /// <summary>
    /// Forwards audit log entries to the event-log endpoint of the AD API (through the deferred API call queue).
    /// </summary>
    public class AuditLogEntryApiReporter : IAuditLogEntryApiReporter
    {
        private readonly ILoggerService loggerService;
        private readonly IGarsaviaApiClientWithRetry apiClient;
        private readonly object syncObj = new object();
        private bool started;

        public AuditLogEntryApiReporter(ILoggerService loggerService, IGarsaviaApiClientWithRetry apiClient)
        {
            this.loggerService = loggerService;
            this.apiClient = apiClient;
        }

        public void Start()
        {
            lock (syncObj)
            {
                if (started) return;
                loggerService.AuditEventLogged += LoggerServiceOnAuditEventLogged;
                started = true;
            }
        }

        public void Stop()
        {
            lock (syncObj)
            {
                if (!started) return;
                loggerService.AuditEventLogged -= LoggerServiceOnAuditEventLogged;
                started = false;
            }
        }

        public void Report(DateTime timestamp, AuditEvent auditEvent)
        {
            if (auditEvent == null) return;
            apiClient.PostAuditLogEntry(timestamp.ToUniversalTime(), GetLevel(auditEvent.EventKind), (int)auditEvent.EventKind, auditEvent);
        }

        private void LoggerServiceOnAuditEventLogged(object sender, AuditEntryLoggedEventArgs e)
        {
            try
            {
                Report(e.Timestamp, e.Data);
            }
            catch (Exception ex)
            {
                // Never log this failure as an audit event, which would loop back here
                loggerService.Debug(LogEventCategory.API, LogEventFunctionalArea.Logging, $"Unable to post audit log entry to the API: {ex.Message}");
            }
        }

        /// <summary>
        /// Log level of the entry: 2 information, 3 warning.
        /// </summary>
        private static int GetLevel(AuditEventKind kind)
        {
            switch (kind)
            {
                case AuditEventKind.Warning:
                case AuditEventKind.CompromiseDetected:
                case AuditEventKind.CompromiseDetectedWithRemediationDelay:
                case AuditEventKind.AdAccessIssueDetected:
                    return 3;
                default:
                    return 2;
            }
        }
    }
}
