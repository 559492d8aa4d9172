namespace ValdaTec.Models.GarsaviaApi
{
    /// <summary>
    /// Kind of usage data uploaded to, or fetched from, the usage endpoint of the API (sent as its number).
    /// </summary>
    public enum UsageTypeKind
    {
        UserCount = 1,
        PasswordChangeChecks = 2,
        CmpChecks = 3,
        TierIVPeakPasswordUserCount = 4,
        TierIVUserStats = 5,
        TierIVCppStats = 6,
        TierIVPasswordChangeStats = 7
    }
}
