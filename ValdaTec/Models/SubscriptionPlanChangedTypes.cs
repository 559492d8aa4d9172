using System;

namespace ValdaTec.Models
{
    /// <summary>
    /// Changes detected between two subscription plans.
    /// </summary>
    [Flags]
    public enum SubscriptionPlanChangedTypes
    {
        None = 0,
        PlanType = 1 << 0,
        PlanName = 1 << 1,
        EnabledFeatures = 1 << 2,
        LicensedUserCount = 1 << 3,
        EnableLicenseEnforcement = 1 << 4,
        PeakUsersForCurrentMonth = 1 << 5,
        DefaultPolicyReEnabled = 1 << 6,
        OtherPolicyDisabledNoMultiSupport = 1 << 7,
        CredentialsMonitoringDisabled = 1 << 8
    }
}
