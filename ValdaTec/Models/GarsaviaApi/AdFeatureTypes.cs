namespace ValdaTec.Models.GarsaviaApi
{
    /// <summary>
    /// Features enabled by the subscription plan.
    /// </summary>
    public enum AdFeatureTypes
    {
        MultipleMonitoringPolicies = 1,
        FullCredentialsMonitoring = 2,
        EntitySearchUserCredentialsMonitoring = 3
    }
}
