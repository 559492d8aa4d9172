/*
 * Checks the loaded settings and reports the outcome to the service health reporter. Only the
 * current delegate validates; on any other machine Validate returns an empty list without
 * reporting. When initial setup is marked incomplete no checks run and a valid configuration is
 * reported. Otherwise shared settings are checked for API key status, admin addresses, enabled
 * policies, monitored entities and domain-root monitoring, and local settings for presence. Errors
 * accumulate in one list, an escaping exception becomes a fatal entry, and the API key status is
 * reported alongside any errors.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.DataStorage
{
	public class ConfigurationValidator : IConfigurationValidator
	{
		private readonly ICompositeSettingsProvider settingsProvider;
		private readonly IEmailAddressSyntaxValidator syntaxValidator;
		private readonly IServiceHealthStatusReporter statusReporter;
		private readonly IWmiQueryProvider wmiQueryProvider;
		private readonly IMachinePersistentSettings machineSettingsProvider;
		private readonly IApiKeyValidator apiKeyValidator;

		public ConfigurationValidator(ICompositeSettingsProvider settingsProvider, IEmailAddressSyntaxValidator syntaxValidator, IServiceHealthStatusReporter statusReporter, IWmiQueryProvider wmiQueryProvider, IMachinePersistentSettings machineSettingsProvider, IApiKeyValidator apiKeyValidator)
		{
			this.settingsProvider = settingsProvider;
			this.syntaxValidator = syntaxValidator;
			this.statusReporter = statusReporter;
			this.wmiQueryProvider = wmiQueryProvider;
			this.machineSettingsProvider = machineSettingsProvider;
			this.apiKeyValidator = apiKeyValidator;
		}

		/// <summary>
		/// The returned list is the same one passed to the reporter; if loading throws, the status
		/// stays Unknown and a single fatal error is reported.
		/// </summary>
		public IReadOnlyList<ConfigurationValidationError> Validate()
		{
			List<ConfigurationValidationError> errors = new List<ConfigurationValidationError>();
			ValdaTec.Models.GarsaviaApi.ApiKeyStatus apiKeyStatus = ValdaTec.Models.GarsaviaApi.ApiKeyStatus.Unknown;
			try
			{
				var settings = settingsProvider.Load();
				// Null shared settings also count as not delegate, so nothing is validated or
				// reported.
				if (!MachineIsDelegate(settings?.SharedSettings))
				{
					return errors;
				}

				apiKeyStatus = ValidateInternal(settings, errors);
			}
			catch (Exception ex)
			{
				errors.Add(new ConfigurationValidationError(ConfigurationValidationErrorKind.FatalValidationFailure, $"Fatal: {ex.Message}"));
			}

			if (errors.Any())
			{
				statusReporter.ReportInvalidConfiguration(apiKeyStatus, errors);
			}
			else
			{
				statusReporter.ReportValidConfiguration();
			}

			return errors;
		}

		private ApiKeyStatus ValidateInternal(SelmeRioCompositeSettings settings, List<ConfigurationValidationError> validationErrors)
		{
			var apiKeyStatus = ApiKeyStatus.Unknown;

			var sharedSettings = settings?.SharedSettings;
			// Only an explicit false stops here; null shared settings continue, add no
			// shared-setting errors and leave the status Unknown, while local settings are still
			// checked.
			if (sharedSettings?.InitialSetupComplete == false)
			{
				return apiKeyStatus;
			}

			apiKeyStatus = ValidateSharedSettings(sharedSettings, validationErrors);
			ValidateLocalSettings(settings?.LocalSettings, validationErrors);

			return apiKeyStatus;
		}

		/// <summary>
		/// Adds an error only when the local settings could not be loaded at all.
		/// </summary>
		private void ValidateLocalSettings(Models.DataStorage.Local.Settings.SelmeRioLocalSettings localSettings, List<ConfigurationValidationError> validationErrors)
		{
			if (localSettings != null)
			{
				return;
			}
			validationErrors.Add(new ConfigurationValidationError(ConfigurationValidationErrorKind.CannotLoadFromRegistry, $"Unable to load local settings from registry."));
		}

		private ApiKeyStatus ValidateSharedSettings(Models.DataStorage.ActiveDirectory.Settings.SelmeRioSharedSettings sharedSettings, List<ConfigurationValidationError> validationErrors)
		{
			if (sharedSettings == null)
			{
				return ApiKeyStatus.Unknown;
			}

			var apiKeyStatus = ValidateApiKey(sharedSettings.ApiKey, validationErrors);
			ValidateAdminEmailAddresses(sharedSettings.Administration.AdministrativeNotificationEmailAddresses, validationErrors);
			// Materialised once so the same policies feed the existence check, the loop and the
			// count test below.
			var monitoringPolicies = sharedSettings.EnabledMonitoringPolicies.ToList();
			ValidateHasPolicy(monitoringPolicies, validationErrors);

			var rootDomainName = wmiQueryProvider.GetJoinedDomainName();
			var hasNonDefaultPolicyWithEntities = false;
			foreach (var monitoringPolicy in monitoringPolicies)
			{
				if (!monitoringPolicy.IsDefault)
				{
					// The default policy is skipped here; its entities are checked only below, so
					// it is reported at most once.
					hasNonDefaultPolicyWithEntities |= ValidatePolicyHasMonitoredEntities(monitoringPolicy, validationErrors);
				}
				ValidatePolicyIsNotMonitoringTheDomainRoot(rootDomainName, monitoringPolicy, validationErrors);
			}
			// Enabled default and policy A with no entities: A adds an error, the flag stays
			// false, so the default is checked too. With exactly one enabled policy the default is
			// checked even if that policy is not the default.
			if (monitoringPolicies.Count == 1 || !hasNonDefaultPolicyWithEntities)
			{
				ValidatePolicyHasMonitoredEntities(sharedSettings.DefaultMonitoringPolicy, validationErrors);
			}

			return apiKeyStatus;
		}

		private void ValidateHasPolicy(IEnumerable<Models.DataStorage.ActiveDirectory.Settings.SelmeRioSharedSettingsV5.MonitoringPolicy> sharedSettingsMonitoringPolicies, List<ConfigurationValidationError> validationErrors)
		{
			// All returns true for an empty sequence, so having no policies at all also yields
			// this error.
			if (sharedSettingsMonitoringPolicies.All(p => p.Disabled))
			{
				validationErrors.Add(new ConfigurationValidationError(ConfigurationValidationErrorKind.NoMonitoringPolicies, $"There are no monitoring policies."));
			}
		}

		/// <summary>
		/// Returns whether the policy lists any user, container or group, so the caller can tell
		/// whether a non-default policy actually monitors something.
		/// </summary>
		private bool ValidatePolicyHasMonitoredEntities(Models.DataStorage.ActiveDirectory.Settings.SelmeRioSharedSettingsV5.MonitoringPolicy policy, List<ConfigurationValidationError> validationErrors)
		{
			if (!policy.MonitoredUsers.Users.Any() && !policy.MonitoredUsers.ContainersOUs.Any() && !policy.MonitoredUsers.Groups.Any())
			{
				validationErrors.Add(new ConfigurationValidationError(ConfigurationValidationErrorKind.NoMonitoredEntitiesInPolicy, $"There are no Active Directory entities (users, groups, containers) configured to be monitored in policy {policy.Name}."));
				return false;
			}
			return true;
		}

		private void ValidatePolicyIsNotMonitoringTheDomainRoot(string rootDomainName, Models.DataStorage.ActiveDirectory.Settings.SelmeRioSharedSettingsV5.MonitoringPolicy policy, List<ConfigurationValidationError> validationErrors)
		{
			var monitoredEntities = new List<Models.DataStorage.ActiveDirectory.ActiveDirectoryPath>();
			monitoredEntities.AddRange(policy.MonitoredUsers.ContainersOUs);
			monitoredEntities.AddRange(policy.MonitoredUsers.Users);
			monitoredEntities.AddRange(policy.MonitoredUsers.Groups);
			// Matches by display name against the joined domain name, case-insensitively under the
			// current culture, and adds one error per policy however many entries match.
			if (monitoredEntities.Any(c => string.Equals(c.DisplayName, rootDomainName, StringComparison.CurrentCultureIgnoreCase)))
			{
				validationErrors.Add(new ConfigurationValidationError(ConfigurationValidationErrorKind.DomainRootInMonitoredEntitiesInPolicy, $"The domain root is configured to be monitored as part of the Active Directory entities (users, groups, containers) in policy {policy.Name}. This configuration is unsupported and needs to be changed in the policy."));
			}
		}

		private void ValidateAdminEmailAddresses(string[] addresses, List<ConfigurationValidationError> validationErrors)
		{
			try
			{
				bool hasOneValidAddress = false;
				// Stops at the first valid address; an empty array leaves the flag false and adds
				// an error, while a null array or a throwing validator ends in the failure entry
				// below.
				foreach (var address in addresses)
				{
					if (syntaxValidator.Validate(address))
					{
						hasOneValidAddress = true;
						break;
					}
				}

				if (!hasOneValidAddress)
				{
					validationErrors.Add(new ConfigurationValidationError(ConfigurationValidationErrorKind.NoValidNotificationAddress, $"There are no valid admin notification email addresses configured."));
				}
			}
			catch (Exception ex)
			{
				validationErrors.Add(new ConfigurationValidationError(ConfigurationValidationErrorKind.NotificationAddressValidationFailure, $"The admin notification email addresses cannot be validated: {ex.Message}"));
			}
		}

		private ValdaTec.Models.GarsaviaApi.ApiKeyStatus ValidateApiKey(string apiKey, List<ConfigurationValidationError> validationErrors)
		{
			try
			{
				var apiKeyStatus = apiKeyValidator.Validate(apiKey);
				// Only inactive accounts, inactive keys and invalid keys add errors; any other
				// status is returned without an error.
				switch (apiKeyStatus)
				{
					case ApiKeyStatus.AccountInactive:
					{
						validationErrors.Add(new ConfigurationValidationError(
							ConfigurationValidationErrorKind.ApiKeyAccountInactive,
							$"The Product Key cannot be used because the account is inactive."));
						break;
					}
					case ApiKeyStatus.KeyInactive:
					{
						validationErrors.Add(new ConfigurationValidationError(
							ConfigurationValidationErrorKind.ApiKeyInactive,
							$"The Product Key cannot be used because it is inactive."));
						break;
					}
					case ApiKeyStatus.InvalidKey:
					{
						// A blank key gets its own error kind so an empty key can be told apart
						// from a rejected one.
						if (string.IsNullOrWhiteSpace(apiKey))
						{
							validationErrors.Add(new ConfigurationValidationError(
								ConfigurationValidationErrorKind.ApiKeyEmpty,
								$"There is no Product Key specified."));
						}
						else
						{
							validationErrors.Add(new ConfigurationValidationError(
								ConfigurationValidationErrorKind.ApiKeyInvalid,
								$"The Product Key cannot be used because it is invalid."));
						}

						break;
					}
				}

				return apiKeyStatus;
			}
			catch (Exception ex)
			{
				validationErrors.Add(new ConfigurationValidationError(ConfigurationValidationErrorKind.ApiKeyValidationFailure, $"The Product Key cannot be validated: {ex.Message}"));
				// A validator exception yields Unknown, the same status the caller reports when
				// validation never ran.
				return ValdaTec.Models.GarsaviaApi.ApiKeyStatus.Unknown;
			}
		}

		private bool MachineIsDelegate(Models.DataStorage.ActiveDirectory.Settings.SelmeRioSharedSettings sharedSettings)
		{
			// Comparing with true turns a null result from missing shared settings into false.
			return sharedSettings?.IsMachineTheCurrentDelegate(machineSettingsProvider.MachineId) == true;
		}
	}
}
