/*
 * Checks a proposed or current password for one directory account against breach data, local rules
 * and user attributes, and returns one overall verdict. Each public entry point first decides
 * whether the account is covered by a monitoring policy. If it is, the entry point queues a set of
 * asynchronous checks on a per-call CredentialsCheckState, waits for all of them, and then folds
 * their results into a CheckPasswordOperationResult. The state object collects the tasks, drops
 * repeated notifications and forwards notifier events to the caller's callback. The attribute and
 * dictionary checkers must be loaded before the checks that query them are queued, which is why
 * those steps come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using static ValdaTec.Models.DataStorage.ActiveDirectory.Settings.SelmeRioSharedSettingsV5;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Events;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.Logging.Automation;
using ValdaTec.Models.PolicyEnforcement;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class AccountCredentialsChecker : IAccountCredentialsChecker
    {
        /// <summary>
        /// Shared across calls; per-call checkers and reporters come from the factory fields below
        /// instead, because they hold data loaded for one user.
        /// </summary>
        private readonly ILoggerService logger;
        private readonly IPasswordCheckNotifier notifier;
        /// <summary>
        /// Each call creates its own stopwatches from this factory: one for the overall run and one
        /// per queued check task.
        /// </summary>
        private readonly Func<IStopwatch> stopwatchFactory;
        private readonly IUserEffectivePolicyIdentifier policyIdentifier;
        private readonly IPasswordVariantGenerator passwordVariantGenerator;
        private readonly IApiPasswordChecker apiChecker;
        /// <summary>
        /// Invoked once per public call, so each CredentialsCheckState gets a fresh dictionary
        /// checker that LoadDictionary fills for that run only.
        /// </summary>
        private readonly Func<ILocalCustomDictionaryChecker> dictionaryCheckerFactory;
        /// <summary>
        /// Invoked once per public call; InitializeAttributes then loads that user's name, display
        /// name and email into the new instance before any attribute check runs.
        /// </summary>
        private readonly Func<IUserProfileAttributeChecker> attribCheckerFactory;
        private readonly IRepeatingCharacterChecker repeatingCharacterChecker;
        private readonly IPasswordSimilarityChecker similarityChecker;
        /// <summary>
        /// Invoked per call in the password-change and test flows, whose reporter is bracketed by
        /// Begin and End around the directory policy lookup.
        /// </summary>
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;

        /// <summary>
        /// Stores the collaborators only; no work or validation happens here, so null arguments
        /// surface later, at first use.
        /// </summary>
        public AccountCredentialsChecker(ILoggerService logger, IPasswordCheckNotifier notifier, Func<IStopwatch> stopwatchFactory, IUserEffectivePolicyIdentifier policyIdentifier, IPasswordVariantGenerator passwordVariantGenerator, IApiPasswordChecker apiChecker, Func<ILocalCustomDictionaryChecker> dictionaryCheckerFactory, Func<IUserProfileAttributeChecker> attribCheckerFactory, IRepeatingCharacterChecker repeatingCharacterChecker, IPasswordSimilarityChecker similarityChecker, Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory)
        {
            this.logger = logger;
            this.notifier = notifier;
            this.stopwatchFactory = stopwatchFactory;
            this.policyIdentifier = policyIdentifier;
            this.passwordVariantGenerator = passwordVariantGenerator;
            this.apiChecker = apiChecker;
            this.dictionaryCheckerFactory = dictionaryCheckerFactory;
            this.attribCheckerFactory = attribCheckerFactory;
            this.repeatingCharacterChecker = repeatingCharacterChecker;
            this.similarityChecker = similarityChecker;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
        }

        /// <summary>
        /// Main flow for a password change or an administrative set. It decides coverage, starts
        /// the similarity, attribute, dictionary, repeating-character and API checks, blocks until
        /// all of them finish and then builds the verdict. setOperation picks which policy switch,
        /// EnforceOnPasswordReset or EnforceOnPasswordChange, gates the check.
        /// </summary>
        public CheckPasswordOperationResult CheckCredentialsForPasswordChange(SelmeRioCompositeSettings settings, ActiveDirectoryUserCredentials user, string oldPassword, bool setOperation, Action<CheckPasswordOperationNotificationEventArgs> notifyAction)
        {
            logger.Debug("Enter CheckCredentialsForPasswordChange");
            logger.Debug("AccountName received: " + user.AccountName);
            logger.Debug("FullName received: " + user.FullName);
            logger.Debug("SetOperation received: " + setOperation);

            // The using block disposes the state on every exit path, which unsubscribes it from
            // the shared notifier so later calls do not reach this caller's notifyAction.
            using (var state = new CredentialsCheckState(logger, notifier, stopwatchFactory, dictionaryCheckerFactory(), attribCheckerFactory(), settings, notifyAction))
            {
                // End is called in the finally below, so the reporter session is closed even when
                // the policy lookup or a check throws.
                var ldapObjectSkipper = adAccessIssueStatusReporterFactory();
                ldapObjectSkipper.Begin(AdAccessSource.General);
                try
                {
                    // Times the whole decision-and-check sequence; the elapsed text is logged only
                    // after a normal return.
                    var checkSw = stopwatchFactory();
                    var result = checkSw.ExecuteTimed(() =>
                    {
                        var decideContinueResult = ShouldPerformCheckCredentialsForPasswordChange(state, settings.SharedSettings, user.AccountName, setOperation, ldapObjectSkipper);
                        if (!decideContinueResult.Item1)
                        {
                            // With a null policy the ?? yields true, so the condition is false and
                            // the generic message is used instead. For example, setOperation true
                            // with a policy whose EnforceOnPasswordReset is false gives
                            // "EnforceOnPasswordReset is DISABLED."
                            if (setOperation && !(decideContinueResult.Item2?.PasswordPolicy.EnforceOnPasswordReset ?? true))
                            {
                                state.Notify(CheckPasswordOperationNotificationType.Information, "EnforceOnPasswordReset is DISABLED.");
                            }
                            else
                            {
                                var notCheckingText = "Not checking password";
                                if (decideContinueResult.Item2 == null)
                                {
                                    notCheckingText += " - user " + user.AccountName + " is not included in monitored entities";
                                }

                                state.Notify(CheckPasswordOperationNotificationType.Information, notCheckingText);
                            }

                            // UserNotMonitored is true whenever no policy came back, which also
                            // covers a blank ApiKey, a health mailbox account and an account that
                            // was not found.
                            return new CheckPasswordOperationResult {DidNotCheck = true, UserNotMonitored = decideContinueResult.Item2 == null, PasswordIntegrity = PasswordIntegrityStatus.Unknown}; //NOTE: NOMATCH path
                        }

                        // A blank password skips the similarity check and the loading of the
                        // attribute and dictionary checkers. The exact-match and variant steps
                        // apply the same test before they call those checkers, so the checkers are
                        // never queried unloaded.
                        if (!string.IsNullOrWhiteSpace(user.Password))
                        {
                            //starts parallel checks so they can run while AD checks are running
                            CheckPasswordForSimilarityToPreviousPassword(state, decideContinueResult.Item2, user.Password, oldPassword);
                            InitializeProfileAttributeChecker(state, user, decideContinueResult.Item2);
                            LoadLocalCustomDictionary(state);
                        }

                        //starts asynchronous checks
                        CheckPasswordExactMatch(state, decideContinueResult.Item2, user);
                        CheckPasswordVariantMatches(state, decideContinueResult.Item2, user);

                        // Blocks the calling thread until every queued task ends. Task.WaitAll
                        // throws AggregateException if any of them faulted, so a failed check
                        // aborts the whole call rather than producing a partial verdict.
                        state.WaitForChecksToComplete();

                        //analyze results and return final assessment
                        return ProcessPasswordCheckResults(user, state, decideContinueResult.Item2);
                    });

                    // Logged only when the lambda returns normally; an exception skips this line
                    // but still runs the finally.
                    logger.Info("Overall check duration: " + checkSw.GetElapsedText());
                    return result;
                }
                finally
                {
                    ldapObjectSkipper.End();
                }
            }
        }

        /// <summary>
        /// Flow for periodic re-checks of a stored credential against a policy that the caller
        /// already chose by id. There is no directory lookup and no access reporter, and no
        /// previous password, so no similarity check is made.
        /// </summary>
        public CheckPasswordOperationResult CheckCredentialsForContinuousProtection(SelmeRioCompositeSettings settings, ActiveDirectoryUserCredentials user, string policyId, Action<CheckPasswordOperationNotificationEventArgs> notifyAction)
        {
            logger.Debug("Enter CheckCredentialsForContinuousProtection");
            logger.Debug("AccountName received: " + user.AccountName);
            logger.Debug("FullName received: " + user.FullName);

            // Same per-call state lifecycle as the password-change flow: the state is disposed on
            // exit, which detaches its notifier handler.
            using (var state = new CredentialsCheckState(logger, notifier, stopwatchFactory, dictionaryCheckerFactory(), attribCheckerFactory(), settings, notifyAction))
            {
                var checkSw = stopwatchFactory();
                var result = checkSw.ExecuteTimed(() =>
                {
                    // Unlike the other flows, this one never returns a policy together with false,
                    // so its non-check results always set UserNotMonitored.
                    var decideContinueResult = ShouldPerformCheckCredentialsForContinuousProtection(state, settings.SharedSettings, user.AccountName, policyId);
                    if (!decideContinueResult.Item1)
                    {
                        var notCheckingText = "Not checking password";
                        if (decideContinueResult.Item2 == null)
                        {
                            notCheckingText += " - user " + user.AccountName + " is not included in monitored entities";
                        }

                        state.Notify(CheckPasswordOperationNotificationType.Information, notCheckingText);

                        return new CheckPasswordOperationResult {DidNotCheck = true, UserNotMonitored = decideContinueResult.Item2 == null, PasswordIntegrity = PasswordIntegrityStatus.Unknown}; //NOTE: NOMATCH path
                    }

                    // Loading happens only for a non-blank password, matching the guards inside
                    // the exact-match and variant steps that use these checkers.
                    if (!string.IsNullOrWhiteSpace(user.Password))
                    {
                        //starts parallel checks so they can run while AD checks are running
                        InitializeProfileAttributeChecker(state, user, decideContinueResult.Item2);
                        LoadLocalCustomDictionary(state);
                    }

                    //starts asynchronous checks
                    CheckPasswordExactMatch(state, decideContinueResult.Item2, user);
                    CheckPasswordVariantMatches(state, decideContinueResult.Item2, user);

                    state.WaitForChecksToComplete();

                    //analyze results and return final assessment
                    return ProcessPasswordCheckResults(user, state, decideContinueResult.Item2);
                });

                logger.Info("Overall check duration: " + checkSw.GetElapsedText());
                return result;
            }
        }

        /// <summary>
        /// Flow for a test of a user's password. It follows the password-change flow but has no old
        /// password, so no similarity check is made, and it is gated by EnforceOnPasswordChange.
        /// </summary>
        public CheckPasswordOperationResult CheckCredentialsForTest(SelmeRioCompositeSettings settings, ActiveDirectoryUserCredentials user, Action<CheckPasswordOperationNotificationEventArgs> notifyAction)
        {
            logger.Debug("Enter CheckCredentialsForTest");
            logger.Debug("AccountName received: " + user.AccountName);
            logger.Debug("FullName received: " + user.FullName);

            using (var state = new CredentialsCheckState(logger, notifier, stopwatchFactory, dictionaryCheckerFactory(), attribCheckerFactory(), settings, notifyAction))
            {
                var ldapObjectSkipper = adAccessIssueStatusReporterFactory();
                ldapObjectSkipper.Begin(AdAccessSource.General);
                try
                {
                    var checkSw = stopwatchFactory(); //starts timing of overall check operation
                    var result = checkSw.ExecuteTimed(() =>
                    {
                        // Item1 says whether to check; Item2 is the effective policy, or null when
                        // the account is unmonitored or was rejected before the lookup.
                        var decideContinueResult = ShouldPerformCheckCredentialsForTest(state, settings.SharedSettings, user.AccountName, ldapObjectSkipper);
                        if (!decideContinueResult.Item1)
                        {
                            var notCheckingText = "Not checking password";
                            if (decideContinueResult.Item2 == null)
                            {
                                notCheckingText += " - user " + user.AccountName + " is not included in monitored entities";
                            }

                            state.Notify(CheckPasswordOperationNotificationType.Information, notCheckingText);

                            return new CheckPasswordOperationResult {DidNotCheck = true, UserNotMonitored = decideContinueResult.Item2 == null, PasswordIntegrity = PasswordIntegrityStatus.Unknown}; //NOTE: NOMATCH path
                        }

                        if (!string.IsNullOrWhiteSpace(user.Password))
                        {
                            //starts parallel checks so they can run while AD checks are running
                            InitializeProfileAttributeChecker(state, user, decideContinueResult.Item2);
                            LoadLocalCustomDictionary(state);
                        }

                        //starts asynchronous checks
                        CheckPasswordExactMatch(state, decideContinueResult.Item2, user);
                        CheckPasswordVariantMatches(state, decideContinueResult.Item2, user);

                        state.WaitForChecksToComplete();

                        //analyze results and return final assessment
                        return ProcessPasswordCheckResults(user, state, decideContinueResult.Item2);
                    });

                    logger.Info("Overall check duration: " + checkSw.GetElapsedText());
                    return result;
                }
                finally
                {
                    ldapObjectSkipper.End();
                }
            }
        }

        /// <summary>
        /// Returns (true, policy) only for a licensed, non-health-mailbox, monitored account whose
        /// policy enforces this kind of operation. (false, policy) means the account is covered but
        /// this operation is excluded; (false, null) means no policy applies.
        /// </summary>
        private Tuple<bool, MonitoringPolicy> ShouldPerformCheckCredentialsForPasswordChange(CredentialsCheckState state, SelmeRioSharedSettings settings, string username, bool setOperation, IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            // A blank ApiKey stops the check before any directory access, and it is reported as a
            // Warning rather than as Information.
            if (string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                state.Notify(CheckPasswordOperationNotificationType.Warning, "Not checking account " + username + " due to missing or invalid Enzoic license");
                return new Tuple<bool, MonitoringPolicy>(false, null); //NOTE: NOMATCH path
            }

            // Accounts that the utility flags as health mailboxes are rejected before the policy
            // lookup, so the directory is never queried for them.
            if (Utilities.IsHealthMailboxAccount(username))
            {
                state.Notify(CheckPasswordOperationNotificationType.Information, "Account " + username + " is a Health Mailbox and cannot be monitored");
                return new Tuple<bool, MonitoringPolicy>(false, null); //NOTE: NOMATCH path
            }

            state.Notify(CheckPasswordOperationNotificationType.LogDebugUIInformation, "Checking account: " + username);

            // The policy is resolved for the machine's joined domain, and directory access issues
            // in this lookup are reported through the reporter that the caller opened with Begin.
            var getPolicyResult = policyIdentifier.GetEffectiveUserPolicy(settings, Utilities.GetJoinedDomainName(), username, ldapObjectSkipper);
            if (!getPolicyResult.UserIsMonitored)
            {
                if (!getPolicyResult.UserExists)
                {
                    state.Notify(CheckPasswordOperationNotificationType.Information, "Account " + username + " was not found.");
                    return new Tuple<bool, MonitoringPolicy>(false, null); //NOTE: NOMATCH path
                }

                logger.Info("Account " + username + " is not monitored.");
                return new Tuple<bool, MonitoringPolicy>(false, null); //NOTE: NOMATCH path
            }

            // Reached only when UserIsMonitored is true; the code assumes EffectivePolicy and its
            // PasswordPolicy are then set.
            var matchingPolicy = getPolicyResult.EffectivePolicy;

            //user was monitored, but the policy might exclude usages on password set operations
            if (setOperation && !matchingPolicy.PasswordPolicy.EnforceOnPasswordReset)
            {
                state.Notify(CheckPasswordOperationNotificationType.Information, "Account is covered by the policy named '" + matchingPolicy.Name + "', however administrative password resets are excluded from being checked in this policy.");
                return new Tuple<bool, MonitoringPolicy>(false, matchingPolicy); //NOTE: NOMATCH path
            }

            // Mirrors the reset case: a user-initiated change (setOperation false) is skipped when
            // the policy disables EnforceOnPasswordChange, and the policy is still returned.
            if (!setOperation && !matchingPolicy.PasswordPolicy.EnforceOnPasswordChange)
            {
                state.Notify(CheckPasswordOperationNotificationType.Information, "Account is covered by the policy named '" + matchingPolicy.Name + "', however user-initiated password changes are excluded from being checked in this policy.");
                return new Tuple<bool, MonitoringPolicy>(false, matchingPolicy); //NOTE: NOMATCH path
            }

            state.Notify(CheckPasswordOperationNotificationType.Information, "User matched to included user on policy: " + matchingPolicy.Name);
            return new Tuple<bool, MonitoringPolicy>(true, matchingPolicy);
        }

        /// <summary>
        /// Takes the policy from settings by id instead of looking up the user, so membership is
        /// not verified here.
        /// </summary>
        private Tuple<bool, MonitoringPolicy> ShouldPerformCheckCredentialsForContinuousProtection(CredentialsCheckState state, SelmeRioSharedSettings settings, string username, string policyId)
        {
            if (string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                state.Notify(CheckPasswordOperationNotificationType.Warning, "Not checking account " + username + " due to missing or invalid Enzoic license");
                return new Tuple<bool, MonitoringPolicy>(false, null); //NOTE: NOMATCH path
            }

            if (Utilities.IsHealthMailboxAccount(username))
            {
                state.Notify(CheckPasswordOperationNotificationType.Information, "Account " + username + " is a Health Mailbox and cannot be monitored");
                return new Tuple<bool, MonitoringPolicy>(false, null); //NOTE: NOMATCH path
            }

            state.Notify(CheckPasswordOperationNotificationType.LogDebugUIInformation, "Checking account: " + username);

            // First throws InvalidOperationException when no enabled policy has this id; the
            // ordinal string.Equals means ids must match case exactly.
            var matchingPolicy = settings.EnabledMonitoringPolicies.First(x => string.Equals(x.Id, policyId));

            state.Notify(CheckPasswordOperationNotificationType.Information, "User matched to included user on policy: " + matchingPolicy.Name);
            return new Tuple<bool, MonitoringPolicy>(true, matchingPolicy);
        }

        /// <summary>
        /// Same decision as the password-change variant with setOperation fixed to false: only
        /// EnforceOnPasswordChange gates the test.
        /// </summary>
        private Tuple<bool, MonitoringPolicy> ShouldPerformCheckCredentialsForTest(CredentialsCheckState state, SelmeRioSharedSettings settings, string username, IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            if (string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                state.Notify(CheckPasswordOperationNotificationType.Warning, "Not checking account " + username + " due to missing or invalid Enzoic license");
                return new Tuple<bool, MonitoringPolicy>(false, null); //NOTE: NOMATCH path
            }

            if (Utilities.IsHealthMailboxAccount(username))
            {
                state.Notify(CheckPasswordOperationNotificationType.Information, "Account " + username + " is a Health Mailbox and cannot be monitored");
                return new Tuple<bool, MonitoringPolicy>(false, null); //NOTE: NOMATCH path
            }

            state.Notify(CheckPasswordOperationNotificationType.LogDebugUIInformation, "Checking account: " + username);

            var getPolicyResult = policyIdentifier.GetEffectiveUserPolicy(settings, Utilities.GetJoinedDomainName(), username, ldapObjectSkipper);
            if (!getPolicyResult.UserIsMonitored)
            {
                if (!getPolicyResult.UserExists)
                {
                    state.Notify(CheckPasswordOperationNotificationType.Information, "Account " + username + " was not found.");
                    return new Tuple<bool, MonitoringPolicy>(false, null); //NOTE: NOMATCH path
                }

                logger.Info("Account " + username + " is not monitored.");
                return new Tuple<bool, MonitoringPolicy>(false, null); //NOTE: NOMATCH path
            }

            // Reached only for a monitored account; the policy's change switch decides whether the
            // test proceeds.
            var matchingPolicy = getPolicyResult.EffectivePolicy;

            //user was monitored, but the policy might exclude usages on password changes
            if (!matchingPolicy.PasswordPolicy.EnforceOnPasswordChange)
            {
                state.Notify(CheckPasswordOperationNotificationType.Information, "Account is covered by the policy named '" + matchingPolicy.Name + "', however user-initiated password changes are excluded from being checked in this policy.");
                return new Tuple<bool, MonitoringPolicy>(false, matchingPolicy); //NOTE: NOMATCH path
            }

            state.Notify(CheckPasswordOperationNotificationType.Information, "User matched to included user on policy: " + matchingPolicy.Name);
            return new Tuple<bool, MonitoringPolicy>(true, matchingPolicy);
        }

        /// <summary>
        /// Loads the user's attribute values into the per-call checker; it must run before any
        /// CheckDisplayNameAsync, CheckUserNameAsync or CheckEmailAsync call queued later.
        /// </summary>
        private void InitializeProfileAttributeChecker(CredentialsCheckState state, ActiveDirectoryUserCredentials user, MonitoringPolicy policy)
        {
            state.AttributeChecker.InitializeAttributes(user, policy);
        }

        /// <summary>
        /// Loads the custom dictionary from shared settings into the per-call checker before any
        /// dictionary lookups are queued.
        /// </summary>
        private void LoadLocalCustomDictionary(CredentialsCheckState state)
        {
            state.DictionaryChecker.LoadDictionary(state.Settings.SharedSettings);
        }

        /// <summary>
        /// Queues one similarity task comparing old and new passwords under the policy. Nothing is
        /// queued when either value is null or whitespace, so callers without an old password
        /// simply skip it.
        /// </summary>
        private void CheckPasswordForSimilarityToPreviousPassword(CredentialsCheckState state, MonitoringPolicy policy, string password, string oldPassword)
        {
            //if we have a new and old password, we can check to see if the new password is too similar to the old password
            if (!string.IsNullOrWhiteSpace(password) && !string.IsNullOrWhiteSpace(oldPassword))
            {
                var similarityCheckTask = similarityChecker.CheckAsync(policy, oldPassword, password);
                state.AddCheckTask(similarityCheckTask, "Password similarity check"); //starts asynchronous check
            }
        }

        /// <summary>
        /// Queues the checks on the unmodified password and on its NTLM hash. Every queued task
        /// here carries ExactMatch as both primary rule and sole rule, and no variant number.
        /// </summary>
        private void CheckPasswordExactMatch(CredentialsCheckState state, MonitoringPolicy policy, ActiveDirectoryUserCredentials user)
        {
            // One settings object is built from the composite settings and shared by every API
            // task queued in this method.
            var restClientSettings = new RestClientSettings(state.Settings);

            //Check the actual password value
            if (!string.IsNullOrWhiteSpace(user.Password))
            {
                // This group runs only for a non-blank plain-text password; repeating-character
                // and email-plus-password checks are queued only here, never for variants.
                ExecuteUserProfileAttributeCheck(state, policy, user.Password, PasswordCheckMatchType.ExactMatch, new[] {PasswordCheckMatchType.ExactMatch}, null);
                ExecuteLocalDictionaryCheck(state, user.Password, PasswordCheckMatchType.ExactMatch, new[] {PasswordCheckMatchType.ExactMatch}, null);
                ExecuteRepeatingCharacterCheck(state, policy, user.Password, PasswordCheckMatchType.ExactMatch, new[] {PasswordCheckMatchType.ExactMatch}, null);
                ExecuteApiCheck(state, restClientSettings, user.Password, PasswordCheckMatchType.ExactMatch, new[] {PasswordCheckMatchType.ExactMatch}, null);
                ExecuteCredentialsApiCheck(state, policy, restClientSettings, user, PasswordCheckMatchType.ExactMatch, new[] {PasswordCheckMatchType.ExactMatch}, null);
            }

            //Check the hash of the value
            if (!Utilities.ByteArrayIsEmpty(user.NtlmHash))
            {
                // The hash check is independent of the plain-text password, so an account with
                // only a non-empty NtlmHash still gets one API task.
                ExecuteApiCheck(state, restClientSettings, user.NtlmHash, PasswordCheckMatchType.ExactMatch, PasswordCheckMatchType.ExactMatch);
            }
        }

        /// <summary>
        /// Queues a task only when the policy enables repeating-character blocking, and it passes
        /// that policy's MaxRepeatCharacters limit to the checker.
        /// </summary>
        private void ExecuteRepeatingCharacterCheck(CredentialsCheckState state, MonitoringPolicy policy, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber)
        {
            if (policy.PasswordPolicy.RepeatingCharacterBlockingPolicy.Enabled)
            {
                var repeatingCharacterTask = repeatingCharacterChecker.CheckAsync(passwordValue, policy.PasswordPolicy.RepeatingCharacterBlockingPolicy.MaxRepeatCharacters, primaryRule, rules);
                state.AddCheckTask(repeatingCharacterTask, "Repeating character check", primaryRule, variantNumber); //starts asynchronous check
            }
        }

        /// <summary>
        /// Queues one API task per email address, pairing each address with the plain password and
        /// the user's LastCheck value. No task is queued when the plan lacks
        /// FullCredentialsMonitoring, when the policy disables credential monitoring, or when there
        /// are no addresses.
        /// </summary>
        private void ExecuteCredentialsApiCheck(CredentialsCheckState state, MonitoringPolicy policy, IRestClientSettings restClientSettings, ActiveDirectoryUserCredentials userCredentials, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber)
        {
            if (state.Settings.SharedSettings.SubscriptionDetails.PlanFeatures.Contains(AdFeatureTypes.FullCredentialsMonitoring))
            {
                if (policy.CredentialMonitoring.MonitoringEnabled)
                {
                    foreach (var emailAddress in userCredentials.EmailAddresses)
                    {
                        var credentialTask = apiChecker.CheckCredentialAsync(restClientSettings, emailAddress, userCredentials.Password, userCredentials.LastCheck, primaryRule, rules);
                        state.AddCheckTask(credentialTask, "API credential check (email and password)", primaryRule, variantNumber); //starts asynchronous check
                    }
                }
            }
        }

        /// <summary>
        /// Queues attribute, dictionary and API checks for every variant that the generator derives
        /// from the password under the policy. Each variant carries its own primary rule and rule
        /// set.
        /// </summary>
        private void CheckPasswordVariantMatches(CredentialsCheckState state, MonitoringPolicy policy, ActiveDirectoryUserCredentials user)
        {
            var restClientSettings = new RestClientSettings(state.Settings);

            //if there is a valid password to work with...
            if (!string.IsNullOrWhiteSpace(user.Password))
            {
                var variants = passwordVariantGenerator.GenerateVariants(user.Password, policy).ToList(); //SIDE NOTE: we need to materialize this since we're going to modify state arg within this method

                //starts asyncronous checks on variants
                var variantNumber = 1;
                // Variants are numbered from 1 in generator order. The number appears only in the
                // debug log text of each task, so the second variant logs as " variant 2".
                foreach (var variantRec in variants)
                {
                    // The rule sequence is copied to an array once and shared by the three checks
                    // queued for this variant.
                    var variantRules = variantRec.Rules.ToArray();
                    ExecuteUserProfileAttributeCheck(state, policy, variantRec.Value, variantRec.PrimaryRule, variantRules, variantNumber);
                    ExecuteLocalDictionaryCheck(state, variantRec.Value, variantRec.PrimaryRule, variantRules, variantNumber);
                    ExecuteApiCheck(state, restClientSettings, variantRec.Value, variantRec.PrimaryRule, variantRules, variantNumber);
                    variantNumber++;
                }
            }
        }

        /// <summary>
        /// Queues up to three tasks, one per attribute type that the policy blocks; a policy
        /// blocking none of them adds nothing.
        /// </summary>
        private void ExecuteUserProfileAttributeCheck(CredentialsCheckState state, MonitoringPolicy policy, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber)
        {
            if (policy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName)
            {
                var userDisplayNameCheckTask = state.AttributeChecker.CheckDisplayNameAsync(passwordValue, primaryRule, rules);
                state.AddCheckTask(userDisplayNameCheckTask, "User display name check", primaryRule, variantNumber); //starts asynchronous check
            }

            if (policy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName)
            {
                var userNameCheckTask = state.AttributeChecker.CheckUserNameAsync(passwordValue, primaryRule, rules);
                state.AddCheckTask(userNameCheckTask, "User account name check", primaryRule, variantNumber); //starts asynchronous check
            }

            if (policy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail)
            {
                var userEmailCheckTask = state.AttributeChecker.CheckEmailAsync(passwordValue, primaryRule, rules);
                state.AddCheckTask(userEmailCheckTask, "User email address check", primaryRule, variantNumber); //starts asynchronous check
            }
        }

        /// <summary>
        /// Queued unconditionally, with no policy switch, unlike the attribute and
        /// repeating-character checks.
        /// </summary>
        private void ExecuteLocalDictionaryCheck(CredentialsCheckState state, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber)
        {
            var dictionaryCheckTask = state.DictionaryChecker.CheckAsync(passwordValue, primaryRule, rules);
            state.AddCheckTask(dictionaryCheckTask, "Local dictionary check", primaryRule, variantNumber); //starts asynchronous check
        }

        /// <summary>
        /// Overload for string input: sends the password or variant text to the passwords API
        /// check.
        /// </summary>
        private void ExecuteApiCheck(CredentialsCheckState state, IRestClientSettings restClientSettings, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber)
        {
            var apiCheckTask = apiChecker.CheckAsync(restClientSettings, passwordValue, primaryRule, rules);
            state.AddCheckTask(apiCheckTask, "API password hash check", primaryRule, variantNumber); //starts asynchronous check
        }

        /// <summary>
        /// Overload for the NTLM hash. Because its rules are params, the single-rule call in the
        /// exact-match step works, and no variant number is logged.
        /// </summary>
        private void ExecuteApiCheck(CredentialsCheckState state, IRestClientSettings restClientSettings, byte[] ntlmHash, PasswordCheckMatchType primaryRule, params PasswordCheckMatchType[] rules)
        {
            var apiCheckTask = apiChecker.CheckNtlmHashAsync(restClientSettings, ntlmHash, primaryRule, rules);
            state.AddCheckTask(apiCheckTask, "API NTLM hash check", primaryRule); //starts asynchronous check
        }

        /// <summary>
        /// Builds the final verdict from all finished tasks. A result is kept as a match unless
        /// ExaminePasswordCheckResult rates it NotCompromised. No matches gives NotCompromised, any
        /// kept Compromised result gives Compromised, and anything else stays Unknown. For example,
        /// dictionary NotCompromised plus API Compromised and revealed gives one match and a
        /// Compromised verdict.
        /// </summary>
        private CheckPasswordOperationResult ProcessPasswordCheckResults(ActiveDirectoryUserCredentials user, CredentialsCheckState state, MonitoringPolicy policy)
        {
            // Starts as Unknown and is only changed below. PolicyId comes from the policy, which
            // is never null on this path because the null-policy cases returned earlier.
            var checkResult = new CheckPasswordOperationResult() {DidNotCheck = false, PasswordIntegrity = PasswordIntegrityStatus.Unknown, PolicyId = policy.Id};
            var relevantCheckResults = new List<CheckPasswordResult>();

            // ChecksPerformed counts every queued task, before GetCheckResults collapses results
            // that compare as equal, so it can exceed the number of results logged below.
            state.Notify(CheckPasswordOperationNotificationType.Information, string.Format("Check complete: {0} check(s) performed.", state.ChecksPerformed));

            // Safe to read Result here only because WaitForChecksToComplete already returned;
            // called earlier, it would block on unfinished tasks.
            var allCheckResults = state.GetCheckResults();
            EmitSettingsSummary(state, policy);

            //report on each result
            foreach (var checkPasswordResult in allCheckResults)
            {
                var failureMessageToShow = string.IsNullOrWhiteSpace(checkPasswordResult.FailureMessage) ? "N/A" : checkPasswordResult.FailureMessage;
                logger.Info(string.Format("Check Result - DetectionMethod: {0}, Integrity: {1}, FailureMessage: {2}", checkPasswordResult.DetectionMethod, checkPasswordResult.PasswordIntegrity, failureMessageToShow));
                // Besides rating the result, this call emits the user-facing error or compromise
                // notifications, so every result passes through it even when nothing is kept.
                var detectionResult = ExaminePasswordCheckResult(state, policy, checkPasswordResult);
                if (detectionResult != PasswordIntegrityStatus.NotCompromised)
                {
                    logger.Debug("Result added to matches");
                    relevantCheckResults.Add(checkPasswordResult);
                }
            }

            // Matches hold both compromised results and results left Unknown, such as failed
            // checks.
            checkResult.MatchResults = relevantCheckResults.ToArray();

            //password not compromised if no results
            if (!checkResult.MatchResults.Any())
            {
                logger.Debug("No Matches");
                checkResult.PasswordIntegrity = PasswordIntegrityStatus.NotCompromised;
            }
            //password compromised
            else if (checkResult.MatchResults.Any(x => x.PasswordIntegrity == PasswordIntegrityStatus.Compromised))
            {
                logger.Debug("At least one compromise result");
                checkResult.PasswordIntegrity = PasswordIntegrityStatus.Compromised;
            }

            // Unknown here means there were matches but none of them was Compromised, which in
            // practice means one or more checks failed or returned Unknown.
            if (checkResult.PasswordIntegrity == PasswordIntegrityStatus.Unknown)
            {
                //check for failures of any of the Enzoic checks
                var failedChecks = checkResult.MatchResults.Count(x => (x.DetectionMethod == CompromiseDetectionMethod.GarsaviaPasswordsApi || x.DetectionMethod == CompromiseDetectionMethod.GarsaviaCredentialsApi) && x.PasswordIntegrity == PasswordIntegrityStatus.Unknown);
                // Only failures from the two API detection methods are counted; local-check
                // failures already produced an Error notification in ExaminePasswordCheckResult
                // and add no warning here.
                if (failedChecks > 0)
                {
                    state.Notify(CheckPasswordOperationNotificationType.Warning, string.Format("{0} API check(s) failed to run.", failedChecks));
                }
            }

            //if the password is deemed completely not compromised then emit a positive note before exiting
            if (checkResult.PasswordIntegrity == PasswordIntegrityStatus.NotCompromised)
            {
                state.Notify(CheckPasswordOperationNotificationType.PasswordNotCompromised, "Password is NOT compromised, as it was not revealed in a data breach");
                logger.AutomationInfo(AutomationEventKind.PasswordNotCompromised, new { user.AccountName });
            }

            return checkResult;
        }

        /// <summary>
        /// ExposedPasswordsOnly true is shown as the "Reject Common Passwords" setting being
        /// DISABLED, the inverse of the flag.
        /// </summary>
        private void EmitSettingsSummary(CredentialsCheckState state, MonitoringPolicy policy)
        {
            state.Notify(CheckPasswordOperationNotificationType.Information, "\"Reject Common Passwords\" setting is " + (policy.PasswordPolicy.ExposedPasswordsOnly ? "DISABLED" : "ENABLED"));
        }

        /// <summary>
        /// Rates one check result. A failure message wins and yields Unknown with an Error
        /// notification. A Compromised result stays Compromised unless it came from the passwords
        /// API while the policy accepts common passwords and the password was not revealed in an
        /// exposure; in that case it is downgraded to NotCompromised.
        /// </summary>
        private PasswordIntegrityStatus ExaminePasswordCheckResult(CredentialsCheckState state, MonitoringPolicy policy, CheckPasswordResult checkPasswordResult)
        {
            // Checked before integrity, so a result carrying a failure message is rated Unknown
            // whatever its own PasswordIntegrity says.
            if (!string.IsNullOrWhiteSpace(checkPasswordResult.FailureMessage))
            {
                state.Notify(CheckPasswordOperationNotificationType.Error, checkPasswordResult.FailureMessage);
                return PasswordIntegrityStatus.Unknown;
            }

            if (checkPasswordResult.PasswordIntegrity == PasswordIntegrityStatus.Compromised)
            {
                EmitCheckResultDetails(state, checkPasswordResult);

                // Example: a GarsaviaPasswordsApi hit with ExposedPasswordsOnly true and
                // RevealedInExposure false fails all three tests, so it falls through to
                // NotCompromised and is not reported as a compromise.
                if (
                    (checkPasswordResult.DetectionMethod != CompromiseDetectionMethod.GarsaviaPasswordsApi
                     || !policy.PasswordPolicy.ExposedPasswordsOnly
                     || checkPasswordResult.RevealedInExposure))
                {
                    state.Notify(CheckPasswordOperationNotificationType.PasswordCompromised, "Password IS COMPROMISED. Detected By: " + DetectionMethodToString(checkPasswordResult.DetectionMethod) + ", and matched on " + MatchTypesToString(checkPasswordResult.MatchTypes));
                    return PasswordIntegrityStatus.Compromised;
                }

                // Details were already emitted above, so the user still sees the common-password
                // note even though the result is not counted.
                return PasswordIntegrityStatus.NotCompromised;
            }

            // Non-compromised results pass through unchanged, so a NotCompromised result is
            // dropped by the caller and an Unknown one is kept.
            return checkPasswordResult.PasswordIntegrity;
        }

        /// <summary>
        /// Only passwords-API results emit extra details; every other detection method emits
        /// nothing here.
        /// </summary>
        private void EmitCheckResultDetails(CredentialsCheckState state, CheckPasswordResult checkPasswordResult)
        {
            switch (checkPasswordResult.DetectionMethod)
            {
            case CompromiseDetectionMethod.GarsaviaPasswordsApi:
                EmitApiCheckResultDetails(state, checkPasswordResult);
                break;
            }
        }

        /// <summary>
        /// Explains whether the hit came from a breach or from cracking dictionaries and shows the
        /// exposure frequency, or "N/A" when the score is absent. The automation event is logged in
        /// both cases.
        /// </summary>
        private void EmitApiCheckResultDetails(CredentialsCheckState state, CheckPasswordResult checkPasswordResult)
        {
            state.Notify(CheckPasswordOperationNotificationType.Information, checkPasswordResult.RevealedInExposure ? "Password has been seen in a data breach" : "Password is a common password from cracking dictionaries");
            logger.AutomationInfo(AutomationEventKind.PasswordFoundInCrackingDict, null);
            state.Notify(CheckPasswordOperationNotificationType.Information, "Exposure frequency score: " + (checkPasswordResult.RelativeExposureFrequency.HasValue ? checkPasswordResult.RelativeExposureFrequency.Value.ToString() : "N/A"));
        }

        /// <summary>
        /// Maps a detection method to the label used in the compromise notification; unknown values
        /// give an empty label.
        /// </summary>
        private string DetectionMethodToString(CompromiseDetectionMethod detectionMethod)
        {
            switch (detectionMethod)
            {
            case CompromiseDetectionMethod.GarsaviaPasswordsApi:
                return "Enzoic Passwords API";
            case CompromiseDetectionMethod.GarsaviaCredentialsApi:
                return "Enzoic Credentials API";
            case CompromiseDetectionMethod.LocalDictionary:
                return "Local Custom Dictionary";
            case CompromiseDetectionMethod.PasswordSimilarity:
                return "Password Similarity";
            case CompromiseDetectionMethod.UserDisplayName:
                return "User Name Check";
            case CompromiseDetectionMethod.UserName:
                return "User Login Name Check";
            case CompromiseDetectionMethod.UserEmail:
                return "User Email Address Check";
            case CompromiseDetectionMethod.RepeatingCharacters:
                return "Repeating Characters";
            default:
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a comma-separated label list with repeated match types removed. For example,
        /// ExactMatch, FuzzyMatch, ExactMatch yields the two labels "Exact Match" and "Fuzzy Match"
        /// joined by ", ".
        /// </summary>
        private string MatchTypesToString(params PasswordCheckMatchType[] matchTypes)
        {
            // Deduplicates before formatting so a match type listed by several rules is named only
            // once.
            var matchTypesSet = new HashSet<PasswordCheckMatchType>();
            foreach (var matchType in matchTypes)
            {
                matchTypesSet.Add(matchType);
            }

            var matchTypeString = new StringBuilder();
            foreach (var matchType in matchTypesSet)
            {
                string strMatchType;
                switch (matchType)
                {
                case PasswordCheckMatchType.ExactMatch:
                    strMatchType = "Exact Match";
                    break;
                case PasswordCheckMatchType.FuzzyMatch:
                    strMatchType = "Fuzzy Match";
                    break;
                case PasswordCheckMatchType.RootPasswordMatch:
                    strMatchType = "Root Password Match";
                    break;
                default:
                    strMatchType = string.Empty;
                    break;
                }

                matchTypeString.Append(", " + strMatchType);
            }

            // Every label was prefixed with ", ", so the first two characters are removed; an
            // empty input leaves an empty string and skips the removal.
            string returnString = matchTypeString.ToString();
            if (returnString.Length > 0)
            {
                returnString = returnString.Remove(0, 2);
            }

            return returnString;
        }

        /// <summary>
        /// Per-call container for queued check tasks, the loaded checkers, the settings and
        /// notification routing. It is created and disposed inside one public call, and its task
        /// lists are filled only from the calling thread.
        /// </summary>
        private class CredentialsCheckState : IDisposable
        {
            /// <summary>
            /// Holds the wrapped tasks whose results feed GetCheckResults and whose count is
            /// ChecksPerformed.
            /// </summary>
            private readonly IList<Task<CheckPasswordResult>> tasks;
            private readonly IList<Task> waitableTasks;
            /// <summary>
            /// Keys are "type-message" compared case-insensitively, so the same message at the same
            /// level is sent only once per call.
            /// </summary>
            private readonly HashSet<string> notificationDeDuper;

            private readonly ILoggerService logger;
            private readonly IPasswordCheckNotifier notifier;
            private readonly Func<IStopwatch> stopwatchFactory;
            private readonly Action<CheckPasswordOperationNotificationEventArgs> notifyAction;

            /// <summary>
            /// Subscribes to the shared notifier's event; Dispose must run to remove that handler
            /// again.
            /// </summary>
            internal CredentialsCheckState(ILoggerService logger, IPasswordCheckNotifier notifier, Func<IStopwatch> stopwatchFactory, ILocalCustomDictionaryChecker dictionaryChecker, IUserProfileAttributeChecker attributeChecker, SelmeRioCompositeSettings settings, Action<CheckPasswordOperationNotificationEventArgs> notifyAction)
            {
                this.logger = logger;
                this.notifier = notifier;
                this.notifyAction = notifyAction;
                this.stopwatchFactory = stopwatchFactory;
                DictionaryChecker = dictionaryChecker;
                AttributeChecker = attributeChecker;
                Settings = settings;

                tasks = new List<Task<CheckPasswordResult>>();
                waitableTasks = new List<Task>();
                notificationDeDuper = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

                this.notifier.Notification += NotifierOnNotification;
            }

            internal SelmeRioCompositeSettings Settings { get; private set; }

            internal ILocalCustomDictionaryChecker DictionaryChecker { get; }

            internal IUserProfileAttributeChecker AttributeChecker { get; }

            /// <summary>
            /// Counts queued tasks, not distinct results.
            /// </summary>
            internal int ChecksPerformed => tasks.Count;

            /// <summary>
            /// Clears references and detaches the handler from the notifier. The tasks themselves
            /// are not awaited or cancelled here.
            /// </summary>
            public void Dispose()
            {
                Settings = null;
                tasks.Clear();
                waitableTasks.Clear();
                notificationDeDuper.Clear();

                notifier.Notification -= NotifierOnNotification;
            }

            /// <summary>
            /// Forwards every notifier event to the caller's callback when one was given; a null
            /// callback just drops them.
            /// </summary>
            private void NotifierOnNotification(object sender, CheckPasswordOperationNotificationEventArgs e)
            {
                notifyAction?.Invoke(e);
            }

            /// <summary>
            /// Sends through the shared notifier, which raises the event that
            /// NotifierOnNotification relays to the caller. Duplicates are filtered by type and
            /// message before sending.
            /// </summary>
            internal void Notify(CheckPasswordOperationNotificationType type, string message)
            {
                if (notificationDeDuper.Add(string.Format("{0}-{1}", type, message)))
                {
                    notifier.Notify(type, message);
                }
            }

            /// <summary>
            /// Wraps the given task so that its start, finish and duration are logged with the
            /// description, rule and variant, then records the wrapper in both lists. For example,
            /// primaryRule ExactMatch and variantNumber 2 log as " (ExactMatch) variant 2".
            /// </summary>
            internal void AddCheckTask(Task<CheckPasswordResult> task, string description, PasswordCheckMatchType? primaryRule = null, int? variantNumber = null)
            {
                // A separate stopwatch per task keeps each logged duration independent of the
                // other checks.
                var stopwatch = stopwatchFactory();
                Func<Task<CheckPasswordResult>> taskFactory = async () =>
                {
                    var ruleText = string.Empty;
                    if (primaryRule.HasValue)
                    {
                        ruleText = string.Format(" ({0})", primaryRule.Value);
                    }

                    var variantNumberText = string.Empty;
                    if (variantNumber.HasValue)
                    {
                        variantNumberText = string.Format(" variant {0}", variantNumber.Value);
                    }

                    logger.Debug("Starting password check task - " + description + ruleText + variantNumberText);
                    var result = await stopwatch.ExecuteTimedTask(task);
                    logger.Debug("Completed password check task - " + description + ruleText + variantNumberText + ": " + stopwatch.GetElapsedText());
                    return result;
                };
                // Invoking the async lambda runs it up to its first await at once, so the
                // "Starting" line is logged before this method returns.
                var realTask = taskFactory();
                tasks.Add(realTask);
                waitableTasks.Add(realTask);
            }

            /// <summary>
            /// Waits on the wrapper tasks, so completion also covers their final log line; faults
            /// surface as AggregateException.
            /// </summary>
            internal void WaitForChecksToComplete()
            {
                Task.WaitAll(waitableTasks.ToArray());
            }

            /// <summary>
            /// Reads each finished result in queue order and passes them through Distinct using the
            /// field-based comparer below.
            /// </summary>
            internal IReadOnlyList<CheckPasswordResult> GetCheckResults()
            {
                return tasks.Select(x => x.Result).Distinct(new CheckPasswordResultEqualityComparer()).ToList();
            }
        }

        /// <summary>
        /// Equates two results by integrity, detection method, primary match type, failure message
        /// and the match types in order; RevealedInExposure and the exposure score are not
        /// compared.
        /// </summary>
        private class CheckPasswordResultEqualityComparer : IEqualityComparer<CheckPasswordResult>
        {
            /// <summary>
            /// Two nulls are equal and one null is not. Otherwise the fields must match, with the
            /// failure message compared case-insensitively in the current culture.
            /// </summary>
            public bool Equals(CheckPasswordResult x, CheckPasswordResult y)
            {
                if (x == null && y == null)
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                // The match type arrays must have the same length before the element-wise loop
                // below, which also requires the same order: [Exact, Fuzzy] and [Fuzzy, Exact]
                // differ.
                var coreCompareResult = x.PasswordIntegrity == y.PasswordIntegrity
                                        && x.DetectionMethod == y.DetectionMethod
                                        && x.PrimaryMatchType == y.PrimaryMatchType
                                        && x.MatchTypes.Length == y.MatchTypes.Length
                                        && string.Equals(x.FailureMessage, y.FailureMessage, StringComparison.CurrentCultureIgnoreCase);
                if (coreCompareResult)
                {
                    for (int loc = 0; loc < x.MatchTypes.Length; loc++)
                    {
                        if (x.MatchTypes[loc] != y.MatchTypes[loc])
                        {
                            return false;
                        }
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Delegates to the result object's own GetHashCode rather than hashing the fields
            /// compared in Equals.
            /// </summary>
            public int GetHashCode(CheckPasswordResult obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}
