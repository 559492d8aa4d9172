namespace ValdaTec.Models.ActiveDirectory
{
    /// <summary>
    /// Identifies the operation that was reading Active Directory when an access issue was found.
    /// </summary>
    public enum AdAccessSource
    {
        Unspecified = 0,
        General = 1,
        EntityFinder = 2,
        UserSearch = 3,
        OrgMap = 4,
        SchemaConverter = 5,
        CompromisedUserLoader = 6,
        ContinuousMonitoringProtection = 7,
        CredentialCacheCleanup = 8,
        DelayedRemediation = 9,
        ProcessDeltaData = 10,
        ProcessFullSyncData = 11,
        UsageReporter = 12
    }
}
