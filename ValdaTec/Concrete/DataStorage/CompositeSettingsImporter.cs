/*
 * Imports a YAML settings file into the stored composite settings and the remote service in two
 * phases: first validate, then apply. ImportSettings deserializes the file and runs
 * ValidateImportData. Only when that returns no errors does it load the current settings,
 * overwrite the local and shared values, save them, and then push the cloud alert-email and
 * mail-server settings under the saved default policy's id. Validation can also switch off an
 * email customization or drop a missing logo by editing the deserialized data, and those edits
 * carry into the apply phase. Errors reach the caller as a list of messages rather than as
 * exceptions, while skipped items are only logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.EntitySearch;
using TimeZoneConverter;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValdaTec.Concrete.DataStorage
{
    /// <summary>
    /// Holds its collaborators for the life of the instance and keeps no other state, so separate
    /// ImportSettings calls share nothing except what the settings provider persists between them.
    /// </summary>
    public class CompositeSettingsImporter : ICompositeSettingsImporter
    {
        private readonly ILoggerService logger;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IEmailAddressSyntaxValidator emailAddressSyntaxValidator;
        private readonly IApiKeyValidator apiKeyValidator;
        private readonly IEntityFinder entityFinder;
        private readonly IGarsaviaApiClient apiClient;
        private readonly IFileOperations fileOperations;
        private readonly IImageResizeProvider resizeProvider;

        public CompositeSettingsImporter(ILoggerService logger, ICompositeSettingsProvider settingsProvider,
            IEmailAddressSyntaxValidator emailAddressSyntaxValidator, IApiKeyValidator apiKeyValidator,
            IEntityFinder entityFinder, IGarsaviaApiClient apiClient, IFileOperations fileOperations, IImageResizeProvider resizeProvider)
        {
            this.logger = logger;
            this.settingsProvider = settingsProvider;
            this.emailAddressSyntaxValidator = emailAddressSyntaxValidator;
            this.apiKeyValidator = apiKeyValidator;
            this.entityFinder = entityFinder;
            this.apiClient = apiClient;
            this.fileOperations = fileOperations;
            this.resizeProvider = resizeProvider;
        }

        /// <summary>
        /// Returns the messages the caller should show. An empty list means validation passed and
        /// every apply step ran without throwing. A missing file, any validation error, or any
        /// exception each yields a non-empty list. Validation errors stop the import before
        /// anything is loaded or saved.
        /// </summary>
        public IReadOnlyList<string> ImportSettings(string filename, string apiKey)
        {
            List<string> retVal = new List<string>();

            try
            {
                // A missing file is reported as an ordinary message and returns early, so the
                // deserializer is never handed a path that is not there.
                if (!fileOperations.FileExists(filename))
                {
                    retVal.Add($"YAML file ({filename}) does not exist.");
                    return retVal;
                }

                // A malformed document throws a YamlException here, which the catch block below
                // turns into a syntax-error message.
                ImportExportCompositeSettings data = DeserializeYaml<ImportExportCompositeSettings>(filename);

                //
                // First, validate the entire YAML file.
                // If we encounter errors, don't make any changes - just return the errors to the caller.
                //
                IReadOnlyList<string> errors = ValidateImportData(Path.GetDirectoryName(filename), data, apiKey);
                // Every error found is returned together, not just the first, so a user can
                // correct the whole file in one pass.
                if (errors.Any())
                {
                    retVal.AddRange(errors);
                }

                //
                // If there are no validation errors, then attempt to ingest the data.
                //
                else
                {
                    // The current settings are loaded only after validation succeeds. Values the
                    // YAML does not cover keep their stored contents because the ingest methods
                    // overwrite individual properties in place.
                    SelmeRioCompositeSettings compositeSettings = settingsProvider.Load();

                    //
                    // Ingest the local settings.
                    //
                    IngestLocalSettings(data.Local, compositeSettings.LocalSettings);

                    //
                    // Ingest the Shared settings.
                    //
                    IngestSharedSettings(data.Shared, apiKey, compositeSettings.SharedSettings);

                    // Local and shared changes are saved before any remote call. If a cloud step
                    // below throws, the saved settings stay as they are and the caller receives
                    // the exception message.
                    settingsProvider.Save(compositeSettings);

                    // The cloud alert-email settings are attached to the default monitoring
                    // policy, so its id is read from the settings that were just saved.
                    string policyId = compositeSettings.SharedSettings.DefaultMonitoringPolicy.Id;

                    // Logo paths in the YAML are relative to the YAML file's own folder, which is
                    // why the directory, not the file path, is passed on.
                    IngestCloudSettings(Path.GetDirectoryName(filename), data.Cloud, apiKey, policyId);
                }
            }
            catch (Exception ex)
            {
                string uiMessage;

                // A YAML parse failure is treated as user error and logged as a warning. Its inner
                // exception message, when non-blank, is appended under a Details heading because
                // it often pinpoints the offending node.
                if (ex is YamlException yamlEx)
                {
                    string innerMessage = yamlEx.InnerException?.Message;
                    string detailText = !string.IsNullOrWhiteSpace(innerMessage) ? $"\r\nDetails:\r\n{innerMessage}" : string.Empty;

                    uiMessage = $"Unable to import settings YAML file '{filename}' because it contains syntax or typographical errors.\r\n{ex.Message}{detailText}";

                    logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, uiMessage);
                }
                else
                {
                    // Any other failure, such as an I/O error or a remote call throwing, is logged
                    // as an error together with the exception object.
                    uiMessage = $"Unable to import settings YAML file {filename}: {ex.Message}";

                    logger.Error(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, ex, uiMessage);
                }

                // send full exception information to the log and the console
                for (var exception = ex; exception != null; exception = exception.InnerException)
                {
                    // Walking InnerException writes each link of the chain separately, so nested
                    // causes show up on the console even when the logger trims the output.
                    logger.Debug(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, exception.ToString());
                    Console.WriteLine(exception.ToString());
                }

                // Only the short message goes back to the caller; the full exception text stays in
                // the log and on the console.
                retVal.Add(uiMessage);
            }

            return retVal;
        }

        /// <summary>
        /// The camel-case convention maps YAML keys such as serverPort onto properties such as
        /// ServerPort. The reader is disposed when the method leaves the using block, even if
        /// deserialization throws.
        /// </summary>
        private T DeserializeYaml<T>(string filename) where T : class
        {
            using (var reader = new StreamReader(filename))
            {
                IDeserializer builder = new DeserializerBuilder()
                    .WithNamingConvention(CamelCaseNamingConvention.Instance).Build();

                T data = builder.Deserialize<T>(reader);

                return data;
            }
        }

        /// <summary>
        /// Collects every rule violation as a message without stopping at the first one. It also
        /// has side effects on data: an invalid email customization gets UseCustomSettings set to
        /// false, and a missing logo gets LogoFilename set to null. These checks log warnings and
        /// add no errors, so the import still goes ahead with those parts left out.
        /// </summary>
        private IReadOnlyList<string> ValidateImportData(string importPath, ImportExportCompositeSettings data, string apiKey)
        {
            List<string> retVal = new List<string>();

            //
            // Validate the API Key.
            //
            if (string.IsNullOrWhiteSpace(GetString(apiKey)))
            {
                // A blank key adds this message, yet the validator below is still called, so the
                // same key can produce two messages.
                retVal.Add("The Product Key was not specified.");
            }

            // Each listed status adds one explanatory message. A status not listed in the switch
            // adds nothing and lets the key pass.
            ApiKeyStatus status = apiKeyValidator.Validate(GetString(apiKey));
            switch (status)
            {
                case ApiKeyStatus.AccountInactive:
                    retVal.Add("The Product Key cannot be used because the associated account is inactive.");
                    break;
                case ApiKeyStatus.KeyInactive:
                    retVal.Add("The Product Key cannot be used because it is inactive.");
                    break;
                case ApiKeyStatus.InvalidKey:
                    retVal.Add("The Product Key cannot be used because it is invalid.");
                    break;
                case ApiKeyStatus.Unknown:
                    retVal.Add("The Product Key cannot be used because it could not be validated due to an error.");
                    break;
            }


            //
            // Validate Local settings.
            //
            if (data.Local.Proxy.ServerPort < 1 || data.Local.Proxy.ServerPort > 65535)
            {
                // The proxy port is range-checked on every import, so a file must hold a port in
                // 1-65535 even when it sets no proxy host.
                retVal.Add($"local.proxy.serverPort of {data.Local.Proxy.ServerPort} is out of range. Valid range is 1-65535, inclusive.");
            }

            //
            // Validate Shared settings.
            //
            if (data.Shared.General.Timeout < 1000 || data.Shared.General.Timeout > 20000)
            {
                // For example, a timeout of 500 or 25000 is rejected, while 1000 and 20000 are
                // both accepted.
                retVal.Add($"shared.general.timeout of {data.Shared.General.Timeout} is out of range. Valid range is {1000}-{20000}, inclusive.");
            }

            // The endpoint is optional; a blank value skips the check and is later stored as an
            // empty string.
            if (!string.IsNullOrWhiteSpace(data.Shared.GarsaviaApiAccess.GarsaviaApiEndpoint))
            {
                if (!data.Shared.GarsaviaApiAccess.GarsaviaApiEndpoint.StartsWith("http://") &&
                    !data.Shared.GarsaviaApiAccess.GarsaviaApiEndpoint.StartsWith("https://"))
                    retVal.Add("shared.garsaviaApiAccess.garsaviaApiEndpoint is not valid. The value, when specified, must include the protocol prefix of http:// or https://");
            }

            if (!string.IsNullOrWhiteSpace(data.Shared.Client.AlternateCredentialProviderGuid))
            {
                // Only the parse result matters here; the value is stored later as the original
                // text, not as a Guid.
                if (!Guid.TryParse(data.Shared.Client.AlternateCredentialProviderGuid, out Guid _))
                    retVal.Add("shared.client.alternateCredentialProviderGuid was specified, but is not a valid Guid value.");
            }

            // The null-conditional check lets the whitelist be absent from the YAML entirely; each
            // entry that is present must parse as a Guid.
            if (data.Shared.Client.WhitelistedCredentialProviderGuids?.Any() == true)
            {
                foreach (string guidText in data.Shared.Client.WhitelistedCredentialProviderGuids)
                {
                    // Each bad entry gets its own message, so two malformed Guids produce two
                    // errors.
                    if (!Guid.TryParse(guidText, out Guid _))
                        retVal.Add($"shared.client.whitelistedCredentialProviderGuids was specified, but contains an invalid Guid value: '{guidText}'");
                }
            }

            // At least one of the three lists must be non-empty; a single group, OU or user is
            // enough to pass.
            if (data.Shared.MonitoredUsers.ContainersOUs.Length == 0 &&
                data.Shared.MonitoredUsers.Groups.Length == 0 &&
                data.Shared.MonitoredUsers.Users.Length == 0)
            {
                retVal.Add("No Users, Groups, or Organizational Units are specified.");
            }

            // The 250 cap applies only to directly listed users, not to groups or OUs.
            if (data.Shared.MonitoredUsers.Users.Length > 250)
            {
                retVal.Add($"The number of specified users to be directly monitored exceeds the limit of {250}. Use groups and/or containers to monitor more users.");
            }

            // For example, a distance of 0 or 9 is rejected; 1 through 8 pass.
            if (data.Shared.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance < 1 ||
                data.Shared.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance > 8)
            {
                retVal.Add($"shared.passwordPolicy.passwordSimilarityBlockingPolicy.minimumRequiredDistance of {data.Shared.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance} is out of range. Valid range is 1-8, inclusive.");
            }

            // There is only a lower bound here, so any count of 2 or more passes.
            if (data.Shared.PasswordPolicy.RepeatingCharacterBlockingPolicy.MaxRepeatCharacters < 2)
            {
                retVal.Add($"shared.passwordPolicy.repeatingCharacterBlockingPolicy.maxRepeatCharacters of {data.Shared.PasswordPolicy.RepeatingCharacterBlockingPolicy.MaxRepeatCharacters} is out of range. Valid range is greater than or equal to 2.");
            }

            // Minimum and maximum length are each checked on their own against 1-256.
            if (data.Shared.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength < 1 ||
                data.Shared.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength > 256)
            {
                retVal.Add($"shared.passwordPolicy.minimumPasswordLengthPolicy.minimumLength of {data.Shared.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength} is out of range. Valid range is {1}-{256}, inclusive.");
            }

            if (data.Shared.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength < 1 ||
                data.Shared.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength > 256)
            {
                retVal.Add($"shared.passwordPolicy.maximumPasswordLengthPolicy.maximumLength of {data.Shared.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength} is out of range. Valid range is {1}-{256}, inclusive.");
            }

            // Delays outside 0-168 are rejected here. Later, IngestSharedSettings may still change
            // a valid non-zero delay depending on the remediation action.
            if (data.Shared.PasswordMonitoring.RemediationDelay < 0 || data.Shared.PasswordMonitoring.RemediationDelay > 168)
            {
                retVal.Add($"shared.passwordMonitoring.remediationDelay of {data.Shared.PasswordMonitoring.RemediationDelay} is out of range. Valid range is 0-168, inclusive.");
            }

            if (data.Shared.CredentialMonitoring.RemediationDelay < 0 || data.Shared.CredentialMonitoring.RemediationDelay > 168)
            {
                retVal.Add($"shared.credentialMonitoring.remediationDelay of {data.Shared.CredentialMonitoring.RemediationDelay} is out of range. Valid range is 0-168, inclusive.");
            }

            // For example, 5000 entries pass and 5001 fail; entries are trimmed later, but they
            // are not deduplicated here.
            if (data.Shared.CustomPasswordDictionary.DictionaryEntries.Length > 5000)
            {
                retVal.Add("shared.customPasswordDictionary.dictionaryEntries cannot contain more than 5000 entries.");
            }

            foreach (string address in data.Shared.General.AdministrativeNotificationEmailAddresses)
            {
                if (!emailAddressSyntaxValidator.Validate(GetString(address)))
                {
                    retVal.Add($"shared.general.administrativeNotificationEmailAddresses contains '{address}', which is not a valid address.");
                }
            }

            //
            // Validate Cloud settings.
            //
            if (data.Cloud.PasswordAlertEmailCustomization.UseCustomSettings)
            {
                // A failed customization is disabled rather than reported, which lets the rest of
                // the import succeed without it; the reason is in the warning log.
                if (!ValidateEmailCustomization(importPath, data.Cloud.PasswordAlertEmailCustomization, "passwordAlertEmailCustomization"))
                {
                    data.Cloud.PasswordAlertEmailCustomization.UseCustomSettings = false;
                }
            }
            if (data.Cloud.CredentialAlertEmailCustomization.UseCustomSettings)
            {
                if (!ValidateEmailCustomization(importPath, data.Cloud.CredentialAlertEmailCustomization, "credentialAlertEmailCustomization"))
                {
                    data.Cloud.CredentialAlertEmailCustomization.UseCustomSettings = false;
                }
            }

            // Checks that the IANA id maps to a Windows zone that exists on this machine. A null
            // id is printed as "null" in the message.
            if (!ValidateTimezone(data.Shared.Administration.AdminNotificationIanaTimezoneId))
            {
                retVal.Add($"shared.administration.adminNotificationIanaTimezoneId is set to '{data.Shared.Administration.AdminNotificationIanaTimezoneId ?? "null"}', which is not a valid IANA Timezone Identifier.");
            }

            // The mail server is validated only when a host is given; leaving the host blank means
            // no custom server is configured.
            if (!string.IsNullOrWhiteSpace(data.Cloud.CustomMailServer.Host))
            {
                // This call appends to retVal directly and includes a remote verification, so it
                // depends on network access at validation time.
                ValidateCustomMailServer(data.Cloud.CustomMailServer, apiKey, retVal);
            }

            return retVal;
        }

        /// <summary>
        /// Returns false as soon as a required text field is blank after trimming, and the caller
        /// then turns the whole section off. A bad logo does not fail the section; it only clears
        /// LogoFilename so the apply phase skips the upload.
        /// </summary>
        private bool ValidateEmailCustomization(string importPath, ImportExportCompositeSettings.CloudSettings.EmailCustomizationSettings emailSettings, string settingsName)
        {
            if (string.IsNullOrWhiteSpace(GetString(emailSettings.CompanyName)))
            {
                logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"cloud.{settingsName}.companyName is required when cloud.{settingsName}.useCustomSettings is 'true'. Ignoring cloud.{settingsName} section.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(GetString(emailSettings.IntroText)))
            {
                logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"cloud.{settingsName}.introText is required when cloud.{settingsName}.useCustomSettings is 'true'. Ignoring cloud.{settingsName} section.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(GetString(emailSettings.FooterText)))
            {
                logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"cloud.{settingsName}.footerText is required when cloud.{settingsName}.useCustomSettings is 'true'. Ignoring cloud.{settingsName} section.");
                return false;
            }

            // A blank logo name is allowed and simply means no custom logo.
            if (!string.IsNullOrWhiteSpace(GetString(emailSettings.LogoFilename)))
            {
                if (!ValidateCustomEmailLogo(Path.Combine(importPath, emailSettings.LogoFilename), settingsName))
                {
                    // Clearing the name here is what stops IngestCloudSettings from trying to
                    // resize and upload the missing file.
                    emailSettings.LogoFilename = null;
                }
            }

            return true;
        }

        /// <summary>
        /// The path is already resolved against the import directory. Only existence is checked, so
        /// an unreadable image is not caught until it is resized.
        /// </summary>
        private bool ValidateCustomEmailLogo(string logoFilename, string settingsName)
        {
            if (!fileOperations.FileExists(logoFilename))
            {
                logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"cloud.{settingsName}.logoFilename ({logoFilename}) does not exist. Omitting custom logo.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds its own range and required-field errors first, then always asks the remote service
        /// to verify the settings, even when a local check has already failed.
        /// </summary>
        void ValidateCustomMailServer(ImportExportCompositeSettings.CloudSettings.MailServerSettings serverSettings, string apiKey, List<string> validationErrors)
        {
            // The YAML values are copied into the same payload type that IngestCloudSettings later
            // sends, so what is verified here matches what is stored.
            GarsaviaApiEmailServerSettingsData apiCryptoSettings = new GarsaviaApiEmailServerSettingsData();
            apiCryptoSettings.SmtpHost = serverSettings.Host;
            apiCryptoSettings.SmtpPort = serverSettings.Port;
            apiCryptoSettings.SenderEmailAddress = serverSettings.SenderAddress;
            apiCryptoSettings.Username = serverSettings.Username;
            apiCryptoSettings.Password = serverSettings.Password;
            apiCryptoSettings.Secure = serverSettings.Secure;

            if (string.IsNullOrWhiteSpace(apiCryptoSettings.SenderEmailAddress))
            {
                validationErrors.Add($"cloud.customMailServer.senderAddress is required when cloud.customMailServer.host is specified.");
            }

            // For example, port 0 or 70000 adds an error; 1-65535 is valid, matching the upper
            // bound printed from UInt16.MaxValue.
            if (apiCryptoSettings.SmtpPort <= 0 || apiCryptoSettings.SmtpPort > 65535)
            {
                validationErrors.Add($"cloud.customMailServer.port is out of range. Valid range is {1}-{UInt16.MaxValue}, inclusive.");
            }

            // Verification is scoped to the current domain's DNS name and authorised with the
            // import's API key.
            GarsaviaApiAlertEmailSmtpServerDataValidationResult validationResult = apiClient.VerifyEmailServerSettings(
                settingsProvider.CurrentDomainDnsName,
                apiCryptoSettings,
                apiKey);
            // Anything other than an explicit true counts as a failure.
            if (validationResult.IsValid != true)
            {
                // A failure without a reason still produces a usable message through this fallback
                // text.
                string reason = validationResult.Reason ?? "Unable to verify settings.";
                validationErrors.Add($"cloud.customMailServer is invalid. Reason: {reason}");
            }
        }

        /// <summary>
        /// Returns true only when the IANA id has a Windows mapping and that Windows zone is
        /// installed locally.
        /// </summary>
        private bool ValidateTimezone(string ianaId)
        {
            try
            {
                // With no known Windows mapping, the method returns false before any lookup.
                bool found = TZConvert.TryIanaToWindows(ianaId, out string windowsId);
                if (!found) return false;

                // FindSystemTimeZoneById throws when the zone is not present on this machine, and
                // that exception is caught below.
                TimeZoneInfo winZone = TimeZoneInfo.FindSystemTimeZoneById(windowsId);
                return winZone != null;
            }
            catch (Exception)
            {
                // Any exception counts as an invalid zone, so validation reports an error instead
                // of aborting the import.
                return false;
            }
        }

        /// <summary>
        /// Overwrites the four proxy fields on every import, including when shared settings are
        /// skipped. Blank text values become null through GetString.
        /// </summary>
        void IngestLocalSettings(ImportExportCompositeSettings.LocalSettings localSettings, Models.DataStorage.Local.Settings.SelmeRioLocalSettings existingLocalSettings)
        {
            existingLocalSettings.ProxySettings.ServerHost = GetString(localSettings.Proxy.ServerHost);
            existingLocalSettings.ProxySettings.ServerPort = localSettings.Proxy.ServerPort;
            existingLocalSettings.ProxySettings.Username = GetString(localSettings.Proxy.Username);
            existingLocalSettings.ProxySettings.Password = GetString(localSettings.Proxy.Password);
        }

        /// <summary>
        /// Applies shared settings only while initial setup is incomplete. Once a previous import
        /// or setup has marked it complete, this whole block is skipped with a warning, leaving the
        /// stored shared settings unchanged.
        /// </summary>
        void IngestSharedSettings(ImportExportCompositeSettings.SharedSettings sharedSettings, string apiKey, SelmeRioSharedSettings existingSharedSettings)
        {
            if (!existingSharedSettings.InitialSetupComplete)
            {
                // The trimmed API key is stored only on this first-time path.
                existingSharedSettings.ApiKey = GetString(apiKey);

                existingSharedSettings.General.NetworkTimeout = sharedSettings.General.Timeout;
                // A blank endpoint is stored as an empty string rather than null.
                existingSharedSettings.GarsaviaApiAccess.GarsaviaApiEndpoint = GetString(sharedSettings.GarsaviaApiAccess.GarsaviaApiEndpoint) ?? string.Empty;
                existingSharedSettings.GarsaviaApiAccess.BypassProxy = sharedSettings.GarsaviaApiAccess.BypassProxy;

                existingSharedSettings.Crowdstrike.Siem.Enabled = sharedSettings.Crowdstrike.Siem.Enabled;
                existingSharedSettings.Crowdstrike.Siem.ApiUrl = sharedSettings.Crowdstrike.Siem.ApiUrl;
                existingSharedSettings.Crowdstrike.Siem.ApiKey = sharedSettings.Crowdstrike.Siem.ApiKey;

                existingSharedSettings.General.NistComplianceSelected = sharedSettings.General.EnforceNistCompliance;
                // Addresses are trimmed as they are stored; a whitespace-only entry would be
                // stored as null.
                existingSharedSettings.Administration.AdministrativeNotificationEmailAddresses = sharedSettings.General.AdministrativeNotificationEmailAddresses.Select(GetString).ToArray();

                existingSharedSettings.Administration.PeriodicSummaryEmail.Enabled = sharedSettings.Administration.PeriodicSummaryEmail.Enabled;
                existingSharedSettings.Administration.PeriodicSummaryEmail.Schedule = sharedSettings.Administration.PeriodicSummaryEmail.Schedule;

                existingSharedSettings.Client.DisableGarsaviaCredentialProvider = sharedSettings.Client.DisableGarsaviaCredentialProvider;
                existingSharedSettings.Client.AlternateCredentialProviderGuid = sharedSettings.Client.AlternateCredentialProviderGuid;
                // A missing whitelist is stored as an empty array, so the stored value is never
                // null.
                existingSharedSettings.Client.WhitelistedCredentialProviderGuids = sharedSettings.Client.WhitelistedCredentialProviderGuids?.ToArray() ?? new string[0];

                // The monitoring and password-policy values below are written into the existing
                // default policy object, whose id ImportSettings reads after the save.
                var existingDefaultMonitoringPolicy = existingSharedSettings.DefaultMonitoringPolicy;
                existingDefaultMonitoringPolicy.PasswordMonitoring.RemediationDelay = sharedSettings.PasswordMonitoring.RemediationDelay;
                existingDefaultMonitoringPolicy.PasswordMonitoring.MonitoringEnabled = sharedSettings.PasswordMonitoring.MonitoringEnabled;
                existingDefaultMonitoringPolicy.PasswordMonitoring.NotifyAccountUser = sharedSettings.PasswordMonitoring.NotifyAccountUser;
                existingDefaultMonitoringPolicy.PasswordMonitoring.RemediationAction = sharedSettings.PasswordMonitoring.RemediationAction;
                // A non-zero delay needs a delayed action. For example, delay 24 with
                // DisableAccount becomes DisableAccountDelayed, and with
                // ForcePasswordChangeOnLogin it becomes ForcePasswordChangeOnLoginDelayed. Any
                // other action keeps its value but has its delay reset to 0. A delay of 0 leaves
                // the action untouched.
                if (existingDefaultMonitoringPolicy.PasswordMonitoring.RemediationDelay > 0)
                {
                    switch (existingDefaultMonitoringPolicy.PasswordMonitoring.RemediationAction)
                    {
                        case RemediationActionType.DisableAccount:
                            existingDefaultMonitoringPolicy.PasswordMonitoring.RemediationAction = RemediationActionType.DisableAccountDelayed;
                            break;
                        case RemediationActionType.ForcePasswordChangeOnLogin:
                            existingDefaultMonitoringPolicy.PasswordMonitoring.RemediationAction = RemediationActionType.ForcePasswordChangeOnLoginDelayed;
                            break;
                        // Actions that are already delayed are kept as they are with their delay.
                        case RemediationActionType.DisableAccountDelayed:
                        case RemediationActionType.ForcePasswordChangeOnLoginDelayed:
                            break;
                        // The delay is dropped here so that a non-delayable action is not stored
                        // with a waiting period.
                        default:
                            logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"Setting {nameof(SelmeRioSharedSettingsV5.MonitoringPolicy.PasswordMonitoring.RemediationDelay)} to 0 because {nameof(SelmeRioSharedSettingsV5.MonitoringPolicy.PasswordMonitoring.RemediationAction)} is set to {RemediationActionType.NotifyOnly}.");
                            existingDefaultMonitoringPolicy.PasswordMonitoring.RemediationDelay = 0;
                            break;
                    }
                }

                existingDefaultMonitoringPolicy.PasswordPolicy.EnforceOnPasswordReset = sharedSettings.PasswordPolicy.EnforceOnPasswordReset;
                existingDefaultMonitoringPolicy.PasswordPolicy.ExposedPasswordsOnly = sharedSettings.PasswordPolicy.ExposedPasswordsOnly;
                existingDefaultMonitoringPolicy.PasswordPolicy.FuzzyPasswordMatching = sharedSettings.PasswordPolicy.FuzzyPasswordMatching;
                existingDefaultMonitoringPolicy.PasswordPolicy.RootPasswordDetection = sharedSettings.PasswordPolicy.RootPasswordDetection;
                existingDefaultMonitoringPolicy.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled = sharedSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled;
                existingDefaultMonitoringPolicy.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst = sharedSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst;
                existingDefaultMonitoringPolicy.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance = sharedSettings.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance;
                existingDefaultMonitoringPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail = sharedSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail;
                existingDefaultMonitoringPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName = sharedSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName;
                existingDefaultMonitoringPolicy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName = sharedSettings.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName;

                existingDefaultMonitoringPolicy.CredentialMonitoring.RemediationDelay = sharedSettings.CredentialMonitoring.RemediationDelay;
                existingDefaultMonitoringPolicy.CredentialMonitoring.MonitoringEnabled = sharedSettings.CredentialMonitoring.MonitoringEnabled;
                existingDefaultMonitoringPolicy.CredentialMonitoring.NotifyAccountUser = sharedSettings.CredentialMonitoring.NotifyAccountUser;
                existingDefaultMonitoringPolicy.CredentialMonitoring.RemediationAction = sharedSettings.CredentialMonitoring.RemediationAction;
                // Credential monitoring follows the same delay and action rules as password
                // monitoring above.
                if (existingDefaultMonitoringPolicy.CredentialMonitoring.RemediationDelay > 0)
                {
                    switch (existingDefaultMonitoringPolicy.CredentialMonitoring.RemediationAction)
                    {
                        case RemediationActionType.DisableAccount:
                            existingDefaultMonitoringPolicy.CredentialMonitoring.RemediationAction = RemediationActionType.DisableAccountDelayed;
                            break;
                        case RemediationActionType.ForcePasswordChangeOnLogin:
                            existingDefaultMonitoringPolicy.CredentialMonitoring.RemediationAction = RemediationActionType.ForcePasswordChangeOnLoginDelayed;
                            break;
                        case RemediationActionType.DisableAccountDelayed:
                        case RemediationActionType.ForcePasswordChangeOnLoginDelayed:
                            break;
                        default:
                            logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"Setting {nameof(SelmeRioSharedSettingsV5.MonitoringPolicy.CredentialMonitoring.RemediationDelay)} to 0 because {nameof(SelmeRioSharedSettingsV5.MonitoringPolicy.CredentialMonitoring.RemediationAction)} is set to {RemediationActionType.NotifyOnly}.");
                            existingDefaultMonitoringPolicy.CredentialMonitoring.RemediationDelay = 0;
                            break;
                    }
                }

                existingDefaultMonitoringPolicy.PasswordPolicy.EnforceOnPasswordChange = sharedSettings.PasswordPolicy.EnforceOnPasswordChange;
                existingDefaultMonitoringPolicy.PasswordPolicy.RepeatingCharacterBlockingPolicy.Enabled = sharedSettings.PasswordPolicy.RepeatingCharacterBlockingPolicy.Enabled;
                existingDefaultMonitoringPolicy.PasswordPolicy.RepeatingCharacterBlockingPolicy.MaxRepeatCharacters = sharedSettings.PasswordPolicy.RepeatingCharacterBlockingPolicy.MaxRepeatCharacters;

                //
                // The YAML configuration contains an IANA Timezone Id; it is stored as a Windows timezone id.
                //
                string convertedIanaToWindows;
                // The IANA id is converted for storage. If it cannot be mapped, the stored Windows
                // zone is left at its previous value.
                bool success = TZConvert.TryIanaToWindows(sharedSettings.Administration.AdminNotificationIanaTimezoneId, out convertedIanaToWindows);
                if (success)
                {
                    existingSharedSettings.Administration.AdminNotificationLocalization.WindowsTimezoneId = convertedIanaToWindows;
                }

                existingDefaultMonitoringPolicy.PasswordPolicy.PasswordComplexityPolicy.RequireOneLowercaseChar = sharedSettings.PasswordPolicy.PasswordComplexityPolicy.RequireOneLowercaseChar;
                existingDefaultMonitoringPolicy.PasswordPolicy.PasswordComplexityPolicy.RequireOneUppercaseChar = sharedSettings.PasswordPolicy.PasswordComplexityPolicy.RequireOneUppercaseChar;
                existingDefaultMonitoringPolicy.PasswordPolicy.PasswordComplexityPolicy.RequireOneNumber = sharedSettings.PasswordPolicy.PasswordComplexityPolicy.RequireOneNumber;
                existingDefaultMonitoringPolicy.PasswordPolicy.PasswordComplexityPolicy.RequireOneSymbol = sharedSettings.PasswordPolicy.PasswordComplexityPolicy.RequireOneSymbol;
                existingDefaultMonitoringPolicy.PasswordPolicy.MinimumPasswordLengthPolicy.Enabled = sharedSettings.PasswordPolicy.MinimumPasswordLengthPolicy.Enabled;
                existingDefaultMonitoringPolicy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength = sharedSettings.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength;
                existingDefaultMonitoringPolicy.PasswordPolicy.MaximumPasswordLengthPolicy.Enabled = sharedSettings.PasswordPolicy.MaximumPasswordLengthPolicy.Enabled;
                existingDefaultMonitoringPolicy.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength = sharedSettings.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength;

                existingSharedSettings.CustomPasswordDictionary.Enabled = sharedSettings.CustomPasswordDictionary.Enabled;
                // Dictionary entries are trimmed on the way in, and blank entries become null.
                existingSharedSettings.CustomPasswordDictionary.DictionaryEntries = sharedSettings.CustomPasswordDictionary.DictionaryEntries.Select(GetString).ToArray();

                // Monitored entities must run after the policy fields above, since they write into
                // the same default policy.
                TryIngestMonitoredEntities(sharedSettings, existingDefaultMonitoringPolicy);
                // Runs last because it may set InitialSetupComplete, which blocks the shared block
                // on any later import.
                TrySetDelegateMachineId(sharedSettings, existingSharedSettings);
            }
            else
            {
                // Local settings have already been applied and are still saved; only the shared
                // block is skipped.
                logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, "Cannot import the YAML configuration because Garsavia for Active Directory is already configured on this domain.");
            }
        }

        /// <summary>
        /// Pushes each enabled email customization to the remote service under policyId, and then
        /// the custom mail server when a host is set. Each call goes out independently, so an
        /// exception partway leaves earlier pushes in place.
        /// </summary>
        void IngestCloudSettings(string importDirectory, ImportExportCompositeSettings.CloudSettings cloudSettings, string apiKey, string policyId)
        {
            // UseCustomSettings may have been switched off during validation, in which case this
            // section sends nothing.
            if (cloudSettings.PasswordAlertEmailCustomization.UseCustomSettings)
            {
                GarsaviaApiAlertEmailSettings apiSettings = new GarsaviaApiAlertEmailSettings();

                apiSettings.CompanyName = cloudSettings.PasswordAlertEmailCustomization.CompanyName;
                apiSettings.IntroText = cloudSettings.PasswordAlertEmailCustomization.IntroText;
                apiSettings.FooterText = cloudSettings.PasswordAlertEmailCustomization.FooterText;

                // The logo is optional; without a filename, or if the file is gone by now, the
                // settings are sent without one.
                if (!string.IsNullOrWhiteSpace(cloudSettings.PasswordAlertEmailCustomization.LogoFilename))
                {
                    string logoFilename = Path.Combine(importDirectory, cloudSettings.PasswordAlertEmailCustomization.LogoFilename);
                    if (fileOperations.FileExists(logoFilename))
                    {
                        // A temporary file receives the resized image, so the user's original logo
                        // is never modified.
                        string resizedLogoFilename = fileOperations.CreateTempFile(false);
                        try
                        {
                            // The template data is requested only for the logo dimensions it
                            // returns; the user name and action arguments are fixed sample values.
                            GarsaviaAlertEmailTemplateData templateData = apiClient.GetPasswordMonitoringAlertEmailTemplateData("jdoe", RemediationActionType.NotifyOnly, 0, apiKey);

                            // The logo is scaled to the height and width the email template
                            // expects before it is encoded.
                            resizeProvider.ResizeImage(logoFilename, resizedLogoFilename, templateData.CustomLogoHeight, templateData.CustomLogoWidth);
                            // The resized bytes are sent inline as a Base64 string rather than as
                            // a file reference.
                            apiSettings.Logo = Convert.ToBase64String(fileOperations.ReadAllBytes(resizedLogoFilename));
                        }
                        finally
                        {
                            // The finally block deletes the temporary file even when the template
                            // request or the resize throws.
                            fileOperations.DeleteFile(resizedLogoFilename);
                        }
                    }
                }

                // The settings are sent whether or not a logo was attached.
                apiClient.SetPasswordMonitoringAlertEmailSettings(settingsProvider.CurrentDomainDnsName, policyId, apiSettings);
            }

            // Mirrors the password-alert block above but uses the credential-monitoring template
            // and setter.
            if (cloudSettings.CredentialAlertEmailCustomization.UseCustomSettings)
            {
                GarsaviaApiAlertEmailSettings apiSettings = new GarsaviaApiAlertEmailSettings();

                apiSettings.CompanyName = cloudSettings.CredentialAlertEmailCustomization.CompanyName;
                apiSettings.IntroText = cloudSettings.CredentialAlertEmailCustomization.IntroText;
                apiSettings.FooterText = cloudSettings.CredentialAlertEmailCustomization.FooterText;

                if (!string.IsNullOrWhiteSpace(cloudSettings.CredentialAlertEmailCustomization.LogoFilename))
                {
                    string logoFilename = Path.Combine(importDirectory, cloudSettings.CredentialAlertEmailCustomization.LogoFilename);
                    if (fileOperations.FileExists(logoFilename))
                    {
                        string resizedLogoFilename = fileOperations.CreateTempFile(false);
                        try
                        {
                            GarsaviaAlertEmailTemplateData templateData = apiClient.GetCredentialMonitoringAlertEmailTemplateData("jdoe", RemediationActionType.NotifyOnly, 0, apiKey);

                            resizeProvider.ResizeImage(logoFilename, resizedLogoFilename, templateData.CustomLogoHeight, templateData.CustomLogoWidth);
                            apiSettings.Logo = Convert.ToBase64String(fileOperations.ReadAllBytes(resizedLogoFilename));
                        }
                        finally
                        {
                            fileOperations.DeleteFile(resizedLogoFilename);
                        }
                    }
                }

                apiClient.SetCredentialMonitoringAlertEmailSettings(settingsProvider.CurrentDomainDnsName, policyId, apiSettings);
            }

            // The same condition that gated the remote verification during validation decides
            // whether the server settings are stored.
            if (!string.IsNullOrWhiteSpace(cloudSettings.CustomMailServer.Host))
            {
                GarsaviaApiEmailServerSettingsData apiCryptoSettings = new GarsaviaApiEmailServerSettingsData();
                apiCryptoSettings.SmtpHost = cloudSettings.CustomMailServer.Host;
                apiCryptoSettings.SmtpPort = cloudSettings.CustomMailServer.Port;
                apiCryptoSettings.SenderEmailAddress = cloudSettings.CustomMailServer.SenderAddress;
                apiCryptoSettings.Username = cloudSettings.CustomMailServer.Username;
                apiCryptoSettings.Password = cloudSettings.CustomMailServer.Password;
                apiCryptoSettings.Secure = cloudSettings.CustomMailServer.Secure;

                // Unlike the validation step, storing the server settings passes no API key.
                apiClient.SetEmailServerSettings(settingsProvider.CurrentDomainDnsName, apiCryptoSettings);
            }
        }

        /// <summary>
        /// Resolves each named group, OU and user in the directory and replaces the policy's three
        /// lists outright. Names that are not found, or whose lookup is incomplete, are skipped
        /// with a warning rather than failing the import, so a list can end up shorter than the
        /// YAML's list or even empty.
        /// </summary>
        private void TryIngestMonitoredEntities(ImportExportCompositeSettings.SharedSettings sharedSettings, SelmeRioSharedSettingsV5.MonitoringPolicy defaultPolicy)
        {
            IList<ActiveDirectoryPath> groups = new List<ActiveDirectoryPath>();
            foreach (string groupName in sharedSettings.MonitoredUsers.Groups)
            {
                EntityLookUpResult groupResult = entityFinder.LookupGroup(groupName);
                // A null result and an incomplete result are treated the same way: the entry is
                // skipped.
                if (groupResult != null && !groupResult.IsIncomplete)
                {
                    groups.Add(new ActiveDirectoryPath
                    {
                        NativeGuid = groupResult.NativeGuid,
                        DisplayName = groupResult.Name
                    });
                }
                else
                {
                    logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"Group {groupName} could not be imported as a monitored entity, because it was not found in the domain.");
                }
            }

            // This assignment replaces the policy's existing groups; earlier entries are not
            // merged in.
            defaultPolicy.MonitoredUsers.Groups = groups.ToArray();

            //
            // Monitored Organization Units
            //
            List<ActiveDirectoryPath> ous = new List<ActiveDirectoryPath>();
            foreach (string ouName in sharedSettings.MonitoredUsers.ContainersOUs)
            {
                // Containers and OUs share one lookup and one stored list.
                EntityLookUpResult ouResult = entityFinder.LookupContainerOrOrganizationalUnit(ouName);
                if (ouResult != null && !ouResult.IsIncomplete)
                {
                    ous.Add(new ActiveDirectoryPath
                    {
                        NativeGuid = ouResult.NativeGuid,
                        DisplayName = ouResult.Name
                    });
                }
                else
                {
                    logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"Organizational Unit {ouName} could not be imported as a monitored entity, because it was not found in the domain.");
                }
            }

            defaultPolicy.MonitoredUsers.ContainersOUs = ous.ToArray();

            //
            // Monitored Users
            //
            List<ActiveDirectoryPath> users = new List<ActiveDirectoryPath>();
            foreach (string userName in sharedSettings.MonitoredUsers.Users)
            {
                // Only the native Guid and name of each user are kept.
                EntityLookUpResult userResult = entityFinder.LookupUser(userName, false);
                if (userResult != null && !userResult.IsIncomplete)
                {
                    users.Add(new ActiveDirectoryPath
                    {
                        NativeGuid = userResult.NativeGuid,
                        DisplayName = userResult.Name
                    });
                }
                else
                {
                    logger.Warn(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"User {userName} could not be imported as a monitored entity, because it was not found in the domain.");
                }
            }

            // With 250 users listed, up to 250 directory lookups run one after another here.
            defaultPolicy.MonitoredUsers.Users = users.ToArray();
        }

        /// <summary>
        /// Decides whether setup is marked complete. If the YAML names no delegate, setup is
        /// complete at once. If it names one, setup is complete only when a known server matches;
        /// otherwise InitialSetupComplete stays false, so a later import can apply the shared
        /// settings again.
        /// </summary>
        private void TrySetDelegateMachineId(ImportExportCompositeSettings.SharedSettings sharedSettings, SelmeRioSharedSettings existingSharedSettings)
        {
            // The configured name is trimmed, so surrounding spaces do not prevent a match.
            string configuredName = GetString(sharedSettings.General.DelegateServerDnsName);
            if (!string.IsNullOrWhiteSpace(configuredName))
            {
                // look for a delegate
                IReadOnlyList<GarsaviaAdServer> allServers = settingsProvider.GetServerContainers(true, true, true);
                // The three true arguments are passed to the server query unchanged; the count
                // logged here is how many candidates will be compared.
                logger.Debug(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"Checking {allServers.Count} server(s) for delegate...");

                foreach (GarsaviaAdServer adServer in allServers)
                {
                    logger.Debug(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, $"Comparing server {adServer.MachineId} ({adServer.ServerName})...");
                    // The comparison ignores case, so "DC01.corp.local" matches "dc01.corp.local".
                    if (string.Equals(adServer.ServerName, configuredName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The machine id is stored rather than the name, so the delegate is
                        // recorded by id.
                        existingSharedSettings.General.DelegateServerMachineId = adServer.MachineId;

                        // since we found a delegate, configuration is complete
                        existingSharedSettings.InitialSetupComplete = true;
                        logger.Debug(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, "Delegate server assigned, configuration complete.");

                        // The first matching server wins and no further servers are checked.
                        return;
                    }
                }

                // An unmatched name leaves both the delegate id and the setup flag unchanged.
                logger.Debug(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, "Delegate server not found - setup incomplete.");
            }
            else
            {
                // With no delegate requested, nothing needs resolving, so setup is marked complete
                // immediately.
                logger.Debug(LogEventCategory.Installation, LogEventFunctionalArea.SettingsImport, "No Delegate server in import settings. Configuration complete.");
                existingSharedSettings.InitialSetupComplete = true;
            }
        }

        /// <summary>
        /// Normalizes optional text: null, empty and whitespace-only values all become null, and
        /// anything else is trimmed. For example, "  abc " becomes "abc" and "   " becomes null.
        /// </summary>
        private string GetString(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }
            // Only the ends are trimmed; inner spaces, as in "a b", are kept.
            return s.Trim();
        }
    }
}
