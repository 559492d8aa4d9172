namespace ValdaTec.Models.Audit
{
    public enum AuditEventKind
    {
        General = 0,
        Info,
        Warning,
        ServiceStateChange,
        SettingsChanged,
        CompromiseDetected,
        CompromiseDetectedWithRemediationDelay,
        CompromiseRemediationRepaired,
        AdAccessIssueDetected,
        Error
    }
}
