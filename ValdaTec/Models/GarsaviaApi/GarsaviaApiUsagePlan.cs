using Newtonsoft.Json;

namespace ValdaTec.Models.GarsaviaApi
{
    /// <summary>
    /// Subscription plan of the account, as returned by the account-status endpoint.
    /// </summary>
    public class GarsaviaApiUsagePlan
    {
        public AdPlanTypes PlanType { get; set; } = AdPlanTypes.Unknown;

        public string PlanName { get; set; } = string.Empty;

        public AdFeatureTypes[] EnabledFeatures { get; set; } = new AdFeatureTypes[0];

        /// <summary>
        /// Number of licensed users, or -1 for unlimited.
        /// </summary>
        public int LicensedUsers { get; set; }

        /// <summary>
        /// Number of licenses available to the domain, or -1 for unlimited.
        /// </summary>
        public int AvailableLicenseCount { get; set; }

        /// <summary>
        /// Whether the licence count is enforced; a plan not (yet) confirmed by the account status enforces it.
        /// </summary>
        public bool EnableLicenseEnforcement { get; set; } = true;

        public int PeakUsersForCurrentMonth { get; set; }

        [JsonIgnore]
        public string SubscriptionLicensedUserCountText => LicensedUsers == -1 ? "Unlimited" : LicensedUsers.ToString();

        [JsonIgnore]
        public string SubscriptionAvailableLicenseCountText => AvailableLicenseCount == -1 ? "Unlimited" : AvailableLicenseCount.ToString();
    }
}
