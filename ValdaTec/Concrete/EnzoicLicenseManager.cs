/*
 * Keeps the license key, its API status, the subscription plan and a history of account keys in
 * memory, and persists them encrypted to a local file and to the current-delegate record in AD.
 * The constructor loads the persisted state, trying the local file first and falling back to AD.
 * SynchronizeAccountStatus, ChangeLicenseKey and the shared-settings SettingsLoaded event refresh
 * that state through the API client. Plan differences are computed against the old Plan before it
 * is replaced, written back into shared settings, and announced through events. syncObj guards the
 * licensing fields, while bypassSettingsLoadedEvent stops this class's own settings reads from
 * triggering another resync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Text;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Extensions;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.EnzoicApi;
using ValdaTec.Models.Events;
using ValdaTec.Models.GarsaviaApi;
using EnzoicAdCurrentDelegate = ValdaTec.Models.DataStorage.ActiveDirectory.GarsaviaAdCurrentDelegate;
using EnzoicApiUsagePlan = ValdaTec.Models.GarsaviaApi.GarsaviaApiUsagePlan;
using EnzoicLicenseManagerState = ValdaTec.Models.GarsaviaLicenseManagerState;
using IEnzoicApiClient = ValdaTec.Abstract.WebComms.IGarsaviaApiClient;
using IEnzoicLicenseManager = ValdaTec.Abstract.IGarsaviaLicenseManager;

namespace ValdaTec.Concrete
{
    public class EnzoicLicenseManager : IEnzoicLicenseManager
    {
        #region Instance fields

        /// <summary>
        /// Held while the key, status, plan and account keys are read or replaced during sync, key
        /// change and resync checks; events from SynchronizeAccountStatusInternal are raised only
        /// after it is released.
        /// </summary>
        private readonly object syncObj = new object();
        private readonly IEnzoicApiClient apiClient;
        private readonly ITaskFactory taskFactory;
        private readonly IReadOnlySharedSettingsProvider readOnlySharedSettingsProvider;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IFileOperations fileOperations;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IDataProtectionProvider dataProtectionProvider;
        private readonly ISymmetricEncryptionProvider symmetricEncryptionProvider;
        /// <summary>
        /// Builds an account key from the string returned by the API during sync; the next factory
        /// rebuilds keys from stored byte values in LoadState.
        /// </summary>
        private readonly Func<string, AccountKey> accountKeyFactory;
        private readonly Func<byte[], AccountKey> accountKeyFactoryByValue;
        private readonly IMachinePersistentSettings persistentSettings;
        private readonly IWmiQueryProvider wmiQueryProvider;
        private readonly ILoggerService logger;
        /// <summary>
        /// History of account keys with the newest last; a key is appended only when its bytes
        /// differ from the current last entry.
        /// </summary>
        private readonly List<AccountKey> accountKeys;
        /// <summary>
        /// Serializes the background load-modify-save of the current-delegate AD record, so two
        /// state writes cannot interleave.
        /// </summary>
        private readonly object adUpdateSyncObj = new object();
        /// <summary>
        /// True while this class itself loads or saves shared settings, so the SettingsLoaded
        /// handler does not schedule a resync in response; each setter resets it in a finally
        /// block.
        /// </summary>
        private bool bypassSettingsLoadedEvent;

        #endregion  Instance fields


        #region Construction and destruction

        public EnzoicLicenseManager(
            IEnzoicApiClient apiClient,
            ITaskFactory taskFactory,
            IReadOnlySharedSettingsProvider readOnlySharedSettingsProvider,
            ICompositeSettingsProvider settingsProvider,
            IFileOperations fileOperations, IAdDataAccessProvider adDataAccessProvider,
            IDataProtectionProvider dataProtectionProvider,
            ISymmetricEncryptionProvider symmetricEncryptionProvider,
            Func<string, AccountKey> accountKeyFactory,
            Func<byte[], AccountKey> accountKeyFactoryByValue,
            IMachinePersistentSettings persistentSettings,
            IWmiQueryProvider wmiQueryProvider, ILoggerService logger)
        {
            this.apiClient = apiClient;
            this.taskFactory = taskFactory;
            this.readOnlySharedSettingsProvider = readOnlySharedSettingsProvider;
            // The handler is attached only in these two modes; the finalizer detaches it under the
            // same condition.
            if (Constants.IsObveRio || Constants.IsEnzoicConsole) this.readOnlySharedSettingsProvider.SettingsLoaded += ReadOnlySharedSettingsProviderOnSettingsLoaded;
            this.settingsProvider = settingsProvider;
            this.fileOperations = fileOperations;
            this.adDataAccessProvider = adDataAccessProvider;
            this.dataProtectionProvider = dataProtectionProvider;
            this.symmetricEncryptionProvider = symmetricEncryptionProvider;
            this.accountKeyFactory = accountKeyFactory;
            this.accountKeyFactoryByValue = accountKeyFactoryByValue;
            this.persistentSettings = persistentSettings;
            this.wmiQueryProvider = wmiQueryProvider;
            this.logger = logger;
            // Plan and the key list exist before LoadState runs, which either overwrites them from
            // stored state or resets them to defaults.
            Plan = new EnzoicApiUsagePlan();
            accountKeys = new List<AccountKey>();
            bypassSettingsLoadedEvent = false;
            // Passing true lets a successful load also push the state to AD when this machine is
            // the current delegate and IsObveRio is set.
            LoadState(true);
        }

        ~EnzoicLicenseManager()
        {
            if (Constants.IsObveRio || Constants.IsEnzoicConsole) readOnlySharedSettingsProvider.SettingsLoaded -= ReadOnlySharedSettingsProviderOnSettingsLoaded;
        }

        #endregion  Construction and destruction


        #region Events

        public event EventHandler ProductKeyChanged;
        public event EventHandler AccountKeyChanged;
        public event EventHandler<SubscriptionDetailsChangedEventArgs> SubscriptionDetailsChanged;

        #endregion  Events


        #region Instance properties

        public string LicenseKey { get; private set; }

        public ApiKeyStatus LicenseKeyStatus { get; private set; }

        public EnzoicApiUsagePlan Plan { get; private set; }

        /// <summary>
        /// Both count texts come straight from the current Plan, so they change whenever Plan is
        /// replaced by a sync or load.
        /// </summary>
        public string SubscriptionLicensedUserCountText => Plan.SubscriptionLicensedUserCountText;

        public string SubscriptionAvailableLicenseCountText => Plan.SubscriptionAvailableLicenseCountText;

        /// <summary>
        /// Current account key.
        /// </summary>
        public AccountKey AccountKey => accountKeys.Count > 0 ? accountKeys.Last() : null;

        /// <summary>
        /// Previous account key.
        /// </summary>
        public AccountKey PreviousAccountKey => accountKeys.Count > 1 ? accountKeys[accountKeys.Count - 2] : null;

        /// <summary>
        /// Account key history with the most recent account key last.
        /// </summary>
        public IReadOnlyList<AccountKey> AllAccountKeys => accountKeys.ToArray();

        #endregion  Instance properties


        #region Instance methods

        /// <summary>
        /// Sends the license key to the API and updates the license status and subscription plan details.
        /// Should be called only on the current delegate domain controller.
        /// </summary>
        /// <returns>
        /// Types of subscription plan changes detected.
        /// </returns>
        public SubscriptionPlanChangedTypes SynchronizeAccountStatus()
        {
            // A real API sync runs only when IsObveRio is set, or when IsEnzoicConsole runs on a
            // domain controller; for example, the console on a member server only reloads
            // persisted state and reports no changes.
            if (!Constants.IsObveRio && (!Constants.IsEnzoicConsole || !wmiQueryProvider.IsDomainController()))
            {
                LoadState();
                return SubscriptionPlanChangedTypes.None;
            }
            else
                return SynchronizeAccountStatusInternal(true);
        }

        /// <summary>
        /// Changes the license key.
        /// </summary>
        public void ChangeLicenseKey(string newLicenseKey)
        {
            // Only the console can change the key; everywhere else this call does nothing.
            if (!Constants.IsEnzoicConsole) return;

            if (!string.IsNullOrWhiteSpace(newLicenseKey))
            {
                lock (syncObj)
                {
                    // Keys are compared ignoring case, so "abc" replacing "ABC" is a no-op.
                    if (!string.Equals(LicenseKey, newLicenseKey, StringComparison.OrdinalIgnoreCase))
                    {
                        // Set before the settings load and save so that the SettingsLoaded events
                        // they cause do not start a second, background resync.
                        bypassSettingsLoadedEvent = true;
                        try
                        {
                            var settings = readOnlySharedSettingsProvider.LoadForDomainWithoutCache();
                            // This also checks the stored key, so nothing is saved when shared
                            // settings already hold the new key, even if the in-memory LicenseKey
                            // differs.
                            if (!string.Equals(settings.ApiKey, newLicenseKey, StringComparison.OrdinalIgnoreCase))
                            {
                                var compositeSettings = settingsProvider.Load();
                                compositeSettings.SharedSettings.ApiKey = newLicenseKey;
                                settingsProvider.Save(compositeSettings);
                                // Runs while syncObj is held; the C# lock is reentrant, so the
                                // nested lock in SynchronizeAccountStatusInternal does not block
                                // on the same thread.
                                SynchronizeAccountStatus();
                            }
                        }
                        finally
                        {
                            bypassSettingsLoadedEvent = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the specified licensed and planned user counts exceed the available subscription license count for the current plan.
        /// </summary>
        /// <param name="licensedUserCount">User count from a detailed licensing report.</param>
        public bool ExceedsAvailableLicenseCount(int licensedUserCount)
        {
            return ExceedsAvailableLicenseCount(Plan, licensedUserCount);
        }

        /// <summary>
        /// Returns true if the specified licensed and planned user counts exceed the available subscription license count for the specified plan.
        /// </summary>
        /// <param name="plan">Plan object.</param>
        /// <param name="licensedUserCount">User count from a detailed licensing report.</param>
        public bool ExceedsAvailableLicenseCount(EnzoicApiUsagePlan plan, int licensedUserCount)
        {
            // An AvailableLicenseCount of -1 is treated as no limit; otherwise, with 100
            // available, 101 users exceed it and 100 do not.
            if (plan.AvailableLicenseCount == -1) return false;

            return licensedUserCount > plan.AvailableLicenseCount;
        }

        /// <summary>
        /// Returns the number by which the user count exceeds the maximum number of users allowed for the currently active plan, or zero if it does not.
        /// </summary>
        public int GetSubscriptionAvailableLicenseCountOverage(int policyUserCount)
        {
            return GetSubscriptionAvailableLicenseCountOverage(Plan, policyUserCount);
        }

        /// <summary>
        /// Returns the number by which the user count exceeds the maximum number of users allowed for the specified plan, or zero if it does not.
        /// </summary>
        /// <param name="plan">Plan object.</param>
        public int GetSubscriptionAvailableLicenseCountOverage(EnzoicApiUsagePlan plan, int policyUserCount)
        {
            // Example: with 100 available, 120 policy users give 20 and 80 give 0; a count of -1
            // always gives 0.
            if (plan.AvailableLicenseCount == -1)
                return 0;
            else
            {
                int userCountDifference = policyUserCount - plan.AvailableLicenseCount;
                return userCountDifference > 0 ? userCountDifference : 0;
            }
        }

        /// <summary>
        /// Returns true if the last known policy user count from the AD delegate info shared setting exceeds the last known license count.
        /// </summary>
        public bool IsLastKnownPolicyUserCountOverLicenseCount(string domain = null)
        {
            try
            {
                // The settings are loaded only to check that they exist; if they are null, the
                // result is false.
                var settings = readOnlySharedSettingsProvider.Load(domain);

                if (settings == null) return false;

                var currentDelegateData = readOnlySharedSettingsProvider.LoadCurrentDelegateData();
                // Missing delegate data or user counts become 0, which exceeds no non-negative
                // license count.
                int policyUserCount = currentDelegateData?.UserCounts?.PolicyUserCount ?? 0;
                return ExceedsAvailableLicenseCount(policyUserCount);
            }
            catch (Exception e)
            {
                // Any failure while reading is logged and treated as not over the limit.
                logger.Error(LogEventCategory.Persistence, LogEventFunctionalArea.Settings, e, $"Failed to read user counts from AD: {e.Message}");
            }

            return false;
        }

        #endregion  Instance methods


        #region Non-public methods

        /// <summary>
        /// Checks to see if any changes were detected between the current plan (if set) and the supplied plan.
        /// </summary>
        /// <param name="latestPlanData">Latest plan data from the EnzoicAPI, or null if newly subscribed.</param>
        /// <returns>
        /// Subscription plan change types if changes were detected.
        /// </returns>
        private SubscriptionPlanChangedTypes CheckForSubscriptionPlanChanges(EnzoicApiUsagePlan latestPlanData, SelmeRioSharedSettings settings)
        {
            lock (syncObj)
            {
                // Without a license key, no change is reported, whatever the plan or policies
                // hold.
                if (string.IsNullOrWhiteSpace(LicenseKey)) return SubscriptionPlanChangedTypes.None;

                var result = SubscriptionPlanChangedTypes.None;
                // True whenever fresh plan data was supplied; the feature-dependent policy checks
                // below run only in that case.
                bool subscribedUpdatePersisted = latestPlanData != null;
                bool multiPolicySupportEnabled = false;
                bool fullCredentialsMonitoringSupportEnabled = false;

                if (subscribedUpdatePersisted)
                {
                    // Each check compares against the Plan still held, so the caller must call
                    // this before replacing Plan; if Plan were null, every lifted comparison would
                    // report a change.
                    if (latestPlanData.PlanType != Plan?.PlanType)
                    {
                        result |= SubscriptionPlanChangedTypes.PlanType;
                    }

                    if (latestPlanData.PlanName != Plan?.PlanName)
                    {
                        result |= SubscriptionPlanChangedTypes.PlanName;
                    }

                    // Both feature lists are sorted first, so order is ignored: [A,B] equals
                    // [B,A], but [A] differs from [A,A].
                    var orderedPlan = (Plan?.EnabledFeatures ?? new AdFeatureTypes[0]).OrderBy(ef => ef).ToArray();
                    var orderedLatest = latestPlanData.EnabledFeatures.OrderBy(spf => spf).ToArray();
                    if (!orderedPlan.SequenceEqual(orderedLatest))
                    {
                        result |= SubscriptionPlanChangedTypes.EnabledFeatures;
                    }

                    // A change in either licensed users or available license count sets the same
                    // flag.
                    if (latestPlanData.LicensedUsers != Plan?.LicensedUsers || latestPlanData.AvailableLicenseCount != Plan?.AvailableLicenseCount)
                    {
                        result |= SubscriptionPlanChangedTypes.LicensedUserCount;
                    }

                    if (latestPlanData.EnableLicenseEnforcement != Plan?.EnableLicenseEnforcement)
                    {
                        result |= SubscriptionPlanChangedTypes.EnableLicenseEnforcement;
                    }

                    if (latestPlanData.PeakUsersForCurrentMonth != Plan?.PeakUsersForCurrentMonth)
                    {
                        result |= SubscriptionPlanChangedTypes.PeakUsersForCurrentMonth;
                    }

                    multiPolicySupportEnabled = latestPlanData.EnabledFeatures.Contains(AdFeatureTypes.MultipleMonitoringPolicies);
                    fullCredentialsMonitoringSupportEnabled = latestPlanData.EnabledFeatures.Contains(AdFeatureTypes.FullCredentialsMonitoring);
                }

                // These are the shared settings loaded at the start of the sync; a disabled
                // default policy is flagged even without new plan data.
                foreach (var policy in settings.RawMonitoringPolicies)
                {
                    if (policy.IsDefault && policy.Disabled)
                    {
                        result |= SubscriptionPlanChangedTypes.DefaultPolicyReEnabled;
                    }
                    if (subscribedUpdatePersisted)
                    {
                        // An enabled non-default policy under a plan lacking multi-policy support
                        // is flagged so that UpdateSharedSettingsWithUpdatedSubscriptionDetails
                        // disables it.
                        if (!policy.IsDefault && !multiPolicySupportEnabled && !policy.Disabled)
                        {
                            result |= SubscriptionPlanChangedTypes.OtherPolicyDisabledNoMultiSupport;
                        }
                        // Any policy with credential monitoring on under a plan lacking that
                        // feature is flagged so that its monitoring is switched off.
                        if (!fullCredentialsMonitoringSupportEnabled && policy.CredentialMonitoring.MonitoringEnabled)
                        {
                            result |= SubscriptionPlanChangedTypes.CredentialsMonitoringDisabled;
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Sends the license key to the API and updates the license status and subscription plan details.
        /// </summary>
        /// <param name="force">If true, always updates the subscription plan. If false, only does so if the provider currently does not have a plan licensed.</param>
        /// <returns>
        /// Types of subscription plan changes detected.
        /// </returns>
        private SubscriptionPlanChangedTypes SynchronizeAccountStatusInternal(bool force)
        {
            // Results are collected inside the lock and the events are raised after it is
            // released, so handlers never run while syncObj is held.
            SubscriptionPlanChangedTypes changes = SubscriptionPlanChangedTypes.None;
            bool raiseProductKeyChanged = false;
            bool raiseAccountKeyChanged = false;

            lock (syncObj)
            {
                bypassSettingsLoadedEvent = true;
                try
                {
                    var settings = readOnlySharedSettingsProvider.LoadForDomainWithoutCache();
                    // When called from the event handler, with force false, a sync happens only if
                    // the key differs or Plan is null.
                    if (force || NeedsAccountStatusResync(settings))
                    {
                        // ProductKeyChanged is raised only for a non-blank key that differs
                        // ignoring case; clearing the key does not raise it.
                        raiseProductKeyChanged = !string.IsNullOrWhiteSpace(settings.ApiKey) && !string.Equals(LicenseKey, settings.ApiKey, StringComparison.OrdinalIgnoreCase);
                        LicenseKey = settings.ApiKey;

                        try
                        {
                            if (!string.IsNullOrWhiteSpace(settings.ApiKey))
                            {
                                // The API call runs while syncObj is held, sending the domain DNS
                                // name and the key from the settings.
                                var accountStatus = apiClient.GetAccountStatus(adDataAccessProvider.GetDomainAttributes().DomainDnsName, settings.ApiKey);
                                LicenseKeyStatus = accountStatus.KeyStatus;

                                // For any status other than Ok, only the status is stored; Plan,
                                // the account keys and MultipleMonitoringPoliciesEnabled keep
                                // their previous values.
                                if (accountStatus.KeyStatus == ApiKeyStatus.Ok)
                                {
                                    var accountKey = accountKeyFactory(accountStatus.AccountKey);
                                    // The first key ever received is recorded without raising
                                    // AccountKeyChanged; later keys raise it only when their bytes
                                    // differ.
                                    if (AccountKey != null)
                                    {
                                        if (!AccountKey.Value.SequenceEqual(accountKey.Value))
                                        {
                                            accountKeys.Add(accountKey);
                                            raiseAccountKeyChanged = true;
                                        }
                                    }
                                    else
                                    {
                                        accountKeys.Add(accountKey);
                                    }

                                    // The order matters: changes are computed against the old Plan
                                    // before it is replaced.
                                    changes = CheckForSubscriptionPlanChanges(accountStatus.Plan, settings);
                                    Plan = accountStatus.Plan;
                                    // Sets a static flag on SelmeRioSharedSettings from the new
                                    // plan's features.
                                    SelmeRioSharedSettings.MultipleMonitoringPoliciesEnabled = Plan.EnabledFeatures.Contains(AdFeatureTypes.MultipleMonitoringPolicies);

                                    if (changes != SubscriptionPlanChangedTypes.None)
                                    {
                                        UpdateSharedSettingsWithUpdatedSubscriptionDetails(changes);
                                    }
                                }
                            }
                            else
                            {
                                // With a blank key, the status becomes InvalidKey but Plan is left
                                // as it was.
                                LicenseKeyStatus = ApiKeyStatus.InvalidKey;
                                SelmeRioSharedSettings.MultipleMonitoringPoliciesEnabled = false;
                            }
                        }
                        finally
                        {
                            // The state is saved even if the API call throws; the exception then
                            // leaves the method, so no key-change events are raised.
                            var isCurrentDelegate = settings.IsMachineTheCurrentDelegate(persistentSettings.MachineId);
                            SaveState(isCurrentDelegate);
                        }
                    }
                }
                finally
                {
                    bypassSettingsLoadedEvent = false;
                }
            }

            if (raiseProductKeyChanged)
                ProductKeyChanged?.Invoke(this, EventArgs.Empty);
            else
                logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "Product key did not change.");

            if (raiseAccountKeyChanged)
                AccountKeyChanged?.Invoke(this, EventArgs.Empty);
            else
                logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "Account key did not change.");

            return changes;
        }

        private void UpdateSharedSettingsWithUpdatedSubscriptionDetails(SubscriptionPlanChangedTypes planChangedTypes)
        {
            // Settings are freshly loaded and their subscription details overwritten from the new
            // Plan before the policies are adjusted.
            var compositeSettingsModel = settingsProvider.Load();

            compositeSettingsModel.SharedSettings.SubscriptionDetails.PlanType = Plan.PlanType;
            compositeSettingsModel.SharedSettings.SubscriptionDetails.PlanName = Plan.PlanName;
            compositeSettingsModel.SharedSettings.SubscriptionDetails.PlanFeatures = Plan.EnabledFeatures;
            compositeSettingsModel.SharedSettings.SubscriptionDetails.LicensedUsers = Plan.LicensedUsers;
            compositeSettingsModel.SharedSettings.SubscriptionDetails.PeakUsersForCurrentMonth = Plan.PeakUsersForCurrentMonth;

            foreach (var policy in compositeSettingsModel.SharedSettings.RawMonitoringPolicies)
            {
                // A disabled default policy is re-enabled whatever the change flags say.
                if (policy.IsDefault && policy.Disabled) policy.Disabled = false;

                // Non-default policies and credential monitoring are switched off only when the
                // matching flag was set by CheckForSubscriptionPlanChanges.
                if (!policy.IsDefault && !policy.Disabled && planChangedTypes.HasFlag(SubscriptionPlanChangedTypes.OtherPolicyDisabledNoMultiSupport))
                {
                    policy.Disabled = true;
                }

                if (policy.CredentialMonitoring.MonitoringEnabled && planChangedTypes.HasFlag(SubscriptionPlanChangedTypes.CredentialsMonitoringDisabled))
                {
                    policy.CredentialMonitoring.MonitoringEnabled = false;
                }
            }

            settingsProvider.Save(compositeSettingsModel);

            // Raised through taskFactory.Run rather than inline, since the caller still holds
            // syncObj at this point.
            taskFactory.Run(() => { SubscriptionDetailsChanged?.Invoke(this, new SubscriptionDetailsChangedEventArgs(planChangedTypes)); });
        }

        /// <summary>
        /// canUpdateSettingsInAd is true only on the constructor call; reloads from
        /// SynchronizeAccountStatus never write to AD.
        /// </summary>
        private void LoadState(bool canUpdateSettingsInAd = false)
        {
            EnzoicLicenseManagerState state = null;
            bool fromActiveDirectory = false;

            try
            {
                // && binds tighter than ||, so this means IsObveRio, or the console running on a
                // domain controller.
                if (Constants.IsObveRio || Constants.IsEnzoicConsole && wmiQueryProvider.IsDomainController())
                {
                    // Up to 10 read attempts, with 250 ms between them and none after the last; a
                    // missing file ends the loop at once with state still null.
                    for (int i = 1; i <= 10; ++i)
                    {
                        try
                        {
                            if (fileOperations.FileExists(Constants.LocalStorage.LicenseDataFile))
                            {
                                var raw = fileOperations.ReadAllBytes(Constants.LocalStorage.LicenseDataFile);
                                state = dataProtectionProvider.Decrypt<EnzoicLicenseManagerState>(raw);
                                logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "Successfully read license state from local store.");
                            }
                            break;
                        }
                        catch (Exception)
                        {
                            // After ten failures, state stays null and loading falls through to
                            // AD.
                            if (i < 10) Thread.Sleep(TimeSpan.FromMilliseconds(250));
                        }
                    }
                }
                if (state == null)
                {
                    logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "Local license state store was not found, trying to load from AD.");
                    // AD is used when there is no local file, when every read fails, or when this
                    // machine does not read the file at all.
                    var currentDelegateData = settingsProvider.LoadCurrentDelegateData();
                    if (currentDelegateData?.LicenseManagerState?.Length > 0)
                    {
                        // The record holds UTF-8 bytes of encrypted JSON text, the reverse of what
                        // SaveLicenseStateToActiveDirectory writes.
                        var encryptedText = Encoding.UTF8.GetString(currentDelegateData.LicenseManagerState);
                        var decryptedText = symmetricEncryptionProvider.DecryptString(encryptedText);

                        state = JsonConvert.DeserializeObject<EnzoicLicenseManagerState>(decryptedText);
                        logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "Successfully read license state from AD.");
                        fromActiveDirectory = true;
                    }
                }

                if (state != null)
                {
                    LicenseKey = state.LicenseKey;
                    LicenseKeyStatus = state.LicenseKeyStatus;
                    Plan = state.Plan;
                    accountKeys.Clear();
                    // Stored key bytes are turned back into AccountKey objects in their saved
                    // order, keeping the newest last.
                    accountKeys.AddRange(state.AccountKeys.Select(x => accountKeyFactoryByValue(x)));
                    SelmeRioSharedSettings.MultipleMonitoringPoliciesEnabled = Plan.EnabledFeatures.Contains(AdFeatureTypes.MultipleMonitoringPolicies);
                    logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "Successfully ingested license state.");

                    // State that came from AD is written to disk, where this machine uses a local
                    // file, so the next load can read it locally.
                    if (fromActiveDirectory)
                    {
                        SaveLicenseStateToDiskIfDomainController();
                    }

                    if (canUpdateSettingsInAd)
                    {
                        SaveLicenseStateToActiveDirectoryIfCurrentDelegateService();
                    }
                }
                else throw new ApplicationException("License state data does not exist.");
            }
            catch (Exception e)
            {
                logger.Error(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, e, "Corrupt, invalid, or missing license state detected. Initializing default state.");
                // Defaults: empty key, InvalidKey, an empty plan and no account keys;
                // NeedsAccountStatusResync then returns true for any non-blank settings key.
                LicenseKey = string.Empty;
                LicenseKeyStatus = ApiKeyStatus.InvalidKey;
                Plan = new EnzoicApiUsagePlan();
                accountKeys.Clear();
            }
        }

        private void SaveState(bool machineIsCurrentDelegate)
        {
            try
            {
                // Returns the built state whether or not the file was written, so the AD decision
                // below still applies.
                var state = SaveLicenseStateToDiskIfDomainController();

                if (state != null)
                {
                    // AD is written only when IsObveRio is set and this machine is the current
                    // delegate; with plain bools, & gives the same result as &&.
                    if (Constants.IsObveRio & machineIsCurrentDelegate)
                        SaveLicenseStateToActiveDirectory(state);
                    else
                        logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "NOT updating license state in AD.");
                }

            }
            catch (Exception e)
            {
                // Save failures are logged and swallowed, so a failed save in the sync's finally
                // block never replaces an exception from the API call.
                logger.Critical(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, e, "Failed to save license state data.");
            }
        }

        private EnzoicLicenseManagerState SaveLicenseStateToDiskIfDomainController()
        {
            // The state is built from the current fields and encrypted with the data protection
            // provider before deciding whether to write it.
            var data = new EnzoicLicenseManagerState(LicenseKey, LicenseKeyStatus, Plan, accountKeys.Select(x => x.Value));
            var raw = dataProtectionProvider.Encrypt(data);

            if (Constants.IsObveRio || Constants.IsEnzoicConsole && wmiQueryProvider.IsDomainController())
            {
                logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "Updating local license state.");
                // Writes use the same 10-try, 250 ms retry as reads; after the tenth failure, the
                // loop ends without logging and the data is still returned.
                for (int i = 1; i <= 10; ++i)
                {
                    try
                    {
                        fileOperations.WriteAllBytes(Constants.LocalStorage.LicenseDataFile, raw);
                        logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "Successfully updated local license state.");
                        break;
                    }
                    catch (Exception)
                    {
                        if (i < 10) Thread.Sleep(TimeSpan.FromMilliseconds(250));
                    }
                }
            }
            else
            {
                logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "NOT updating local license state.");
            }
            return data;
        }

        private void SaveLicenseStateToActiveDirectoryIfCurrentDelegateService()
        {
            // Current delegate status is judged from freshly loaded shared settings and this
            // machine's persistent MachineId.
            var sharedSettings = readOnlySharedSettingsProvider.LoadForDomainWithoutCache();
            var isCurrentDelegate = sharedSettings.IsMachineTheCurrentDelegate(persistentSettings.MachineId);
            if (Constants.IsObveRio & isCurrentDelegate)
            {
                var data = new EnzoicLicenseManagerState(LicenseKey, LicenseKeyStatus, Plan, accountKeys.Select(x => x.Value));
                SaveLicenseStateToActiveDirectory(data);
            }
            else
                logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "NOT updating license state in AD because this machine is not the delegate.");
        }

        private void SaveLicenseStateToActiveDirectory(EnzoicLicenseManagerState data)
        {
            // The AD write is handed to taskFactory.Run; adUpdateSyncObj keeps concurrent writes
            // from overlapping.
            taskFactory.Run(() =>
            {
                lock (adUpdateSyncObj)
                {
                    logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "Updating license state in AD.");
                    // The state is serialized to JSON, encrypted to a string and stored as UTF-8
                    // bytes, mirroring the read in LoadState.
                    var encryptedText = symmetricEncryptionProvider.EncryptString(JsonConvert.SerializeObject(data));
                    var raw = Encoding.UTF8.GetBytes(encryptedText);
                    // A missing record is replaced by a new one; otherwise only
                    // LicenseManagerState is changed and the other fields are saved back as
                    // loaded.
                    var currentDelegateData = settingsProvider.LoadCurrentDelegateData() ?? new EnzoicAdCurrentDelegate();
                    currentDelegateData.LicenseManagerState = raw.ToArray();
                    settingsProvider.SaveCurrentDelegateData(currentDelegateData);
                    logger.Info(LogEventCategory.Persistence, LogEventFunctionalArea.Licensing, "Successfully updated license state in AD.");
                }
            });
        }

        private void ReadOnlySharedSettingsProviderOnSettingsLoaded(object sender, SharedSettingsLoadedEventArgs e)
        {
            // Loads made by this class while the flag is set are ignored here.
            if (!bypassSettingsLoadedEvent)
            {
                bool resync;
                lock (syncObj)
                {
                    // Only the check runs under syncObj; the resync itself runs through
                    // taskFactory with force false, so it checks again inside its own lock.
                    resync = NeedsAccountStatusResync(e.Settings);
                }
                if (resync)
                {
                    taskFactory.Run(() => { SynchronizeAccountStatusInternal(false); });
                }
            }
        }

        private bool NeedsAccountStatusResync(SelmeRioSharedSettings settings)
        {
            // The key comparison ignores case, so settings "ABC" against a held "abc" needs no
            // resync; a null Plan always does.
            return !string.Equals(LicenseKey, settings.ApiKey, StringComparison.OrdinalIgnoreCase) || Plan == null;
        }

        #endregion  Non-public methods
    }
}
