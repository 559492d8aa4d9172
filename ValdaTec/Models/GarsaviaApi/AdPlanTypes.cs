namespace ValdaTec.Models.GarsaviaApi
{
    /// <summary>
    /// Subscription plan type reported by the API.
    /// </summary>
    public enum AdPlanTypes
    {
        Unknown = 0
    }
}
