/*
 * Builds the status text and icon shown after a password attempt, and the list of password rules
 * shown before one. ReportStatus resolves the user from a SID or a typed name and looks up the
 * domain when needed. It then asks the Garsavia API why the password was rejected and turns each
 * reason into a bullet. When there is no reason, or any step fails, it passes through the inner
 * provider's own text and icon. GetPasswordPolicyDescriptiveText merges the Windows domain
 * password policy with the Garsavia client settings into a bulleted list through
 * GetPasswordPolicyText, and returns an empty string on error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Models;
using ValdaTec.Abstract;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;
using CalteRex.Abstract;
using IDomainNameConverter = ValdaTec.Abstract.IDomainNameConverter;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class StatusReporter : IStatusReporter
    {
        private readonly ILoggerService loggerService;

        private readonly IGarsaviaClientApiClient apiClient;

        /// <summary>
        /// Supplies the machine's joined domain name, which is used whenever the account itself
        /// yields no domain.
        /// </summary>
        private readonly IDomainIdentifier domainIdentifier;

        /// <summary>
        /// Resolves SIDs and fully qualified user names into user names and their domain parts.
        /// </summary>
        private readonly IPrincipalIdentifier principalIdentifier;

        private readonly IDomainPasswordPolicyProvider passwordPolicyProvider;

        private readonly IClientSettingsProvider clientSettingsProvider;

        /// <summary>
        /// Aliased to the ValdaTec converter, not the ZenveLin interface of the same name.
        /// </summary>
        private readonly IDomainNameConverter domainNameConverter;

        public StatusReporter(ILoggerService loggerService, IGarsaviaClientApiClient apiClient, IDomainIdentifier domainIdentifier, IPrincipalIdentifier principalIdentifier, IDomainPasswordPolicyProvider passwordPolicyProvider, IClientSettingsProvider clientSettingsProvider,
            IDomainNameConverter domainNameConverter) {
            this.loggerService = loggerService;
            this.apiClient = apiClient;
            this.domainIdentifier = domainIdentifier;
            this.principalIdentifier = principalIdentifier;
            this.passwordPolicyProvider = passwordPolicyProvider;
            this.clientSettingsProvider = clientSettingsProvider;
            this.domainNameConverter = domainNameConverter;
        }

        /// <summary>
        /// Statuses STATUS_SUCCESS, STATUS_PASSWORD_MUST_CHANGE and STATUS_ACCOUNT_RESTRICTION
        /// return the inner provider's text and icon untouched; every other status triggers a
        /// lookup of rejection reasons.
        /// </summary>
        public ReportStatusResult ReportStatus(int ntsStatus, int ntsSubstatus, string userSid, string specifiedUsername, int innerProviderResult, StatusIconKind innerProviderIconKind, string innerProviderStatusText) {
            ReportStatusResult result = new ReportStatusResult();

            string innerProviderStatusTextString = innerProviderStatusText;
            StatusIconKind innerProviderIconKindValue = innerProviderIconKind;

            loggerService.Debug($"{GetType().Name}.{nameof(ReportStatus)} IN: Status - 0x{ntsStatus:X}, SubStatus - 0x{ntsSubstatus:X} | \"{innerProviderStatusTextString}\" - {Enum.GetName(typeof(StatusIconKind), innerProviderIconKindValue)}");

            // ReportStatus is also called without a user being identified
            // Note that we've got an inner provider property here as well since we may sit atop another provider
            if (ntsStatus != HResult.STATUS_SUCCESS &&
                ntsStatus != HResult.STATUS_PASSWORD_MUST_CHANGE &&
                ntsStatus != HResult.STATUS_ACCOUNT_RESTRICTION
                ) {
                // Any exception in this block lands in the catch below and falls back to the inner
                // provider's text and icon, so a failed lookup still yields the stock message.
                // This includes the exception thrown when no user can be identified.
                try {
                    string domain;
                    string username;

                    // A SID takes priority over a typed name. With a SID, the domain is always the
                    // machine's joined domain, not one read from the account.
                    if (!string.IsNullOrWhiteSpace(userSid)) {
                        // Convert to username
                        username = principalIdentifier.GetUserNameFromSid(userSid);
                        domain = domainIdentifier.DomainName;
                    }
                    else if (!string.IsNullOrWhiteSpace(specifiedUsername)) {
                        // We might be specifically targeting a single user, e.g. in the CredUI scenario
                        
                        // If there's no fully qualified user name we'll get a null, otherwise we'll get NetBIOS domain and username
                        var userNameParts = principalIdentifier.SplitFqun(specifiedUsername);

                        // Two parts are taken as domain and username; any other length keeps the
                        // whole input as the username, with no domain yet.
                        if (userNameParts.Length == 2) {
                            domain = userNameParts[0];
                            username = userNameParts[1];
                        }
                        else {
                            domain = null;
                            username = specifiedUsername;
                        }

                        // A domain without a dot is treated as a NetBIOS name and converted: CORP
                        // would be looked up, while corp.example.com is used as given.
                        if (!string.IsNullOrWhiteSpace(domain)) {
                            // Certain scenarios, such as ChangePassword, can give us NetBIOS names
                            if (!domain.Contains('.')) {
                                domain = domainNameConverter.GetDnsNameFromDomainName(domain);
                            }
                        }

                        // Covers both a name that carried no domain and a conversion that returned
                        // nothing, so the API call falls back to the joined domain.
                        if (string.IsNullOrWhiteSpace(domain)) {
                            loggerService.Warn("Couldn't get FQDN for specified account. Falling back to local machine joined domain FQDN.");
                            domain = domainIdentifier.DomainName;
                        }
                    }
                    else {
                        throw new Exception("Cannot identify user");
                    }

                    loggerService.Info($"Fetching rejection reasons for {domain} - {username}");
                    
                    // Only the keys of the returned dictionary are used, and each key is one
                    // rejection reason.
                    PasswordRejectionReason[] rejectionReasons = apiClient.GetPasswordRejectionReasonForClient(domain, username).Keys.ToArray();

                    if(rejectionReasons.Any()) {
                        // Distinct runs on the bullet text, so Fuzzy and RootFuzzy together, which
                        // share one text, yield a single bullet.
                        var rejectionReasonString = String.Join(Environment.NewLine, rejectionReasons.Select(x => $"• {GetReasonText(x)}").Distinct());

                        // The message is the lead-in, a blank line, then one bullet per line, each
                        // reason text completing the sentence, e.g. "• Is known to be
                        // compromised".
                        string message = $"Your new password was rejected because it{Environment.NewLine}{Environment.NewLine}{rejectionReasonString}";
                        loggerService.Info(message);

                        result.IconKind = StatusIconKind.Error;
                        result.Text = message;
                    }
                    else {
                        // With no reasons returned, the inner provider's wording and icon are used
                        // as they are.
                        loggerService.Debug($"No rejection reason or policy found, reverting to stock message");
                        result.IconKind = innerProviderIconKind;
                        result.Text = innerProviderStatusText;
                    }
                }
                catch(Exception e) {
                    loggerService.Critical(e, $"Failed to build password change rejection text: {e.Message}");

                    result.IconKind = innerProviderIconKind;
                    result.Text = innerProviderStatusText;
                }
                
            }
            else {
                loggerService.Debug($"Status code ignored, using stock text.");

                result.IconKind = innerProviderIconKind;
                result.Text = innerProviderStatusText;
            }

            loggerService.Debug($"{GetType().Name}.{nameof(ReportStatus)} OUT: \"{result.Text}\" - {Enum.GetName(typeof(StatusIconKind), result.IconKind)}");

            return result;
        }

        /// <summary>
        /// The user name only feeds the Windows policy lookup. With neither a SID nor a typed name
        /// it is empty, and the policy is always read for the machine's joined domain.
        /// </summary>
        public string GetPasswordPolicyDescriptiveText(string userSid, string specifiedUsername) {
            try {
                string username;

                if (!string.IsNullOrWhiteSpace(userSid)) {
                    // Convert to username
                    username = principalIdentifier.GetUserNameFromSid(userSid);
                }
                else if (!string.IsNullOrWhiteSpace(specifiedUsername)) {
                    // We might be specifically targeting a single user, e.g. in the CredUI scenario

                    username = principalIdentifier.GetUserNameFromFqun(specifiedUsername);
                }
                else {
                    // Just get machine party line
                    username = string.Empty;
                }

                loggerService.Info($"Fetching Windows and Garsavia password policy settings.");
                var garsaviaSettings = clientSettingsProvider.GetGarsaviaClientSettings();
                var policySettings = passwordPolicyProvider.GetEffectiveWindowsPasswordPolicySettings(domainIdentifier.DomainName, username);

                // The lines are joined with newlines and trimmed; any exception yields an empty
                // string rather than a partial list.
                List<string> conditions = new List<string>(GetPasswordPolicyText(policySettings, garsaviaSettings));

                return String.Join(Environment.NewLine, conditions).Trim();
            }
            catch(Exception e) {
                loggerService.Error(e, $"Unable to build password policy text: {e.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds Garsavia rules first, then Windows rules, and puts a heading in front. Each
        /// matching rule says "be similar to" when fuzzy matching or root detection is on, and "be"
        /// or "contain" otherwise.
        /// </summary>
        private IEnumerable<string> GetPasswordPolicyText(WindowsDomainPasswordPolicySettings policySettings, GarsaviaClientSettings clientSettings) {
            List<string> conditions = new List<string>();

            // The compromised-password line is added unconditionally; only its wording depends on
            // the matching settings.
            if (clientSettings.PasswordPolicy.FuzzyPasswordMatching || clientSettings.PasswordPolicy.RootPasswordDetection) {
                conditions.Add("• not be similar to a compromised password");
            }
            else {
                conditions.Add("• not be a compromised password");
            }

            if (clientSettings.PasswordPolicy.RejectCommonPasswords) {
                if (clientSettings.PasswordPolicy.FuzzyPasswordMatching || clientSettings.PasswordPolicy.RootPasswordDetection) {
                    conditions.Add("• not be similar to a common password");
                }
                else {
                    conditions.Add("• not be a common password");
                }
            }

            // Username and display-name rules are skipped when Windows complexity is on, because
            // the complexity block below already adds "not be similar to" lines for both; listing
            // them here as well would show each twice.
            if (!policySettings.ComplexityRequirementsEnabled) {
                if (clientSettings.PasswordPolicy.BlockUserName) {
                    if (clientSettings.PasswordPolicy.FuzzyPasswordMatching || clientSettings.PasswordPolicy.RootPasswordDetection) {
                        conditions.Add("• not be similar to your login name");
                    }
                    else {
                        conditions.Add("• not contain your login name");
                    }
                }

                if (clientSettings.PasswordPolicy.BlockUserDisplayName) {
                    if (clientSettings.PasswordPolicy.FuzzyPasswordMatching || clientSettings.PasswordPolicy.RootPasswordDetection) {
                        conditions.Add("• not be similar to your name");
                    }
                    else {
                        conditions.Add("• not contain your name");
                    }
                }
            }

            if (clientSettings.PasswordPolicy.BlockUserEmail) {
                if (clientSettings.PasswordPolicy.FuzzyPasswordMatching || clientSettings.PasswordPolicy.RootPasswordDetection) {
                    conditions.Add("• not be similar to your email address");
                }
                else {
                    conditions.Add("• not contain your email address");
                }
            }

            if (clientSettings.PasswordPolicy.PasswordSimilarityEnabled) {
                conditions.Add("• not be too similar to your current password");
            }

            if (clientSettings.PasswordPolicy.CustomPasswordDictionaryEnabled) {
                conditions.Add("• not contain a word restricted by your administrator");
            }

            // Then Windows policies

            if (policySettings.PasswordHistoryLength.HasValue && policySettings.PasswordHistoryLength.Value > 0) {
                // Null and zero both mean no history rule; a length of 5 gives "not match one of
                // your last 5 passwords".
                conditions.Add($"• not match one of your last {policySettings.PasswordHistoryLength.Value} passwords");
            }

            // The value is printed as a number of days; null or 0 adds nothing.
            if (policySettings.MinimumPasswordAge.HasValue && policySettings.MinimumPasswordAge.Value > 0) {
                conditions.Add($"• be at least {policySettings.MinimumPasswordAge.Value} day(s) since your last password change");
            }

            // Complexity adds four fixed lines, two of which stand in for the Garsavia name rules
            // skipped above.
            if (policySettings.ComplexityRequirementsEnabled) {
                conditions.Add("• not be similar to your name");
                conditions.Add("• not be similar to your login name");
                conditions.Add("• contain a numeric character");
                conditions.Add("• contain a special character");
            }

            if (policySettings.MinimumPasswordLength.HasValue && policySettings.MinimumPasswordLength.Value > 0) {
                conditions.Add($"• contain at least {policySettings.MinimumPasswordLength.Value} characters");
            }

            if(conditions.Any()) {
                // The heading goes first so that each bullet reads as its continuation, e.g. "Your
                // new password must:" followed by "• not be a compromised password".
                conditions.Insert(0, "Your new password must:");
            }

            return conditions;
        }

        /// <summary>
        /// Get human-readable text for the reason code
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        public static string GetReasonText(PasswordRejectionReason reason) {
            // Each text completes the sentence "Your new password was rejected because it ..."; a
            // reason not listed here maps to an empty string.
            switch(reason) {
                case PasswordRejectionReason.Breached:
                    return "Is known to be compromised";
                case PasswordRejectionReason.Fuzzy:
                case PasswordRejectionReason.RootFuzzy:
                    return "Is too similar to a known, compromised password";
                case PasswordRejectionReason.CustomDictionary:
                    return "Contains a term your administrators have blocked";
                case PasswordRejectionReason.PasswordSimilarity:
                    return "Is too similar to your current password";
                case PasswordRejectionReason.PersonalInfoEmail:
                    return "Contains your email address";
                case PasswordRejectionReason.PersonalInfoUserName:
                    return "Contains your Windows username";
                case PasswordRejectionReason.PersonalInfoDisplayName:
                    return "Contains your first or last name";
                default:
                    return string.Empty;
            }
        }
    }
}
