using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.CredentialManagement;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.EntitySearch.Enumeration;
using ValdaTec.Models.GarsaviaApi;
using static ValdaTec.Constants.ReportDataFilterPredicates;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    /// <summary>
    /// The daily license scan. On the current delegate it enumerates the domain users, takes the users a monitoring
    /// policy applies to and, when the subscription plan enforces a limited license count, licenses the first
    /// <see cref="GarsaviaApiUsagePlan.AvailableLicenseCount"/> of them in a stable order (users not found unlicensed
    /// before keep their place ahead of those that were, then the oldest accounts first). Each monitored user's
    /// <see cref="GarsaviaAdMonitoredUserData.ProtectionStatus"/> is written to AD when it changed.
    /// </summary>
    public class DailyLicenseUsersProvider : IDailyLicenseUsersProvider
    {
        private const string FeatureName = "Daily License Scan";

        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IMachinePersistentSettings machinePersistentSettings;
        private readonly IGarsaviaLicenseManager licenseManager;
        private readonly IMonitoredUserEnumerator userEnumerator;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IUserCredentialExtractor credentialExtractor;
        private readonly IDataHasher dataHasher;
        private readonly ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;
        private readonly ILoggerService loggerService;
        private readonly object syncObj = new object();
        private bool isRunning;

        public DailyLicenseUsersProvider(
            ICompositeSettingsProvider settingsProvider,
            IMachinePersistentSettings machinePersistentSettings,
            IGarsaviaLicenseManager licenseManager,
            IMonitoredUserEnumerator userEnumerator,
            IAdDataAccessProvider adDataAccessProvider,
            IUserCredentialExtractor credentialExtractor,
            IDataHasher dataHasher,
            ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider,
            IDateTimeProvider dateTimeProvider,
            Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory,
            ILoggerService loggerService)
        {
            this.settingsProvider = settingsProvider;
            this.machinePersistentSettings = machinePersistentSettings;
            this.licenseManager = licenseManager;
            this.userEnumerator = userEnumerator;
            this.adDataAccessProvider = adDataAccessProvider;
            this.credentialExtractor = credentialExtractor;
            this.dataHasher = dataHasher;
            this.testingModeAdjustedValueProvider = testingModeAdjustedValueProvider;
            this.dateTimeProvider = dateTimeProvider;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
            this.loggerService = loggerService;
        }

        public DailyLicenseUsersResolverResult ResolveLicensedUsers(CancellationToken cancelToken, bool force = false)
        {
            lock (syncObj)
            {
                if (isRunning)
                {
                    Log("Already running.");
                    return null;
                }

                isRunning = true;
            }

            try
            {
                return Resolve(cancelToken, force);
            }
            finally
            {
                lock (syncObj)
                {
                    isRunning = false;
                }
            }
        }

        private DailyLicenseUsersResolverResult Resolve(CancellationToken cancelToken, bool force)
        {
            var settings = settingsProvider.Load(true);
            var sharedSettings = settings?.SharedSettings;
            if (sharedSettings == null || !sharedSettings.IsMachineTheCurrentDelegate(machinePersistentSettings.MachineId))
            {
                Log("Skipped: this server is not the current delegate.");
                return null;
            }

            var delegateData = settingsProvider.LoadCurrentDelegateData();
            if (!force && !IsDue(delegateData?.DailyLicenseScanLastRun)) return null;

            var plan = licenseManager.Plan;
            if (plan == null || licenseManager.LicenseKeyStatus != ApiKeyStatus.Ok)
            {
                loggerService.Warn(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.Licensing,
                    $"[{FeatureName}] Skipped: the subscription plan is not known (license key status {licenseManager.LicenseKeyStatus}). Protection statuses are left unchanged.");
                return null;
            }

            var enforced = plan.EnableLicenseEnforcement && plan.AvailableLicenseCount != -1;
            var startTimestamp = dateTimeProvider.Now;
            Log($"Start. License enforcement: {(enforced ? "on, " + Math.Max(0, plan.AvailableLicenseCount).ToString("N0") + " license(s)" : "off or unlimited")}.");

            var policyUsers = new List<ActiveDirectoryUser>();
            var passwordGroupings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var staleThreshold = testingModeAdjustedValueProvider.GetStaleAccountThresholdDate();
            var result = new DailyLicenseUsersResolverResult();

            var ldapObjectSkipper = adAccessIssueStatusReporterFactory();
            ldapObjectSkipper.Begin(AdAccessSource.General);
            try
            {
                userEnumerator.DiscoverAllProtectedDomainUsers(sharedSettings, ldapObjectSkipper, cancelToken, user =>
                {
                    if (user == null) return;

                    result.TotalDomainUserCount++;
                    if (string.IsNullOrWhiteSpace(user.EffectivePolicyId) || string.IsNullOrWhiteSpace(user.NativeGuid)) return;

                    policyUsers.Add(user);
                    if (UserHasNonExpiringPassword(user)) result.UsersWithNonExpiringPasswordCount++;
                    if (UserDoesNotHavePassword(user)) result.UsersWithoutPasswordCount++;
                    if (AccountIsStale(user, staleThreshold)) result.StaleUserAccountCount++;
                    CountPasswordGrouping(user, passwordGroupings);
                });
            }
            finally
            {
                ldapObjectSkipper.End();
            }

            if (cancelToken.IsCancellationRequested)
            {
                Log("Cancelled; nothing was changed.");
                return null;
            }

            if (result.TotalDomainUserCount == 0)
            {
                Log("No domain users were enumerated (no enabled monitoring policy, or the enumeration did not run); nothing was changed.");
                return null;
            }

            result.PolicyUserCount = policyUsers.Count;
            result.UsersSharingPasswordsGroupings = passwordGroupings
                .Where(x => x.Value > 1)
                .OrderByDescending(x => x.Value)
                .ThenBy(x => x.Key, StringComparer.Ordinal)
                .ToList();

            var licensedCount = enforced ? Math.Min(policyUsers.Count, Math.Max(0, plan.AvailableLicenseCount)) : policyUsers.Count;
            var orderedUsers = policyUsers
                .OrderBy(x => x.MonitoringData?.ProtectionStatus == UserProtectionStatusType.Unprotected ? 1 : 0)
                .ThenBy(x => x.WhenCreated)
                .ThenBy(x => x.NativeGuid, StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (var i = 0; i < orderedUsers.Count; i++)
            {
                if (cancelToken.IsCancellationRequested)
                {
                    Log("Cancelled while writing protection statuses; the scan is not marked as run.");
                    return null;
                }

                var user = orderedUsers[i];
                var isLicensed = i < licensedCount;
                if (isLicensed)
                {
                    result.LicensedUserCount++;
                    result.ProtectedUserCount++;
                    if (IsMonitored(user, sharedSettings, plan)) result.MonitoredUserCount++;
                }

                UpdateProtectionStatus(user, isLicensed ? UserProtectionStatusType.Protected : UserProtectionStatusType.Unprotected, result);
            }

            MarkScanComplete(result);

            var duration = dateTimeProvider.Now - startTimestamp;
            Log($"End. Duration: {duration.GetElapsedText()}. Domain users: {result.TotalDomainUserCount:N0}, policy users: {result.PolicyUserCount:N0}, " +
                $"licensed: {result.LicensedUserCount:N0}, unlicensed: {result.UnlicensedUserCount:N0}, monitored: {result.MonitoredUserCount:N0}, " +
                $"changed to licensed: {result.ChangedToLicensedCount:N0}, changed to unlicensed: {result.ChangedToUnlicensedCount:N0}.");

            if (enforced && licenseManager.ExceedsAvailableLicenseCount(plan, result.PolicyUserCount))
            {
                loggerService.Warn(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.Licensing,
                    $"[{FeatureName}] {licenseManager.GetSubscriptionAvailableLicenseCountOverage(plan, result.PolicyUserCount):N0} policy user(s) exceed the subscription's {plan.AvailableLicenseCount:N0} license(s) and are not protected.");
            }

            return result;
        }

        private bool IsDue(DateTime? lastRun)
        {
            if (!lastRun.HasValue) return true;

            var interval = machinePersistentSettings.TestingMode.HasFlag(TestingModeFlags.ReducedLogsAndOtherDelays)
                ? TimeSpan.FromMinutes(5)
                : TimeSpan.FromHours(24);

            var sinceLastRun = dateTimeProvider.UtcNow - lastRun.Value.ToUniversalTime();
            if (sinceLastRun >= interval) return true;

            loggerService.Debug(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.Licensing,
                $"[{FeatureName}] Not due yet. Hours since last run: {sinceLastRun.TotalHours:F2}");
            return false;
        }

        private static bool IsMonitored(ActiveDirectoryUser user, SelmeRioSharedSettings settings, GarsaviaApiUsagePlan plan)
        {
            if (!user.IsActive) return false;

            var policy = settings.EnabledMonitoringPolicies.FirstOrDefault(x => string.Equals(x.Id, user.EffectivePolicyId, StringComparison.OrdinalIgnoreCase));
            if (policy == null) return false;

            var passwordMonitoring = policy.PasswordMonitoring?.MonitoringEnabled ?? false;
            var credentialMonitoring = (policy.CredentialMonitoring?.MonitoringEnabled ?? false)
                                       && (plan.EnabledFeatures?.Contains(AdFeatureTypes.FullCredentialsMonitoring) ?? false);

            return passwordMonitoring || credentialMonitoring;
        }

        private void CountPasswordGrouping(ActiveDirectoryUser user, Dictionary<string, int> passwordGroupings)
        {
            try
            {
                var credential = credentialExtractor.ExtractCredentialFromSelf(user.DistinguishedName);
                if (credential == null || Utilities.ByteArrayIsEmpty(credential.NtlmHash)) return;

                var grouping = dataHasher.calcSHA256HashHex(credential.NtlmHash);
                passwordGroupings.TryGetValue(grouping, out var count);
                passwordGroupings[grouping] = count + 1;
            }
            catch (Exception ex)
            {
                loggerService.Debug(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.Licensing,
                    $"[{FeatureName}] Unable to read the password hash of {user.Username}: {ex.Message}");
            }
        }

        private void UpdateProtectionStatus(ActiveDirectoryUser user, UserProtectionStatusType newStatus, DailyLicenseUsersResolverResult result)
        {
            var oldStatus = user.MonitoringData?.ProtectionStatus ?? UserProtectionStatusType.Unknown;
            if (oldStatus == newStatus) return;

            try
            {
                var recordDn = AdContainerId.GarsaviaMonitoredUser(user.NativeGuid).DistinguishedName.ToString();
                var record = adDataAccessProvider.ReadUrlPayload<GarsaviaAdMonitoredUserData>(recordDn)
                             ?? new GarsaviaAdMonitoredUserData
                             {
                                 NativeGuid = user.NativeGuid,
                                 AccountName = user.Username
                             };

                record.ProtectionStatus = newStatus;
                adDataAccessProvider.WriteUrlPayload(recordDn, record);

                if (user.MonitoringData != null) user.MonitoringData.ProtectionStatus = newStatus;
            }
            catch (Exception ex)
            {
                loggerService.Error(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.Licensing, ex,
                    $"[{FeatureName}] Unable to write the protection status of {user.Username} ({user.NativeGuid}): {ex.Message}");
                return;
            }

            var wasProtected = oldStatus != UserProtectionStatusType.Unprotected;
            var isProtected = newStatus != UserProtectionStatusType.Unprotected;
            if (wasProtected == isProtected) return;

            if (isProtected)
            {
                result.ChangedToLicensedCount++;
                Log($"{user.Username} ({user.NativeGuid}) is now licensed and protected.");
            }
            else
            {
                result.ChangedToUnlicensedCount++;
                Log($"{user.Username} ({user.NativeGuid}) is now unlicensed: the license count is exceeded and the user is not protected.");
            }
        }

        private void MarkScanComplete(DailyLicenseUsersResolverResult result)
        {
            var delegateData = settingsProvider.LoadCurrentDelegateData() ?? new GarsaviaAdCurrentDelegate();
            var userCounts = result.ExtractUserCounts();
            userCounts.CpmProtectedUserCount = delegateData.UserCounts?.CpmProtectedUserCount ?? 0;
            delegateData.UserCounts = userCounts;
            delegateData.DailyLicenseScanLastRun = dateTimeProvider.UtcNow;
            settingsProvider.SaveCurrentDelegateData(delegateData);

            var settings = settingsProvider.Load(true);
            if (settings?.SharedSettings == null || settings.SharedSettings.InitialDailyLicenseScanComplete) return;

            if (settingsProvider.CanSave())
            {
                settings.SharedSettings.InitialDailyLicenseScanComplete = true;
                settingsProvider.Save(settings);
                Log("Initial daily license scan complete.");
            }
            else
            {
                loggerService.Warn(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.Licensing,
                    $"[{FeatureName}] Cannot mark the initial daily license scan complete because this is an older version of Garsavia for Active Directory.");
            }
        }

        private void Log(string text)
        {
            loggerService.Info(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.Licensing, $"[{FeatureName}] {text}");
        }
    }
}
