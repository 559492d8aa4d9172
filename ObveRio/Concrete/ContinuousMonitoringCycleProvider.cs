/*
 * Runs one continuous-monitoring cycle on the delegate server. It first checks that monitoring is
 * still enabled and that initial setup and the initial scan are done, then removes artifacts of
 * monitored users, groups and containers that were deleted from the directory. Next it walks each
 * user the enumerator delivers through a callback and checks the password or NTLM hash of every
 * protected, monitored user. Per-user work refreshes the stored credential under a per-user lock,
 * runs the password checker, raises or clears compromise alerts, and saves the check time to
 * storage and to the directory record. Counters kept in instance fields are reset at cycle start
 * and feed the logs, audit and usage reports at the end, and pauses between users spread the pass
 * over about 22 hours using the user count of the last completed cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.CredentialManagement;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Exceptions;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Audit;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.EntitySearch.Enumeration;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.Logging.Automation;
using ValdaTec.Models.PolicyEnforcement;
using ObveRio.Abstract;
using ObveRio.Models;
using static ValdaTec.Constants.ReportDataFilterPredicates;

namespace ObveRio.Concrete
{
    /// <summary>
    /// State lives in instance fields that InitializeState resets at the start of every
    /// ExecuteCycle call, so the counters describe only the current cycle.
    /// </summary>
    public class ContinuousMonitoringCycleProvider : IContinuousMonitoringCycleProvider
    {
        /// <summary>
        /// Used as the bracketed prefix in the metric and pause log lines, matching the literal
        /// prefix used in the other messages of this class.
        /// </summary>
        private const string ContinuousMonitoringFeatureName = "Continuous Monitoring";

        private readonly ILoggerService loggerService;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IMachinePersistentSettings machinePersistentSettings;
        /// <summary>
        /// Tracks directory access issues between Begin in CycleStart and End in CycleStop. It is
        /// also passed to the enumerator and to every credential load and save.
        /// </summary>
        private readonly IAdAccessIssueStatusReporter ldapObjectSkipper;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly ISecureUserCredentialStorage credentialStorage;
        private readonly IDeletedEntityCleanup deletedEntityCleanup;
        private readonly IUserCredentialExtractor credentialExtractor;
        private readonly IDataHasher dataHasher;
        private readonly IServiceHealthStatusReporter healthStatusReporter;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ICpmMonitoredUserEnumerator protectedEntityEnumerator;
        private readonly IUsageReporter usageReporter;
        private readonly IActiveDirectoryPasswordChecker passwordChecker;
        private readonly IDelayedRemediationCompromiseChecker compromiseChecker;
        private readonly IUsageRecorder usageRecorder;
        private readonly ICompromiseRemediationProvider remediationProvider;
        private readonly IUnexpectedErrorHandler errorHandler;
        /// <summary>
        /// A single stopwatch shared by every user. Its Elapsed value is read right after each
        /// ExecuteTimed call and used as that user's scan duration.
        /// </summary>
        private readonly IStopwatch perUserScanStopwatch;
        private readonly ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider;
        private readonly IPasswordRejectionReasonTranslator reasonTranslator;
        /// <summary>
        /// Floor for the computed pause between users. PauseBetweenUsers never computes less than
        /// this, and uses exactly this when no time budget exists, when the user was not scanned,
        /// or when the skip-spanning flag is set.
        /// </summary>
        private readonly TimeSpan minimumIdlePause = TimeSpan.FromMilliseconds(10);

        /// <summary>
        /// Account names whose stored credential raised CorruptCredentialException in this cycle.
        /// The list is sent to the health status reporter once, either on reaching 75 entries or at
        /// the end of the scan.
        /// </summary>
        private readonly List<string> corruptCredentials = new List<string>();

        /// <summary>
        /// Counts how many users refreshed in this cycle share each NTLM hash, keyed by the hex
        /// SHA-256 of that hash. The case-insensitive comparer treats upper- and lower-case hex
        /// spellings of one digest as one key. Only users that reach RefreshCredentialRecord are
        /// counted.
        /// </summary>
        private Dictionary<string, int> usersPasswordHashGroupings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaced by LoadSettings at cycle start, in every monitoring-enabled check (so once per
        /// checked user), and after any deleted-entity cleanup.
        /// </summary>
        private SelmeRioCompositeSettings settings;
        /// <summary>
        /// Null when the settings load returns null. ShouldRun then returns false, so the enabled
        /// check throws before later code dereferences this field.
        /// </summary>
        private SelmeRioSharedSettings sharedSettings;

        /// <summary>
        /// Set once the corrupt credential list has been reported, so the list goes out at most
        /// once per cycle even if more accounts are added afterwards.
        /// </summary>
        private bool corruptCredentialsReported;
        
        /// <summary>
        /// Limits the message about skipped pauses to one per cycle.
        /// </summary>
        private bool pausesSkippedMessageEmitted;
        /// <summary>
        /// The previous finished cycle's data as loaded at cycle start, with its start time
        /// converted back to local time. Its TotalDomainUserCount sizes the per-user time budget.
        /// </summary>
        private ValdaTec.Models.DataStorage.ActiveDirectory.CmpCycleData lastCompletedCycleData;
        private DateTime cycleStartTimestamp;
        /// <summary>
        /// Set when the enumerator delivers its first user. Null means no user was seen, which also
        /// keeps the cycle data from being saved.
        /// </summary>
        private Nullable<DateTime> scanningStartTimestamp;
        private DateTime cycleStopTimestamp;
        /// <summary>
        /// True only when enumeration returned normally and without cancellation.
        /// </summary>
        private bool scanCompleted;
        private int totalDomainUserCount;
        private int protectedUserCount;
        private int monitoredUserCount;
        private int usersWithNonExpiringPasswordCount;
        private int usersWithoutPasswordCount;
        private int usersWithStalePasswordCount;
        /// <summary>
        /// Cutoff date fetched once per cycle and passed to AccountIsStale for every protected
        /// user.
        /// </summary>
        private DateTime stalePasswordThreshold;
        private int scannedUserCount;
        private int compromisedUserCount;
        private int previouslyCompromisedButNoLongerCount;
        /// <summary>
        /// Target time per user, covering scan plus pause. It stays null when there is no previous
        /// cycle data or that data has a zero count; only the minimum pause is used then.
        /// </summary>
        private Nullable<TimeSpan> availableTimePerUser;
        /// <summary>
        /// Testing flag. When set, ShouldCheckUser returns true even when the last check is too
        /// recent.
        /// </summary>
        private bool forceCheckUsers;
        /// <summary>
        /// Testing flag. When set, every scanned user pauses only the minimum instead of the
        /// calculated throttle.
        /// </summary>
        private bool skipCycleSpanning;

        public ContinuousMonitoringCycleProvider(
            ILoggerService loggerService,
            ICompositeSettingsProvider settingsProvider,
            IMachinePersistentSettings machinePersistentSettings,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            IDateTimeProvider dateTimeProvider,
            ISecureUserCredentialStorage credentialStorage,
            IDeletedEntityCleanup deletedEntityCleanup,
            Func<IStopwatch> stopwatchFactory,
            IUserCredentialExtractor credentialExtractor,
            IServiceHealthStatusReporter healthStatusReporter,
            IAdDataAccessProvider adDataAccessProvider,
            ICpmMonitoredUserEnumerator protectedEntityEnumerator,
            IUsageReporter usageReporter,
            IActiveDirectoryPasswordChecker passwordChecker,
            IDelayedRemediationCompromiseChecker compromiseChecker,
            IUsageRecorder usageRecorder,
            ICompromiseRemediationProvider remediationProvider,
            IUnexpectedErrorHandler errorHandler,
            ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider,
            IDataHasher dataHasher,
            IPasswordRejectionReasonTranslator reasonTranslator)

        {
            this.loggerService = loggerService;
            this.settingsProvider = settingsProvider;
            this.machinePersistentSettings = machinePersistentSettings;
            this.ldapObjectSkipper = ldapObjectSkipper;
            this.dateTimeProvider = dateTimeProvider;
            this.credentialStorage = credentialStorage;
            this.deletedEntityCleanup = deletedEntityCleanup;
            this.credentialExtractor = credentialExtractor;
            this.healthStatusReporter = healthStatusReporter;
            this.adDataAccessProvider = adDataAccessProvider;
            this.protectedEntityEnumerator = protectedEntityEnumerator;
            this.passwordChecker = passwordChecker;
            this.usageReporter = usageReporter;
            this.compromiseChecker = compromiseChecker;
            this.usageRecorder = usageRecorder;
            this.remediationProvider = remediationProvider;
            this.errorHandler = errorHandler;
            // The factory is called once here, so every user in every cycle of this instance
            // shares one stopwatch.
            this.perUserScanStopwatch = stopwatchFactory();
            this.testingModeAdjustedValueProvider = testingModeAdjustedValueProvider;
            this.dataHasher = dataHasher;
            this.reasonTranslator = reasonTranslator;
        }

        /// <summary>
        /// Runs the steps in a fixed order. It resets state, loads settings and starts access
        /// tracking, then inside the try it runs the enabled check, the setup check, deleted-entity
        /// cleanup and the user scan. The checks abort by throwing their own exceptions. The
        /// finally block still runs CycleStop, so tracking is ended and cycle data is saved only
        /// when the scan completed.
        /// </summary>
        public void ExecuteCycle(CancellationToken cancelToken)
        {
            // Clear state
            InitializeState();

            LoadSettings();

            CycleStart();

            try
            {
                CheckIfMonitoringIsStillEnabled();

                CheckIfInitialSetupConditionsAreComplete();

                var anyObjectsDeleted = CleanupDeletedMonitoredEntities(cancelToken);

                // Cancellation during cleanup returns before scanning. scanCompleted stays false,
                // so CycleStop keeps the previously saved cycle data.
                if (ShouldAbortScanCycle(cancelToken)) return;

                // Reloads only when cleanup reported a removal, so the scan starts from settings
                // read after those removals.
                if (anyObjectsDeleted) LoadSettings();

                ScanUsers(cancelToken);
            }
            finally
            {
                CycleStop();
            }
        }

        private void LoadSettings()
        {
            // Replaces both fields on every call, so code reading settings afterwards sees the
            // latest load.
            this.settings = settingsProvider.Load(true);
            this.sharedSettings = settings?.SharedSettings;
        }

        private bool ShouldNotRun() => !ShouldRun();

        /// <summary>
        /// Both conditions must hold: this machine is the current delegate, and at least one
        /// enabled policy has password or credential monitoring turned on. With null shared
        /// settings both parts evaluate to false, so the result is false.
        /// </summary>
        private bool ShouldRun()
        {
            var isCurrentDelegate = sharedSettings?.IsMachineTheCurrentDelegate(machinePersistentSettings.MachineId) ?? false;
            var passwordOrCredentialMonitoringIsEnabled = sharedSettings?.EnabledMonitoringPolicies.FirstOrDefault(x => x.PasswordMonitoring.MonitoringEnabled || x.CredentialMonitoring.MonitoringEnabled) != null;

            var result = passwordOrCredentialMonitoringIsEnabled && isCurrentDelegate;
            
            return result;
        }

        private void CycleStart()
        {
            // Start time of the cycle. It anchors the 22-hour budget, the saved cycle duration and
            // the duration in the end-of-scan log.
            cycleStartTimestamp = dateTimeProvider.Now;
            // Opens access-issue tracking for this source. The matching End call is in CycleStop,
            // which runs from ExecuteCycle's finally block.
            ldapObjectSkipper.Begin(AdAccessSource.ContinuousMonitoringProtection);
        }

        private void CycleStop()
        {
            ldapObjectSkipper.End();
            cycleStopTimestamp = dateTimeProvider.Now;

            // Called after the stop timestamp is set, because both saved durations are measured up
            // to it.
            UpdateLastCompleteRunDataIfScanCompleted();
        }

        private void UpdateLastCompleteRunDataIfScanCompleted()
        {
            // Saves only when scanning started, enumeration finished without cancellation, and at
            // least one user was seen. A cancelled or failed cycle keeps the previous data, so the
            // next budget still rests on a full user count.
            if (scanningStartTimestamp.HasValue && scanCompleted && totalDomainUserCount > 0)
            {
                // When no delegate data exists yet, a new object is created so the cycle data can
                // still be saved.
                var delegateData = settingsProvider.LoadCurrentDelegateData() ?? new GarsaviaAdCurrentDelegate();
                // Example: a cycle from 01:00 to 20:00 local time whose scanning began at 01:10
                // saves 01:00 converted to UTC, a 19 h cycle duration, an 18 h 50 min scanning
                // duration and the user count.
                delegateData.CmpLastCompletedCycleData = new CmpCycleData(
                    cycleStartTimestamp.ToUniversalTime(),
                    cycleStopTimestamp - cycleStartTimestamp,
                    cycleStopTimestamp - scanningStartTimestamp.Value,
                    totalDomainUserCount);

                settingsProvider.SaveCurrentDelegateData(delegateData);
            }
        }

        /// <summary>
        /// Must run first in each cycle. It clears the lists and counters left by the previous
        /// cycle and reads the previous cycle's data before this cycle can save new data.
        /// </summary>
        private void InitializeState()
        {
            corruptCredentials.Clear();
            corruptCredentialsReported = false;
            pausesSkippedMessageEmitted = false;
            // Missing delegate data leaves this null, which disables the per-user time budget for
            // this cycle.
            lastCompletedCycleData = settingsProvider.LoadCurrentDelegateData()?.CmpLastCompletedCycleData;
            
            if (lastCompletedCycleData != null)
            {
                // The start time is saved with ToUniversalTime, so ToLocalTime reverses that
                // before the value is used.
                lastCompletedCycleData.CycleStartTimestamp = lastCompletedCycleData.CycleStartTimestamp.ToLocalTime();
            }

            cycleStartTimestamp = default;
            scanningStartTimestamp = null;
            cycleStopTimestamp = default;
            scanCompleted = false;
            totalDomainUserCount = 0;
            protectedUserCount = 0;
            monitoredUserCount = 0;
            usersPasswordHashGroupings.Clear();
            usersWithoutPasswordCount = 0;
            usersWithNonExpiringPasswordCount = 0;
            usersWithStalePasswordCount = 0;
            // Fetched once, so every protected user in the cycle is judged against the same
            // cutoff.
            stalePasswordThreshold = testingModeAdjustedValueProvider.GetStaleAccountThresholdDate();
            scannedUserCount = 0;
            compromisedUserCount = 0;
            previouslyCompromisedButNoLongerCount = 0;
            availableTimePerUser = null;

            // Testing flags are read once per cycle, so a change takes effect at the next cycle.
            var testingFlags = machinePersistentSettings.TestingMode;
            forceCheckUsers = testingFlags.HasFlag(TestingModeFlags.IgnoreCmpUserLastCheckTime);
            skipCycleSpanning = testingFlags.HasFlag(TestingModeFlags.SkipCmpCycleSpanning);
        }

        /// <summary>
        /// Reloads settings and throws ContinuousMonitoringProtectionDisabledException when
        /// ShouldRun is false. It runs once before cleanup and again before each user in CheckUser.
        /// CheckUser rethrows this exception, so it stops the whole cycle mid-scan.
        /// </summary>
        private void CheckIfMonitoringIsStillEnabled()
        {
            // Check delegate status again, in case the Dashboard disabled monitoring while we
            // were in the middle of checking all NTLM hashes
            LoadSettings();

            if (ShouldNotRun())
            {
                loggerService.Info(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    "[Continuous Monitoring] Aborting CMP cycle. Either this server is no longer the " +
                    "delegate, or password and cred monitoring has been disabled on " +
                    "all policies.");

                throw new ContinuousMonitoringProtectionDisabledException();
            }
        }

        /// <summary>
        /// Relies on sharedSettings being non-null, which holds because the enabled check runs
        /// first and throws on null. Each failing condition logs a message, dumps the shared
        /// settings as indented JSON at debug level, emits an automation event and throws its own
        /// exception type. Setup is checked before the initial scan.
        /// </summary>
        private void CheckIfInitialSetupConditionsAreComplete()
        {
            if (!sharedSettings.InitialSetupComplete)
            {
                loggerService.Info(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    "[Continuous Monitoring] Aborting CMP cycle. Initial setup is not complete.");
                
                loggerService.Debug(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    Newtonsoft.Json.JsonConvert.SerializeObject(sharedSettings, JsonHelpers.GetSerializerSettings(Newtonsoft.Json.Formatting.Indented)));
                
                loggerService.AutomationInfo(AutomationEventKind.ContinuousMonitoringProtectionInitialSetupIncomplete);
                
                throw new ContinuousMonitoringProtectionInitialSetupIncompleteException();
            }

            if (!sharedSettings.InitialScanComplete)
            {
                loggerService.Info(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    "[Continuous Monitoring] Aborting CMP cycle. Initial scan is not complete.");
                
                loggerService.Debug(
                    LogEventCategory.Cpm,                   
                    LogEventFunctionalArea.OuterProvider,
                    Newtonsoft.Json.JsonConvert.SerializeObject(sharedSettings, JsonHelpers.GetSerializerSettings(Newtonsoft.Json.Formatting.Indented)));
                
                loggerService.AutomationInfo(AutomationEventKind.ContinuousMonitoringProtectionInitialScanIncomplete);
                
                throw new ContinuousMonitoringProtectionInitialScanIncompleteException();
            }
        }

        /// <summary>
        /// Returns true and logs each time it is called after cancellation, and callers return
        /// early on true. It runs after cleanup and at the start of every CheckUser.
        /// </summary>
        private bool ShouldAbortScanCycle(CancellationToken cancelToken)
        {
            if (cancelToken.IsCancellationRequested)
            {
                loggerService.Info(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    "[Continuous Monitoring] Aborting CMP cycle. Cancellation requested.");

                loggerService.AutomationInfo(AutomationEventKind.ContinuousMonitoringProtectionCancelRequested);
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// The nested finally blocks fix the order at the end. Metrics reporting runs even if
        /// enumeration or usage reporting throws, and the scan-completed log runs after it.
        /// </summary>
        private void ScanUsers(CancellationToken cancelToken)
        {
            LogScanStarted();

            try
            {
                try
                {
                    EnumerateAndScan(cancelToken);
                    // Usage counts are skipped on cancellation because the counters hold only part
                    // of the domain. The finally block still logs the metrics.
                    if (cancelToken.IsCancellationRequested) return;
                    ReportUserCountUsage(cancelToken);
                }
                finally
                {
                    HandleScanReporting(cancelToken);
                }
            }
            finally
            {
                LogScanCompleted();
            }
        }

        private void ReportUserCountUsage(CancellationToken cancelToken)
        {
            // Nothing is reported when no user was enumerated.
            if (totalDomainUserCount > 0)
            {
                // Sums only hashes shared by more than one user. Example: groupings {A: 3, B: 1,
                // C: 2} give 3 + 2 = 5 users sharing passwords, and B is not counted.
                var usersSharingPasswordsCount = usersPasswordHashGroupings.Values.Where(x => x > 1).Sum();

                var eventData = new EnumeratedUserCounts
                {
                    TotalDomainUserCount = totalDomainUserCount,
                    MonitoredUserCount = protectedUserCount,
                    CpmProtectedUserCount = monitoredUserCount,
                    UsersWithoutPasswordCount = usersWithoutPasswordCount,
                    UsersWithNonExpiringPasswordCount = usersWithNonExpiringPasswordCount,
                    StaleUserAccountCount = usersWithStalePasswordCount,
                    UsersSharingPasswordsCount = usersSharingPasswordsCount
                };

                usageReporter.ReportMonitoredUserCountsIfDelegate(sharedSettings, eventData, cancelToken);
            }
        }

        /// <summary>
        /// The enumerator calls UserFound for each user it discovers, so all per-user scanning and
        /// pausing happens inside that callback.
        /// </summary>
        private void EnumerateAndScan(CancellationToken cancelToken)
        {
            protectedEntityEnumerator.DiscoverAllProtectedDomainUsers(sharedSettings, ldapObjectSkipper, cancelToken, user => UserFound(user, cancelToken));

            if (cancelToken.IsCancellationRequested) return;

            // Reached only when the enumerator returns normally without cancellation. An exception
            // from the enumerator leaves scanCompleted false.
            scanCompleted = true;
        }

        /// <summary>
        /// Counts every non-null user toward totalDomainUserCount. Only users with a non-blank
        /// EffectivePolicyId go on to ProtectedUserFound.
        /// </summary>
        private void UserFound(ActiveDirectoryUser user, CancellationToken cancelToken)
        {
            if (user == null) return;

            // The first delivered user marks the start of scanning, which is the point where the
            // per-user time budget can be computed.
            if (!scanningStartTimestamp.HasValue)
            {
                scanningStartTimestamp = dateTimeProvider.Now;
                CalculateAvailableTimePerUser();
            }

            totalDomainUserCount++;

            // We only really care about protected users for this
            if (string.IsNullOrWhiteSpace(user.EffectivePolicyId)) return;

            ProtectedUserFound(cancelToken, user);
        }

        /// <summary>
        /// Spreads the time left until cycle start plus 22 hours evenly over the previous cycle's
        /// user count, because the current total is known only after enumeration ends. Example: a
        /// cycle starting at 00:00 with the first user at 00:30 and 10,000 users last time leaves
        /// 21.5 h, or 77,400,000 ms, which gives 7,740 ms per user.
        /// </summary>
        private void CalculateAvailableTimePerUser()
        {
            if (lastCompletedCycleData == null) return;
            if (lastCompletedCycleData.TotalDomainUserCount <= 0) return;

            var stopTime = cycleStartTimestamp.AddHours(22);

            // If scanning starts after the 22-hour mark, the result is negative. It can never
            // exceed a scan time, so PauseBetweenUsers falls back to the minimum pause.
            availableTimePerUser = TimeSpan.FromMilliseconds((stopTime - scanningStartTimestamp.Value).TotalMilliseconds / lastCompletedCycleData.TotalDomainUserCount);
        }

        /// <summary>
        /// Counts the user as protected, then inside the timed block checks monitored users and
        /// updates the hygiene counters. wasUserScanned is written inside the lambda and read
        /// afterwards, so the timed call must run the lambda before returning.
        /// </summary>
        private void ProtectedUserFound(CancellationToken cancelToken, ActiveDirectoryUser user)
        {
            if (user == null) return;

            protectedUserCount++;

            var wasUserScanned = false;

            perUserScanStopwatch.ExecuteTimed(() =>
            {
                // Only users with CppEnabled or CmEnabled are checked. A null result from
                // CheckUser, which comes from cancellation or a handled error, leaves the user
                // unscanned.
                if (user.CppEnabled || user.CmEnabled)
                {
                    monitoredUserCount++;

                    var checkResult = CheckUser(user, cancelToken);

                    if (checkResult != null)
                    {
                        wasUserScanned = checkResult.WasScanned;

                        if (wasUserScanned)
                        {
                            scannedUserCount++;
                            if (checkResult.IsCompromised) compromisedUserCount++;
                            if (checkResult.PreviouslyCompromisedButNoLonger) previouslyCompromisedButNoLongerCount++;
                        }
                    }
                }

                // These get counted regardless of whether monitoring is enabled
                if (UserHasNonExpiringPassword(user)) usersWithNonExpiringPasswordCount++;
                // These predicates come from the static import of ReportDataFilterPredicates. They
                // count every protected user, monitored or not, and one user can land in more than
                // one count.
                if (UserDoesNotHavePassword(user)) usersWithoutPasswordCount++;
                if (AccountIsStale(user, stalePasswordThreshold)) usersWithStalePasswordCount++;
            });

            // No pause after cancellation, so the enumeration can wind down without waiting.
            if (cancelToken.IsCancellationRequested) return;

            var userScanDuration = perUserScanStopwatch.Elapsed;
            PauseBetweenUsers(cancelToken, userScanDuration, wasUserScanned);
        }

        /// <summary>
        /// Runs from a finally block, so it logs whatever counts exist even after cancellation or
        /// an exception. The same values go to the info log, the audit event and the automation
        /// event.
        /// </summary>
        private void HandleScanReporting(CancellationToken cancelToken)
        {
            loggerService.Info(LogEventCategory.Cpm, LogEventFunctionalArea.OuterProvider,
                $"[{ContinuousMonitoringFeatureName}] Total domain user count: {totalDomainUserCount.ToString("N0")}");

            loggerService.Info(LogEventCategory.Cpm, LogEventFunctionalArea.OuterProvider,
                $"[{ContinuousMonitoringFeatureName}] Protected user count: {protectedUserCount.ToString("N0")}");

            loggerService.Info(LogEventCategory.Cpm, LogEventFunctionalArea.OuterProvider,
                $"[{ContinuousMonitoringFeatureName}] Monitored user count: {monitoredUserCount.ToString("N0")}");
            
            loggerService.Info(LogEventCategory.Cpm, LogEventFunctionalArea.OuterProvider,
                $"[{ContinuousMonitoringFeatureName}] Scanned user count: {scannedUserCount.ToString("N0")}");

            loggerService.Info(LogEventCategory.Cpm, LogEventFunctionalArea.OuterProvider,
                $"[{ContinuousMonitoringFeatureName}] Compromised user count: {compromisedUserCount.ToString("N0")}");

            loggerService.Info(LogEventCategory.Cpm, LogEventFunctionalArea.OuterProvider,
                $"[{ContinuousMonitoringFeatureName}] Previously compromised user but no longer compromised count: {previouslyCompromisedButNoLongerCount.ToString("N0")}");

            loggerService.Info(LogEventCategory.Cpm, LogEventFunctionalArea.OuterProvider,
                $"[{ContinuousMonitoringFeatureName}] Cycle Cancelled: {cancelToken.IsCancellationRequested}");

            loggerService.Audit(new AuditEvent(
                AuditEventKind.Info,
                LogEventCategory.Cpm,
                LogEventFunctionalArea.OuterProvider,
                "Continuous Monitoring metrics report",
                new
                {
                    TotalDomainUserCount = totalDomainUserCount,
                    ProtectedUserCount = protectedUserCount,
                    MonitoredUserCount = monitoredUserCount,
                    ScannedUserCount = scannedUserCount,
                    CompromisedUserCount = compromisedUserCount,
                    CompromisedButNoLongerUserCount = previouslyCompromisedButNoLongerCount,
                    Cancelled = cancelToken.IsCancellationRequested
                }));

            loggerService.AutomationInfo(
                AutomationEventKind.ContinuousMonitoringProtectionReport, 
                new
                {
                    TotalDomainUserCount = totalDomainUserCount,
                    ProtectedUserCount = protectedUserCount,
                    MonitoredUserCount = monitoredUserCount,
                    ScannedUserCount = scannedUserCount,
                    CompromisedUserCount = compromisedUserCount,
                    CompromisedButNoLongerUserCount = previouslyCompromisedButNoLongerCount,
                    Cancelled = cancelToken.IsCancellationRequested
                });
            
            // Sends the corrupt credential list here when the 75-entry threshold in CheckUser
            // never fired.
            if (corruptCredentials.Any() && !corruptCredentialsReported) ReportCorruptCredentials();
        }

        /// <summary>
        /// Runs before the try blocks in ScanUsers. If it throws, neither the metrics nor the
        /// end-of-scan log is written.
        /// </summary>
        private void LogScanStarted()
        {
            loggerService.Audit(new AuditEvent(
                AuditEventKind.Info,
                LogEventCategory.Cpm,
                LogEventFunctionalArea.OuterProvider,
                $"[Continuous Monitoring] Start scan cycle."));
            
            loggerService.AutomationInfo(AutomationEventKind.ContinuousMonitoringProtectionStartScan);
        }

        private void LogScanCompleted()
        {
            // Measured from the cycle start rather than the scan start, so the duration also
            // covers the setup checks and cleanup.
            var scanDuration = dateTimeProvider.Now - cycleStartTimestamp;
            var messageText = $"[Continuous Monitoring] End scan cycle. Duration: {scanDuration.GetElapsedText()}";

            loggerService.Audit(new AuditEvent(
                AuditEventKind.Info,
                LogEventCategory.Cpm,
                LogEventFunctionalArea.OuterProvider,
                messageText,
                new
                {
                    DurationMinutes = scanDuration.TotalMinutes
                }));
            
            loggerService.AutomationInfo(
                AutomationEventKind.ContinuousMonitoringProtectionScanCompleted, 
                new
                {
                    DurationMinutes = scanDuration.TotalMinutes
                });
        }

        /// <summary>
        /// Allows the check once the time since the last check is within 60 minutes of the
        /// configured interval. Example with an interval of 1,440 minutes: 1,380 minutes since the
        /// last check gives -60 and allows it, while 1,379 gives -61 and does not.
        /// DateTime.MinValue means never checked and always allows it.
        /// </summary>
        private bool ShouldCheckUser(string accountName, string displayName, DateTime lastCheck)
        {
            if (lastCheck == DateTime.MinValue) return true;

            var timeSinceLastCheck = dateTimeProvider.Now - lastCheck;
            var result = timeSinceLastCheck.TotalMinutes - Constants.ConstantCmpCycleUserCheckIntervalMinutes >= -60;

            if (!result)
            {
                loggerService.Info(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    $"[Continuous Monitoring] Too soon to check user {displayName}. Last scanned {timeSinceLastCheck.TotalHours.ToString("F3")} hour(s) ago.");

                loggerService.AutomationInfo(AutomationEventKind.DebugCpmTooSoonToCheck, 
                    new
                    {
                        UserName = accountName,
                        LastCheck = lastCheck,
                        TimeSinceLastCheckMinutes = timeSinceLastCheck.TotalMinutes
                    });
            }

            // The force flag overrides only the result. The too-soon message above has already
            // been logged when the interval had not elapsed.
            if (forceCheckUsers)
            {
                loggerService.Info(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    $"[Continuous Monitoring] Force check user {displayName}.");

                return true;
            }
            
            return result;
        }

        /// <summary>
        /// Returns null on cancellation, on a caught corrupt credential or on any other handled
        /// error. It returns a result with WasScanned false when the directory's last-check time is
        /// too recent, and otherwise runs the checks under the credential lock. Only the
        /// monitoring-disabled exception escapes, which lets it end the cycle.
        /// </summary>
        private CheckUserResultInternal CheckUser(ActiveDirectoryUser protectedEntity, CancellationToken cancelToken)
        {
            try
            {
                if (ShouldAbortScanCycle(cancelToken)) return null;

                loggerService.Debug(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    "[Continuous Monitoring] Checking username: " + protectedEntity.Username);

                // Reloads settings before each user, so a disabled policy or a change of delegate
                // stops the scan at the next user. This also keeps settings current for the
                // password check.
                CheckIfMonitoringIsStillEnabled();

                var result = new CheckUserResultInternal();

                // This first interval test uses the last-check time on the directory record, so
                // credentials are not loaded for users checked recently.
                if (!ShouldCheckUser(protectedEntity))
                {
                    result.WasScanned = false;
                    result.LastCheck = protectedEntity.MonitoringData?.LastCmpCheck;
                    return result;
                }

                // Attempt to fetch credentials
                var credentials = GetCredentialsForUser(protectedEntity);
                ExecutePasswordChecksAndProcessResults(credentials, protectedEntity, result);

                loggerService.Debug(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    "Before return result from " + GetType().Name + ".CheckUser");

                return result;
            }
            catch (ContinuousMonitoringProtectionDisabledException) { throw; }
            catch (CorruptCredentialException ex)
            {
                // The user is not scanned, and the account is kept for one combined report.
                corruptCredentials.Add(ex.Account);
                // Reports at 75 accounts. The flag then blocks a second report, so accounts added
                // later in this cycle only stay in the list.
                if (corruptCredentials.Count >= 75 && !corruptCredentialsReported) ReportCorruptCredentials();
            }
            catch (Exception ex)
            {
                // Other errors go to the shared handler, and the scan continues with the next
                // user.
                errorHandler.Handle(GetType().Name + ".CheckUser", ex);
            }

            return null;
        }

        /// <summary>
        /// Holds the per-user credential lock across the refresh, the recheck, the password check
        /// and the save, so these steps for one user run under one lock. The second interval test
        /// reads the stored credential's LastCheck, which ProcessCheckResults writes. Both interval
        /// tests must pass before the checker runs.
        /// </summary>
        private void ExecutePasswordChecksAndProcessResults(ActiveDirectoryUserCredentials credentials, ActiveDirectoryUser protectedEntity, CheckUserResultInternal result)
        {
            credentialStorage.PerformWithUserCredentialLock(credentials.NativeGuid, () =>
            {
                RefreshCredentialRecord(protectedEntity, credentials);

                CheckPasswordOperationResult passwordCheckResult;

                if (ShouldCheckUser(credentials))
                {
                    passwordCheckResult = ExecutePasswordChecks(credentials, protectedEntity);
                }
                else
                {
                    result.WasScanned = false;
                    result.LastCheck = credentials.LastCheck;
                    return;
                }

                // When the checker reports it did not check, nothing is recorded or saved and the
                // result keeps WasScanned false.
                if (passwordCheckResult.DidNotCheck) return;

                usageRecorder.CmpCheck(passwordCheckResult);

                ProcessCheckResults(protectedEntity, credentials, passwordCheckResult, result);

            });
        }

        private CheckPasswordOperationResult ExecutePasswordChecks(ActiveDirectoryUserCredentials credentials, ActiveDirectoryUser protectedEntity)
        {
            loggerService.Info(
                LogEventCategory.Cpm,
                LogEventFunctionalArea.OuterProvider,
                "[Continuous Monitoring] Checking password/NTLM hash for user " + credentials.GetDisplayName() + " ...");
            
            loggerService.AutomationInfo(
                AutomationEventKind.ContinuousMonitoringProtectionCheckingPassword,
                new
                {
                    UserName = credentials.AccountName
                });

            // Finds the user's effective policy among the enabled policies, ignoring case. If the
            // policy is not among them, FirstOrDefault yields null and that null is passed to the
            // checker.
            var monitoringPolicy = sharedSettings.EnabledMonitoringPolicies.FirstOrDefault(x =>
                string.Equals(x.Id, protectedEntity.EffectivePolicyId, StringComparison.OrdinalIgnoreCase));

            // Flagged as a monitoring check rather than a password set. The full composite
            // settings are passed alongside the chosen policy.
            var passwordCheckResult = passwordChecker.CheckPasswordOperation(
                new CheckPasswordOperationContext(
                    settings,
                    monitoringPolicy,
                    credentials,
                    null,
                    isSetOperation: false,
                    isCmpCheck: true));

            return passwordCheckResult;
        }

        /// <summary>
        /// Marks the user scanned for any result that reached here, then branches on integrity:
        /// compromised with a changed policy, compromised otherwise, or not compromised. Unknown
        /// changes no alert and leaves LastCheck untouched, so the user stays due for another
        /// check.
        /// </summary>
        private void ProcessCheckResults(ActiveDirectoryUser protectedEntity, ActiveDirectoryUserCredentials credentials, CheckPasswordOperationResult passwordCheckResult, CheckUserResultInternal userCheckResult)
        {
            userCheckResult.WasScanned = true;
            var accountAlreadyCompromised = protectedEntity.CompromiseData != null;
            // A compromise recorded under a different policy id, compared case-insensitively,
            // counts as a policy change.
            var alreadyCompromisedButPolicyChanged = accountAlreadyCompromised &&
                                                     !string.Equals(protectedEntity.EffectivePolicyId, protectedEntity.CompromiseData.EffectivePolicyId,
                                                         StringComparison.OrdinalIgnoreCase);

            if (passwordCheckResult.PasswordIntegrity == PasswordIntegrityStatus.Compromised)
            {
                if (alreadyCompromisedButPolicyChanged)
                {
                    ProcessCompromisedUnderPreviousPolicyAndAlsoUnderNewPolicyCheckResults(credentials, passwordCheckResult, userCheckResult, protectedEntity.CompromiseData.EffectivePolicyName);
                }
                else
                {
                    ProcessCompromisedCheckResults(credentials, passwordCheckResult, userCheckResult, accountAlreadyCompromised);
                }
            }
            else if (passwordCheckResult.PasswordIntegrity == PasswordIntegrityStatus.NotCompromised)
            {
                ProcessNotCompromisedCheckResults(credentials, userCheckResult, accountAlreadyCompromised);
            }

            // For Compromised and NotCompromised, the check time is saved to the credential store
            // and mirrored to the directory record, which the first interval test reads next time.
            if (passwordCheckResult.PasswordIntegrity != PasswordIntegrityStatus.Unknown)
            {
                credentials.LastCheck = dateTimeProvider.Now;
                credentialStorage.Save(credentials, ldapObjectSkipper, true);

                UpdateMonitoredUserRecord(credentials);
            }
        }

        /// <summary>
        /// Clears the alert raised under the old policy, then handles the result as a new
        /// compromise by passing false, so remediation runs again under the new policy.
        /// </summary>
        private void ProcessCompromisedUnderPreviousPolicyAndAlsoUnderNewPolicyCheckResults(ActiveDirectoryUserCredentials credentials, CheckPasswordOperationResult passwordCheckResult, CheckUserResultInternal userCheckResult, string oldPolicyName)
        {
            loggerService.Info(
                LogEventCategory.Cpm,
                LogEventFunctionalArea.OuterProvider,
                $"[Continuous Monitoring] User {credentials.GetDisplayName()}'s password was considered compromised under policy {oldPolicyName} but is now monitored under policy {passwordCheckResult.PolicyName}. The password is considered compromised under the new policy also. The original compromise will now be resolved, and a new compromise created.");

            compromiseChecker.ClearAlertForUser(credentials.NativeGuid);
            ProcessCompromisedCheckResults(credentials, passwordCheckResult, userCheckResult, false);

            loggerService.AutomationInfo(AutomationEventKind.ContinuousMonitoringProtectionAccountMovedPolicies,
                new
                {
                    UserName = credentials.AccountName,
                    OldPolicyName = oldPolicyName,
                    NewPolicyName = passwordCheckResult.PolicyName
                });
        }
        
        /// <summary>
        /// Acts only when a compromise was already recorded. It flags the result for the
        /// no-longer-compromised count, clears the alert and logs. A user with no compromise record
        /// produces nothing here.
        /// </summary>
        private void ProcessNotCompromisedCheckResults(ActiveDirectoryUserCredentials credentials, CheckUserResultInternal userCheckResult, bool accountAlreadyCompromised)
        {
            if (accountAlreadyCompromised)
            {
                userCheckResult.PreviouslyCompromisedButNoLonger = true;

                loggerService.Info(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    "[Continuous Monitoring] Password for user " + credentials.GetDisplayName() + " is NO LONGER COMPROMISED.");

                compromiseChecker.ClearAlertForUser(credentials.NativeGuid);

                loggerService.AutomationInfo(
                    AutomationEventKind.ContinuousMonitoringProtectionPasswordNotLongerCompromised, 
                    new
                    {
                        UserName = credentials.AccountName
                    });
            }
        }

        /// <summary>
        /// Sets IsCompromised for the cycle count. A new compromise gets rejection reasons from the
        /// translator, is logged with the primary match's detection method and match types, and is
        /// handed to the remediation provider with the first email address, or null when the list
        /// is empty. An existing compromise is only logged as still compromised.
        /// </summary>
        private void ProcessCompromisedCheckResults(ActiveDirectoryUserCredentials credentials, CheckPasswordOperationResult passwordCheckResult, CheckUserResultInternal userCheckResult, bool accountAlreadyCompromised)
        {
            userCheckResult.IsCompromised = true;
            var primaryMatch = passwordCheckResult.GetPrimaryMatch();

            if (!accountAlreadyCompromised)
            {
                var pwdRejectionReasons =
                    reasonTranslator.GetRejectionReasons(passwordCheckResult.MatchResults);
                var matches = string.Join(",", primaryMatch.MatchTypes.Select(x => x.ToString()));
                var details = $"Detected by {primaryMatch.DetectionMethod} and matched on {matches}";

                loggerService.Info(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    $"[Continuous Monitoring] Password for user {credentials.GetDisplayName()} is NOW COMPROMISED. {details}");

                loggerService.AutomationInfo(AutomationEventKind.ContinuousMonitoringProtectionNewPasswordCompromised,
                    new
                    {
                        UserName = credentials.AccountName,
                        PolicyId = passwordCheckResult.PolicyId,
                        Method = primaryMatch.DetectionMethod,
                        MatchTypes = primaryMatch.MatchTypes,
                        Reasons = pwdRejectionReasons
                    });

                remediationProvider.HandleCompromise(
                    credentials.NativeGuid, 
                    credentials.AccountName,
                    credentials.EmailAddresses.FirstOrDefault(),
                    primaryMatch.DetectionMethod, 
                    primaryMatch.MatchTypes,
                    pwdRejectionReasons, 
                    passwordCheckResult.PolicyId);
                
                loggerService.AutomationInfo(
                    AutomationEventKind.ContinuousMonitoringProtectionNewPasswordCompromised,
                    new
                    {
                        UserName = credentials.AccountName
                    });
            }
            else
            {
                loggerService.Info(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    "[Continuous Monitoring] Password for user " + credentials.GetDisplayName() + " is STILL COMPROMISED.");

                loggerService.AutomationInfo(
                    AutomationEventKind.ContinuousMonitoringProtectionPasswordStillCompromised, 
                    new
                    {
                        UserName = credentials.AccountName,
                        PolicyId = passwordCheckResult.PolicyId,
                        Method = primaryMatch.DetectionMethod,
                        MatchTypes = primaryMatch.MatchTypes
                    });
            }
        }

        /// <summary>
        /// Feeds the directory record's last-check time into the interval test. A missing
        /// MonitoringData counts as never checked.
        /// </summary>
        private bool ShouldCheckUser(ActiveDirectoryUser protectedEntity)
        {
            return ShouldCheckUser(protectedEntity.Username, protectedEntity.FullName, protectedEntity.MonitoringData?.LastCmpCheck ?? DateTime.MinValue);
        }

        /// <summary>
        /// Feeds the stored credential's LastCheck into the same interval test.
        /// </summary>
        private bool ShouldCheckUser(ActiveDirectoryUserCredentials credentials)
        {
            return ShouldCheckUser(credentials.AccountName, credentials.GetDisplayName(), credentials.LastCheck);
        }

        /// <summary>
        /// Loads the stored credential when one exists, and otherwise builds one from the directory
        /// user and saves it. The built object is returned even when saving fails for lack of a
        /// credential, so the NTLM hash can still be checked.
        /// </summary>
        private ActiveDirectoryUserCredentials GetCredentialsForUser(ActiveDirectoryUser protectedEntity)
        {
            if (credentialStorage.Exists(protectedEntity.NativeGuid))
            {
                return credentialStorage.Load(protectedEntity.NativeGuid, ldapObjectSkipper);
            }
            
            loggerService.Debug(
                LogEventCategory.Cpm,
                LogEventFunctionalArea.OuterProvider,
                "[Continuous Monitoring] Re-creating credential for " + protectedEntity.Username);

            var credentials = protectedEntity.BuildCredentialObject();
            
            if (credentialStorage.Save(credentials, ldapObjectSkipper, false) == SaveCredentialResult.FailedDueToLackOfCredential)
            {
                loggerService.Warn(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    "[Continuous Monitoring] Unable to create credential for " + protectedEntity.Username + ". The account's NTLM hash will still be checked, if it's monitored.");
            }

            return credentials;
        }

        /// <summary>
        /// Writes a summary of the check to the monitored-user entry, whose distinguished name is
        /// derived from the NativeGuid. HasPassword and HasNtlmHash record only whether each value
        /// is present. Failures are logged and swallowed, so the credential already saved keeps its
        /// new check time.
        /// </summary>
        private void UpdateMonitoredUserRecord(ActiveDirectoryUserCredentials credentials)
        {
            try
            {
                var distinguishedName = AdContainerId.GarsaviaMonitoredUser(credentials.NativeGuid).DistinguishedName;
                var monitoredUserData = new GarsaviaAdMonitoredUserData
                {
                    AccountName = credentials.AccountName,
                    NativeGuid = credentials.NativeGuid,
                    HasPassword = !string.IsNullOrWhiteSpace(credentials.Password),
                    HasNtlmHash = credentials.NtlmHash?.Length > 0,
                    LastCmpCheck = credentials.LastCheck
                };

                adDataAccessProvider.WriteUrlPayload(distinguishedName.ToString(), monitoredUserData);
            }
            catch (Exception e)
            {
                loggerService.Error(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    e,
                    "Unable to update monitored user record for " + credentials.AccountName + " (" + credentials.NativeGuid + "): " + e.Message);
            }
        }

        /// <summary>
        /// Sends the whole list collected so far and sets the once-per-cycle flag.
        /// </summary>
        private void ReportCorruptCredentials()
        {
            healthStatusReporter.ReportCorruptCredentials(corruptCredentials);
            corruptCredentialsReported = true;
        }

        /// <summary>
        /// Runs user, group and container cleanup in that order, stopping between steps on
        /// cancellation. It returns true if any step removed artifacts, which makes ExecuteCycle
        /// reload settings.
        /// </summary>
        private bool CleanupDeletedMonitoredEntities(CancellationToken cancelToken)
        {
            bool atLeastOneObjectRemoved = false;

            atLeastOneObjectRemoved |= CleanupDeletedUsers(cancelToken);
            if (cancelToken.IsCancellationRequested) return atLeastOneObjectRemoved;

            atLeastOneObjectRemoved |= CleanupDeletedGroups(cancelToken);
            
            if (cancelToken.IsCancellationRequested) return atLeastOneObjectRemoved;

            atLeastOneObjectRemoved |= CleanupDeletedContainers(cancelToken);

            return atLeastOneObjectRemoved;
        }

        /// <summary>
        /// Walks the users listed in RawMonitoringPolicies, so a user listed in two policies is
        /// visited twice. Each deletion test and removal runs under the same per-user credential
        /// lock the scan uses. Each entry sleeps at least 1 ms, so 5,000 entries add at least 5
        /// seconds.
        /// </summary>
        private bool CleanupDeletedUsers(CancellationToken cancelToken)
        {
            bool anyUserCleanupAttempted = false;

            var monitoredUsers = 
                sharedSettings.RawMonitoringPolicies.SelectMany(x => x.MonitoredUsers.Users);

            foreach (var user in monitoredUsers)
            {
                Thread.Sleep(1);

                if (cancelToken.IsCancellationRequested) return anyUserCleanupAttempted;

                credentialStorage.PerformWithUserCredentialLock(user.NativeGuid, () =>
                {
                    if (deletedEntityCleanup.WasUserDeleted(user.NativeGuid))
                    {
                        deletedEntityCleanup.RemoveUserArtifacts(user.NativeGuid, user.DisplayName);
                        anyUserCleanupAttempted = true;
                    }
                });
            }

            return anyUserCleanupAttempted;
        }

        /// <summary>
        /// Same pattern for groups, but without the credential lock.
        /// </summary>
        private bool CleanupDeletedGroups(CancellationToken cancelToken)
        {
            bool anyGroupCleanupAttempted = false;

            var monitoredGroups =
                sharedSettings.RawMonitoringPolicies.SelectMany(x => x.MonitoredUsers.Groups);

            foreach (var group in monitoredGroups)
            {
                Thread.Sleep(1);
                
                if (cancelToken.IsCancellationRequested) return anyGroupCleanupAttempted;

                if (deletedEntityCleanup.WasGroupDeleted(group.NativeGuid))
                {
                    deletedEntityCleanup.RemoveGroupArtifacts(group.NativeGuid, group.DisplayName);
                    anyGroupCleanupAttempted = true;
                }
            }

            return anyGroupCleanupAttempted;
        }

        /// <summary>
        /// Same pattern for containers and organizational units, also without the lock.
        /// </summary>
        private bool CleanupDeletedContainers(CancellationToken cancelToken)
        {
            bool anyContainerCleanupAttempted = false;

            var monitoredContainers =
                sharedSettings.RawMonitoringPolicies.SelectMany(x => x.MonitoredUsers.ContainersOUs);

            foreach (var container in monitoredContainers)
            {
                Thread.Sleep(1);
                
                if (cancelToken.IsCancellationRequested) return anyContainerCleanupAttempted;

                if (deletedEntityCleanup.WasContainerOrOrganizationalUnitDeleted(container.NativeGuid))
                {
                    deletedEntityCleanup.RemoveContainerOrOrganizationalUnitArtifacts(container.NativeGuid, container.DisplayName);
                    anyContainerCleanupAttempted = true;
                }
            }

            return anyContainerCleanupAttempted;
        }

        /// <summary>
        /// Refreshes the credential from the directory user, then asks the extractor for the
        /// account's own credentials by distinguished name. A non-empty NTLM hash replaces the
        /// stored one and is grouped; an empty hash clears the grouping; a null extraction clears
        /// the grouping and flags the failure. A clear-text password is filled in only when none is
        /// stored. Any exception is logged as a warning, and the check proceeds with the credential
        /// as it stands.
        /// </summary>
        private void RefreshCredentialRecord(ActiveDirectoryUser user, ActiveDirectoryUserCredentials credentials)
        {
            loggerService.Info(
                LogEventCategory.Cpm,
                LogEventFunctionalArea.OuterProvider,
                $"Refreshing user record for {credentials.AccountName}");

            try
            {
                user.RefreshCredentialObject(credentials);

                var extractedCredentials = credentialExtractor.ExtractCredentialFromSelf(user.DistinguishedName);

                if (extractedCredentials != null)
                {
                    if (!Utilities.ByteArrayIsEmpty(extractedCredentials.NtlmHash))
                    {
                        loggerService.Debug(
                            LogEventCategory.Cpm,
                            LogEventFunctionalArea.OuterProvider,
                            $"Extracted NTLM hash.");

                        credentials.NtlmHash = extractedCredentials.NtlmHash;
                        // The hex SHA-256 of the hash is the grouping key, so identical hashes
                        // give identical keys. Example: three users with the same hash leave a
                        // count of 3 under one key.
                        user.PwdGrouping = dataHasher.calcSHA256HashHex(credentials.NtlmHash);

                        if (!usersPasswordHashGroupings.ContainsKey(user.PwdGrouping))
                        {
                            usersPasswordHashGroupings.Add(user.PwdGrouping, 1);
                        }
                        else
                        {
                            usersPasswordHashGroupings[user.PwdGrouping] += 1;
                        }
                    }
                    else
                    {
                        user.PwdGrouping = String.Empty;
                    }

                    // Reset whenever extraction returned an object, even when that object's hash
                    // was empty.
                    user.FailedToCalcPwdGrouping = false;

                    if (string.IsNullOrWhiteSpace(credentials.Password) && !string.IsNullOrWhiteSpace(extractedCredentials.Password))
                    {
                        loggerService.Debug(
                            LogEventCategory.Cpm,
                            LogEventFunctionalArea.OuterProvider,
                            $"Extracted clear text password.");

                        credentials.Password = extractedCredentials.Password;
                    }
                }
                else
                {
                    user.PwdGrouping = String.Empty;
                    user.FailedToCalcPwdGrouping = true;
                }

                if (credentialStorage.Save(credentials, ldapObjectSkipper, true) != SaveCredentialResult.FailedDueToLackOfCredential)
                {
                    loggerService.Debug(
                        LogEventCategory.Cpm,
                        LogEventFunctionalArea.OuterProvider,
                        $"Successfully updated user record for {credentials.AccountName}");
                }
            }
            catch (Exception ex)
            {
                loggerService.Warn(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    "Unable to update details for user: " + credentials.AccountName + ": " + ex.Message);
            }
        }

        
        /// <summary>
        /// Computes the idle time after a user. With a budget, idle is the budget minus the scan
        /// time, clamped to the minimum: a 7.74 s budget and a 1.2 s scan give 6.54 s, while a 9 s
        /// scan gives 10 ms. Unscanned users and the skip-spanning flag always get the minimum
        /// pause, and the calculated value is only logged.
        /// </summary>
        private void PauseBetweenUsers(CancellationToken cancelToken, TimeSpan userScanDuration, bool wasUserScanned)
        {
            var idleDuration = minimumIdlePause;

            if (availableTimePerUser != null)
            {
                if (availableTimePerUser > userScanDuration)
                {
                    idleDuration = (TimeSpan)availableTimePerUser - userScanDuration;
                }
                // Catches budgets that exceed the scan time but leave less than 10 ms after it.
                if (idleDuration.TotalMilliseconds < minimumIdlePause.TotalMilliseconds) idleDuration = minimumIdlePause;
            }

            // We'll hit this block if the scan was skipped because there was no need to scan, or we've been
            // told to skip cycle spanning. The tester can do this to force multiple consecutive cycles
            if (skipCycleSpanning || !wasUserScanned)
            {
                string delayReasonText;
                TimeSpan calculatedIdleDuration = idleDuration;
                
                // An unscanned user takes precedence over the testing flag, so the flag's
                // automation event is emitted only for scanned users.
                if (!wasUserScanned)
                {
                    idleDuration = minimumIdlePause;
                    delayReasonText = $"Skipping calculated throttle of {calculatedIdleDuration.TotalSeconds} second(s) due to user was not scanned.";
                }
                else
                {
                    delayReasonText = $"Skipping calculated throttle of {calculatedIdleDuration.TotalSeconds} second(s) due to testing flag.";
                    idleDuration = minimumIdlePause;
                    
                    loggerService.AutomationInfo(AutomationEventKind.DebugCpmThrottleSkipDueToFlag,
                        new
                        {
                            UserScanDurationSeconds = userScanDuration.TotalSeconds,
                            CalculatedIdleDurationSeconds = calculatedIdleDuration.TotalSeconds,
                            IdleDurationSeconds = idleDuration.TotalSeconds
                        });
                }
                
                loggerService.Debug(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    $"[{ContinuousMonitoringFeatureName}] User scan duration: {userScanDuration.TotalSeconds} second(s). {delayReasonText} Pausing for {idleDuration.TotalSeconds} second(s).");

                PauseExecution(cancelToken, idleDuration);
            }
            else
            {
                loggerService.Debug(
                    LogEventCategory.Cpm,
                    LogEventFunctionalArea.OuterProvider,
                    $"[{ContinuousMonitoringFeatureName}] User scan duration: {userScanDuration.TotalSeconds} second(s). Pausing for {idleDuration.TotalSeconds} second(s) calculated throttle.");

                PauseExecution(cancelToken, idleDuration);
            }
        }

        /// <summary>
        /// A token equal to CancellationToken.None skips every pause and logs that once per cycle.
        /// Any other token is passed with the duration to Utilities.TryWaitForCancel.
        /// </summary>
        private void PauseExecution(CancellationToken cancelToken, TimeSpan duration)
        {
            // this typically means the unit tests or integration tests are running
            if (cancelToken == CancellationToken.None)
            {
                if (!pausesSkippedMessageEmitted)
                {
                    loggerService.Debug(
                        LogEventCategory.Cpm,
                        LogEventFunctionalArea.OuterProvider,
                        $"[{ContinuousMonitoringFeatureName}] Pauses will be ignored because code is running in the context of the unit or integration tests.");
                    pausesSkippedMessageEmitted = true;
                }
                return;
            }

            Utilities.TryWaitForCancel(cancelToken, duration);
        }

        /// <summary>
        /// Per-user outcome returned by CheckUser. ProtectedUserFound reads it to update the
        /// scanned, compromised and no-longer-compromised counts.
        /// </summary>
        private class CheckUserResultInternal
        {
            public Boolean WasScanned { get; set; }
            public DateTime? LastCheck { get; set; }
            public Boolean IsCompromised { get; set; }
            public Boolean PreviouslyCompromisedButNoLonger { get; set; }
        }
    }
}
