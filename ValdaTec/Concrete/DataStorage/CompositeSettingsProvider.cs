/*
 * Reads and writes the composite settings: shared settings held as a payload in Active Directory
 * plus per-machine local settings, on top of the read-only base provider. Save refuses to run when
 * any server reports a schema version above 5. Otherwise it clamps out-of-range values, audits a
 * JSON diff against the currently loaded settings and optionally rewrites the logging config file.
 * It then writes local settings and the shared payload, and last asks the converter to downgrade
 * for prior versions. License calls go through a lazily created manager whose account-key event is
 * relayed to this class's subscribers. Server listing filters AD server payloads by machine
 * identity and heartbeat age.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.DirectoryServices;
using Newtonsoft.Json;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Exceptions;
using System.Security.AccessControl;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.InternalLibraries.Diffing;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Models.Audit;
using ValdaTec.Models.Events;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.DataStorage
{
	/// <summary>
	/// Adds saving, license status checks and AD server lookups to the read-only provider; loading
	/// itself is done by the base class's LoadInternal.
	/// </summary>
	public class CompositeSettingsProvider : ReadonlyCompositeSettingsProvider, ICompositeSettingsProvider {
		private readonly IAdDataAccessProvider adDataAccessProvider;
		private readonly IAdServerVersionChecker adServerVersionChecker;
		private readonly ILoggerService loggerService;
		private readonly IDateTimeProvider dateTimeProvider;
		private readonly ISettingsConverter settingsConverter;
		private readonly SelmeRioVersion runningVersion;
		private readonly IJsonDiffer jsonDiffer;
		/// <summary>
		/// Lazy, so the license manager is only created on first use: the first AccountKeyChanged
		/// subscriber, CheckApiKey or the account status sync.
		/// </summary>
		private readonly Lazy<IGarsaviaLicenseManager> licenseManager;
		/// <summary>
		/// Guards both the relayed handler delegate and the hooked flag, so concurrent add/remove
		/// calls cannot double-subscribe or lose handlers.
		/// </summary>
		private readonly object accountKeyEventSyncObj = new object();
		private EventHandler<AccountKeyChangedEventArgs> accountKeyChanged;
		/// <summary>
		/// Set once the provider has subscribed to the license manager, so it subscribes at most
		/// once however many handlers are added.
		/// </summary>
		private bool licenseManagerEventsHooked;

		public CompositeSettingsProvider(IReadOnlySharedSettingsProvider readOnlySharedSettingsProvider, IAdDataAccessProvider adDataAccessProvider, IAdServerVersionChecker adServerVersionChecker, IMachinePersistentSettings machineSettingsPersist, ILoggerService loggerService, IAssemblyFileVersionExtractor versionExtractor, IDateTimeProvider dateTimeProvider, ISettingsConverter settingsConverter, IJsonDiffer jsonDiffer, IFileOperations fileOperations, Lazy<IGarsaviaLicenseManager> licenseManager)
			: base(readOnlySharedSettingsProvider, machineSettingsPersist, fileOperations)
		{
			this.licenseManager = licenseManager;
			this.adDataAccessProvider = adDataAccessProvider;
			this.adServerVersionChecker = adServerVersionChecker;
			this.loggerService = loggerService;
			this.dateTimeProvider = dateTimeProvider;
			this.settingsConverter = settingsConverter;
			this.jsonDiffer = jsonDiffer;
			// A failure to read the assembly version is swallowed, leaving runningVersion at its
			// default value, which Save then writes as GarsaviaVersion when this machine is the
			// delegate.
			try
			{
				runningVersion = versionExtractor.ExtractVersion(Assembly.GetExecutingAssembly());
			}
			catch (Exception)
			{ }
		}

		public SelmeRioCompositeSettings Load() {
			return LoadInternal();
		}

		public SelmeRioCompositeSettings Load(bool noCache)
		{
			return LoadInternal(null, noCache);
		}

		/// <summary>
		/// Adding the first handler forces creation of the license manager and hooks its event;
		/// removing a handler only drops it from the local delegate, and the subscription on the
		/// license manager stays in place.
		/// </summary>
		public event EventHandler<AccountKeyChangedEventArgs> AccountKeyChanged
		{
			add
			{
				lock (accountKeyEventSyncObj)
				{
					if (!licenseManagerEventsHooked)
					{
						licenseManager.Value.AccountKeyChanged += LicenseManager_AccountKeyChanged;
						licenseManagerEventsHooked = true;
					}

					accountKeyChanged += value;
				}
			}
			remove
			{
				lock (accountKeyEventSyncObj)
				{
					accountKeyChanged -= value;
				}
			}
		}

		/// <summary>
		/// With no settings passed, uncached settings are loaded. A missing or whitespace key
		/// returns InvalidKey without touching the license manager; otherwise the status sync runs,
		/// possibly saving plan changes, and the manager's current status is returned.
		/// </summary>
		public ApiKeyStatus CheckApiKey(SelmeRioCompositeSettings settings = null, bool forceSaveAccountStatus = false)
		{
			settings = settings ?? Load(true);
			if (string.IsNullOrWhiteSpace(settings?.SharedSettings?.ApiKey))
			{
				loggerService.Warn(LogEventCategory.API, LogEventFunctionalArea.Licensing, "No API key is configured.");
				return ApiKeyStatus.InvalidKey;
			}

			GetAccountStatusAndSaveAnySubscriptionPlanChanges(settings, forceSaveAccountStatus);
			return licenseManager.Value.LicenseKeyStatus;
		}

		/// <summary>
		/// The sync always runs. The plan is only written back when saving is forced, the sync
		/// reported no change, the key is Ok, a plan exists, stored details exist, CanSave passes
		/// and at least one plan field differs.
		/// </summary>
		public SubscriptionPlanChangedTypes GetAccountStatusAndSaveAnySubscriptionPlanChanges(SelmeRioCompositeSettings settings = null, bool forceSaveAccountStatus = false)
		{
			var manager = licenseManager.Value;
			var changes = manager.SynchronizeAccountStatus();

			if (forceSaveAccountStatus && changes == SubscriptionPlanChangedTypes.None && manager.LicenseKeyStatus == ApiKeyStatus.Ok && manager.Plan != null)
			{
				settings = settings ?? Load(true);
				var details = settings?.SharedSettings?.SubscriptionDetails;
				// Features are compared in order with null treated as empty, so null versus empty
				// counts as equal but the same features in a different order count as a change.
				if (details != null && CanSave()
					&& (details.PlanType != manager.Plan.PlanType
						|| !string.Equals(details.PlanName, manager.Plan.PlanName)
						|| details.LicensedUsers != manager.Plan.LicensedUsers
						|| details.PeakUsersForCurrentMonth != manager.Plan.PeakUsersForCurrentMonth
						|| !(details.PlanFeatures ?? new AdFeatureTypes[0]).SequenceEqual(manager.Plan.EnabledFeatures ?? new AdFeatureTypes[0])))
				{
					details.PlanType = manager.Plan.PlanType;
					details.PlanName = manager.Plan.PlanName;
					details.PlanFeatures = manager.Plan.EnabledFeatures;
					details.LicensedUsers = manager.Plan.LicensedUsers;
					details.PeakUsersForCurrentMonth = manager.Plan.PeakUsersForCurrentMonth;
					// Goes through the full Save path, so this write is also audited, copied to
					// local settings and downgraded for prior versions.
					Save(settings);
					loggerService.Info(LogEventCategory.API, LogEventFunctionalArea.Licensing, "Saved the account status subscription details to the shared settings.");
				}
			}

			return changes;
		}

		/// <summary>
		/// Previous and current keys are read from the manager when the event fires, and this
		/// provider is passed as sender instead of the manager.
		/// </summary>
		private void LicenseManager_AccountKeyChanged(object sender, EventArgs e)
		{
			var manager = licenseManager.Value;
			accountKeyChanged?.Invoke(this, new AccountKeyChangedEventArgs(manager.PreviousAccountKey, manager.AccountKey));
		}

		public IReadOnlyList<GarsaviaAdServer> GetServerContainers(bool includeOffline, bool includeOfflineDelegate, bool includeSelf)
		{
			var retVal = new List<GarsaviaAdServer>();
			var settings = Load();
			if (settings?.SharedSettings != null)
			{
				var servers = adDataAccessProvider.ReadChildUrlPayloads<GarsaviaAdServer>(AdContainerId.GarsaviaServers().DistinguishedName.ToString());
				foreach (var s in servers)
				{
					// The local machine is matched case-insensitively by MachineId; it is added
					// only when includeSelf is set and is never subject to the offline filter.
					if (string.Equals(s.MachineId, MachineSettingsPersist.MachineId, StringComparison.CurrentCultureIgnoreCase))
					{
						if (includeSelf)
						{
							retVal.Add(s);
						}
						continue;
					}

					//Lots of reasons for this.. if someone uninstalled, if dynamic dns, firewall changes, etc
					if (includeOffline)
					{
						retVal.Add(s);
					}
					else
					{
						double msOffset;
						// Online servers are always kept; an offline server is kept only when it
						// is the current delegate and includeOfflineDelegate is set.
						if (!Utilities.IsServerOffline(dateTimeProvider.UtcNow, s.LastHeartbeatUtc, out msOffset)
							|| (settings.SharedSettings.IsMachineTheCurrentDelegate(s.MachineId) && includeOfflineDelegate)
						   )
						{
							retVal.Add(s);
						}
					}
				}
			}
			return retVal;
		}

		public void SaveCurrentDelegateData(GarsaviaAdCurrentDelegate data)
		{
			adDataAccessProvider.WriteUrlPayload(AdContainerId.GarsaviaCurrentDelegate().DistinguishedName.ToString(), data);
		}

		/// <summary>
		/// Any server reporting SchemaVersion above 5 blocks saving. When a list is passed, the
		/// trimmed, non-blank DNS names of servers at the highest reported version are appended to
		/// it; for versions 6, 7 and 7 the two version-7 names are added and false is returned.
		/// </summary>
		public bool CanSave(List<string> updatableServerNames = null)
		{
			var result = adServerVersionChecker.CheckServerVersions();

			var newerVersions = result.Items.Where(x => x.SchemaVersion > 5).OrderByDescending(x => x.SchemaVersion).ToList();

			if (newerVersions.Any())
			{
				if (updatableServerNames != null)
				{
					var serverNames = newerVersions.Where(x => x.SchemaVersion == newerVersions.First().SchemaVersion).Select(x => x.ServerDnsName.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
					updatableServerNames.AddRange(serverNames);
				}

				return false;
			}

			return true;
		}

		public void Save(SelmeRioCompositeSettings settings)
		{
			List<string> serverNames = new List<string>();
			if (!CanSave(serverNames))
			{
				// An empty list means servers with a newer schema were found but none had a usable
				// DNS name, so a fallback text is logged and carried in the message instead.
				var names = serverNames.Any() ? string.Join(Environment.NewLine, serverNames) : "None Available (Invalid state detected)";
				loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.Settings, $@"Attempted to write settings in an older format. Settings can be updated by the following machine(s): 
{names}
 only.");
				throw new IncompatibleVersionException($@"You have multiple versions of Garsavia for Active Directory installed on the domain controllers for this domain.  This is not a recommended configuration.

As this system is running an older version, you will not be able to update settings from here to avoid incompatible settings changes.  To update settings you will need to use the Garsavia Console on a system that has the most recent version of Garsavia installed, or update this system to the latest version (recommended).", serverNames);
			}

			// Runs before the diff, so the audit records the clamped values; the caller's settings
			// object is changed in place.
			FixCertainValuesIfNeeded(settings);

			try
			{
				// The diff is taken against freshly loaded settings; failures while loading,
				// finding the user or diffing are only logged and do not stop the save.
				var oldSettings = LoadInternal();
				var whoChanged = Utilities.GetCurrentProcessUsername(loggerService);
				var diffToken = jsonDiffer.Diff(oldSettings, settings);
				if (diffToken != null)
				{
					loggerService.Audit(new SettingsChangedAuditEvent(LogEventCategory.LDAP, LogEventFunctionalArea.Settings, whoChanged, diffToken, AuditEventKind.SettingsChanged), false);
				}
			}
			catch (Exception ex)
			{
				loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.Settings,
					$"Unable to create SavedSettings diff: {ex.Message} {Environment.NewLine} {ex.StackTrace}");
			}

			if (settings.LoggingConfig.VerbosityChanged)
			{
				// Up to three attempts with 100 ms pauses between them; only the third failure is
				// logged, and a successful write leaves the loop through the break.
				for (int i = 1; i <= 3; i++)
				{
					try
					{
						string json = JsonConvert.SerializeObject(settings.LoggingConfig, JsonHelpers.GetSerializerSettings(Formatting.Indented));
						FileOperations.WriteAllText(Constants.LocalStorage.LoggingConfigFile, json);
					}
					catch (Exception ex)
					{
						if (i < 3)
						{
							Thread.Sleep(TimeSpan.FromMilliseconds(100));
						}
						else
						{
							loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.Settings,
								$"Unable to save logging configuration: {ex.Message} {Environment.NewLine} {ex.StackTrace}");
						}

						continue;
					}

					break;
				}
			}

			// The updater ignores the current local settings and replaces them with the passed
			// object.
			MachineSettingsPersist.UpdateLocalSettings(x => settings.LocalSettings);

			// The running version is stamped only when this machine is the current delegate;
			// otherwise whatever version the passed settings carry is written unchanged.
			if (settings.SharedSettings.IsMachineTheCurrentDelegate(MachineSettingsPersist.MachineId))
				settings.SharedSettings.GarsaviaVersion = runningVersion;
			adDataAccessProvider.WriteUrlPayload(AdContainerId.GarsaviaGlobalSettingsVersion().DistinguishedName.ToString(), settings.SharedSettings);
			// Runs after the shared payload is written, so the downgrade works from the newly
			// saved settings.
			SyncSettingsToPriorVersions();
		}

		/// <summary>
		/// Clamps NetworkTimeout to 1000–20000 (500 becomes 1000, 30000 becomes 20000), defaults a
		/// blank timezone to UTC, keeps the default policy enabled, raises MaxRepeatCharacters to
		/// at least 2, and passes both password lengths through SanitizePasswordLength.
		/// </summary>
		private static void FixCertainValuesIfNeeded(SelmeRioCompositeSettings settings)
		{
			if (settings.SharedSettings.General.NetworkTimeout < 1000)
			{
				settings.SharedSettings.General.NetworkTimeout = 1000;
			}

			if (settings.SharedSettings.General.NetworkTimeout > 20000)
			{
				settings.SharedSettings.General.NetworkTimeout = 20000;
			}

			if (string.IsNullOrWhiteSpace(settings.SharedSettings.Administration.AdminNotificationLocalization.WindowsTimezoneId))
			{
				settings.SharedSettings.Administration.AdminNotificationLocalization.WindowsTimezoneId = TimeZoneInfo.Utc.Id;
			}

			foreach (var policy in settings.SharedSettings.RawMonitoringPolicies)
			{
				if (policy.IsDefault && policy.Disabled)
				{
					policy.Disabled = false;
				}

				if (policy.PasswordPolicy.RepeatingCharacterBlockingPolicy.MaxRepeatCharacters < 2)
				{
					policy.PasswordPolicy.RepeatingCharacterBlockingPolicy.MaxRepeatCharacters = 2;
				}

				var sanitizedMaximum = Utilities.SanitizePasswordLength(policy.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength);
				if (policy.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength != sanitizedMaximum)
				{
					policy.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength = sanitizedMaximum;
				}

				var sanitizedMinimum = Utilities.SanitizePasswordLength(policy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength);
				if (policy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength != sanitizedMinimum)
				{
					policy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength = sanitizedMinimum;
				}

				// When both limits are enabled and min ≥ max, max is raised to min + 1 (min 12,
				// max 10 gives max 13); when max is already 256, min is lowered to 255 instead.
				if (policy.PasswordPolicy.MinimumPasswordLengthPolicy.Enabled && policy.PasswordPolicy.MaximumPasswordLengthPolicy.Enabled && policy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength >= policy.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength)
				{
					if (policy.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength == 256)
					{
						policy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength = 255;
					}
					else
					{
						policy.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength = policy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength + 1;
					}
				}
			}
		}

		private void SyncSettingsToPriorVersions()
		{
			settingsConverter.Downgrade();
		}
	}
}
