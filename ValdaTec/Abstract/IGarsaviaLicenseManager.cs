/*
 * Declares the licensing state: the license key and its status, the usage plan, display text for
 * licensed and available counts, and current, previous and all account keys. Events fire when the
 * product key, account key or subscription details change. SynchronizeAccountStatus returns a
 * SubscriptionPlanChangedTypes value, and ChangeLicenseKey takes the new key string.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract
{
    public interface IGarsaviaLicenseManager
    {
        event EventHandler ProductKeyChanged;
        event EventHandler AccountKeyChanged;
        event EventHandler<SubscriptionDetailsChangedEventArgs> SubscriptionDetailsChanged;

        string LicenseKey { get; }
        ApiKeyStatus LicenseKeyStatus { get; }
        GarsaviaApiUsagePlan Plan { get; }
        string SubscriptionLicensedUserCountText { get; }
        string SubscriptionAvailableLicenseCountText { get; }
        AccountKey AccountKey { get; }
        AccountKey PreviousAccountKey { get; }
        IReadOnlyList<AccountKey> AllAccountKeys { get; }

        SubscriptionPlanChangedTypes SynchronizeAccountStatus();
        void ChangeLicenseKey(string newLicenseKey);

        /// <summary>
        /// Each count check has an overload that takes a GarsaviaApiUsagePlan, so a caller can
        /// supply the plan to test against. The Exceeds methods return a bool, while the Overage
        /// methods return an int.
        /// </summary>
        bool ExceedsAvailableLicenseCount(int licensedUserCount);
        bool ExceedsAvailableLicenseCount(GarsaviaApiUsagePlan plan, int licensedUserCount);
        int GetSubscriptionAvailableLicenseCountOverage(int policyUserCount);
        int GetSubscriptionAvailableLicenseCountOverage(GarsaviaApiUsagePlan plan, int policyUserCount);
        /// <summary>
        /// domain defaults to null, so callers may omit it.
        /// </summary>
        bool IsLastKnownPolicyUserCountOverLicenseCount(string domain = null);
    }
}
