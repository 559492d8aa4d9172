namespace ValdaTec.Models
{
    /// <summary>
    /// Help page (or section of one) of the online documentation.
    /// </summary>
    public enum WebHelpDocsType
    {
        General,
        MonitoredEntities,
        PasswordChanges,
        PasswordMonitoring,
        CredentialsMonitoring,
        PasswordPolicies,
        NetworkSettings,
        CustomDictionary,
        AdminNotifications,
        ClientSettings,
        OtherSettings,
        EmailServerSettings,
        TestPage,
        NetworkSettingsSetup,
        LicenseSetup,
        MonitoredEntitiesSetup,
        NistComplianceSetup,
        CustomDictionarySetup,
        PasswordChangesSetup,
        PasswordMonitoringSetup,
        CredentialsMonitoringSetup,
        PasswordPoliciesSetup,
        AdminNotificationsSetup,
        TestPageSetup
    }
}
