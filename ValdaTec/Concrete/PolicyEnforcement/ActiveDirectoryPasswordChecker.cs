/*
 * Checks an Active Directory user's candidate password against a monitoring policy and reports the
 * outcome through a per-operation notifier. CheckPasswordOperation prepares the context, loads
 * settings if none were supplied, and returns early when ApiKey is blank or the user is not
 * monitored. Otherwise CheckPasswordInternal queues asynchronous checks through AddCheckTask,
 * which records each wrapped task in the context's Tasks and AwaitableTasks lists. These cover
 * similarity, profile attributes, dictionary, repeating characters, complexity, length, and the
 * password, NTLM-hash and credentials APIs. WaitForChecksToComplete blocks until all of them
 * finish. ProcessPasswordCheckResults then filters and classifies the results into one overall
 * integrity status, and the context is always deinitialised at the end.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Events;
using ValdaTec.Models.PolicyEnforcement;
using ValdaTec.Models.Logging;
using ValdaTec.Models.Logging.Automation;
using ValdaTec.Models.GarsaviaApi;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValdaTec.Concrete.PolicyEnforcement
{
	/// <summary>
	/// Stateless between calls apart from injected collaborators; all per-operation state
	/// (notifier, policy, task lists) lives on the CheckPasswordOperationContext passed in.
	/// </summary>
	public class ActiveDirectoryPasswordChecker : IActiveDirectoryPasswordChecker
	{
		private readonly ILoggerService loggerService;

		private readonly IReadonlyCompositeSettingsProvider settingsProvider;
		private readonly IPasswordVariantGenerator passwordVariantGenerator;

		/// <summary>
		/// Called once per operation so each context gets its own notifier in InitContext.
		/// </summary>
		private readonly Func<IPasswordCheckNotifier> notifierFactory;

        /// <summary>
        /// May be null; ShouldCheckOperation then requires the caller to have set context.Policy,
        /// or it throws.
        /// </summary>
        private readonly IUserPasswordCheckInclusionChecker inclusionChecker;
		private readonly IPasswordSimilarityChecker similarityChecker;
		private readonly ILocalCustomDictionaryChecker dictionaryChecker;
		private readonly IApiPasswordChecker apiChecker;
		private readonly IUserProfileAttributeChecker attribChecker;

		private readonly IRepeatingCharacterChecker repeatingCharacterChecker;
		private readonly IPasswordLengthChecker passwordLengthChecker;
		private readonly IPasswordComplexityChecker passwordComplexityChecker;

		/// <summary>
		/// A fresh stopwatch is taken for the whole operation and another for each queued check
		/// task, so their timings never share state.
		/// </summary>
		private readonly Func<IStopwatch> stopwatchFactory;

		private readonly IGarsaviaLicenseManager licenseManager;

		private readonly IPasswordRejectionReasonTranslator reasonTranslator;

		/// <summary>
		/// Stores dependencies without null checks; only inclusionChecker has a defined null
		/// behaviour, handled in ShouldCheckOperation.
		/// </summary>
		public ActiveDirectoryPasswordChecker(IReadonlyCompositeSettingsProvider settingsProvider, ILoggerService loggerService, IPasswordVariantGenerator passwordVariantGenerator, Func<IPasswordCheckNotifier> notifierFactory, IUserPasswordCheckInclusionChecker inclusionChecker, IPasswordSimilarityChecker similarityChecker, ILocalCustomDictionaryChecker dictionaryChecker, IApiPasswordChecker apiChecker, IUserProfileAttributeChecker attribChecker, IRepeatingCharacterChecker repeatingCharacterChecker, IPasswordLengthChecker passwordLengthChecker, IPasswordComplexityChecker passwordComplexityChecker, Func<IStopwatch> stopwatchFactory, IGarsaviaLicenseManager licenseManager, IPasswordRejectionReasonTranslator reasonTranslator)
		{
			this.settingsProvider = settingsProvider;
			this.loggerService = loggerService;
			this.passwordVariantGenerator = passwordVariantGenerator;
			this.notifierFactory = notifierFactory;
			this.inclusionChecker = inclusionChecker;
			this.similarityChecker = similarityChecker;
			this.dictionaryChecker = dictionaryChecker;
			this.apiChecker = apiChecker;
			this.attribChecker = attribChecker;
			this.repeatingCharacterChecker = repeatingCharacterChecker;
			this.passwordLengthChecker = passwordLengthChecker;
			this.passwordComplexityChecker = passwordComplexityChecker;
			this.stopwatchFactory = stopwatchFactory;
			this.licenseManager = licenseManager;
			this.reasonTranslator = reasonTranslator;
		}

		/// <summary>
		/// Processes a CheckPasswordOperation-specific context. This is specific to the user profile-related and event logging processes of CheckPasswordOperation, logic smaller than an operation.
		/// </summary>
		/// <seealso cref="CheckPasswordOperationContext"/>
		/// <returns>Composed result</returns>
		public CheckPasswordOperationResult CheckPasswordOperation(CheckPasswordOperationContext context)
		{
			this.loggerService.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, "Enter CheckPasswordOperation");
			this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, "AccountName received: " + context.User.AccountName);
			this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, "FullName received: " + context.User.FullName);
			this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, "IsSetOperation received: " + context.IsSetOperation);
			this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, "IsCmpCheck received: " + context.IsCmpCheck);

			// Must run before any Notify call, because Notify reads context.Notifier; it is paired
			// with DeinitContext in the finally block so every return and every exception path
			// undoes it.
			context.InitContext(notifierFactory());

			try
			{
				// A caller-supplied CompositeSettings is reused as is; the provider is read only
				// when none was given.
				if (context.CompositeSettings == null)
				{
					context.CompositeSettings = settingsProvider.Load();
				}

				// A blank ApiKey skips every check, including the local ones, and yields
				// DidNotCheck with Unknown integrity.
				if (!string.IsNullOrWhiteSpace(context.CompositeSettings.SharedSettings.ApiKey))
				{
					// ShouldCheckOperation runs only when no policy was supplied, and it fills
					// context.Policy as a side effect. A caller that passes a policy therefore
					// bypasses the inclusion check entirely.
					if (context.Policy == null && !ShouldCheckOperation(context))
					{
						// context.Policy here is whatever the inclusion checker returned. When it
						// is null, the "?? true" makes this test false, so a missing policy falls
						// through to the not-monitored result rather than this one.
						if (context.IsSetOperation && !(context.Policy?.PasswordPolicy.EnforceOnPasswordReset ?? true))
						{
							Notify(context, CheckPasswordOperationNotificationType.Information, "EnforceOnPasswordReset is DISABLED.");

							return new CheckPasswordOperationResult
							{
								DidNotCheck = true,
								PasswordIntegrity = PasswordIntegrityStatus.Unknown
							};
						}

						// CMP checks return silently here; other operations get an information
						// message, extended when no policy was matched.
						if (!context.IsCmpCheck)
						{
							string message = "Not checking password";

							if (context.Policy == null)
							{
								message += " - user is not included in monitored entities";
							}

							Notify(context, CheckPasswordOperationNotificationType.Information, message);
						}

						// Unlike the EnforceOnPasswordReset case above, this result also sets
						// UserNotMonitored.
						return new CheckPasswordOperationResult
						{
							DidNotCheck = true,
							UserNotMonitored = true,
							PasswordIntegrity = PasswordIntegrityStatus.Unknown
						};
					}

					try
					{
						// Exceptions include the AggregateException that Task.WaitAll raises when
						// a check task faults.
						return (CheckPasswordInternal(context));
					}
					catch (Exception x)
					{
						Notify(context, CheckPasswordOperationNotificationType.Error, "Error checking password: " + x.Message);
						throw; //throw to file/event log
					}
				}
				else
				{
					Notify(context, CheckPasswordOperationNotificationType.Warning, "Not checking password due to missing or invalid Garsavia license");

					return new CheckPasswordOperationResult
					{
						DidNotCheck = true,
						PasswordIntegrity = PasswordIntegrityStatus.Unknown
					};
				}
			}
			finally
			{
				context.DeinitContext();
			}
		}

		/// <summary>
		/// Relies on InitContext having set context.Notifier.
		/// </summary>
		private void Notify(CheckPasswordOperationContext context, CheckPasswordOperationNotificationType type, string message)
		{
			context.Notifier.Notify(type, message);
		}

		/// <summary>
		/// Requires context.Policy to be non-null, since it is dereferenced straight away. The
		/// returned result is produced inside the timed lambda, and the elapsed time is logged
		/// afterwards.
		/// </summary>
		private CheckPasswordOperationResult CheckPasswordInternal(CheckPasswordOperationContext context)
		{
			Notify(context, CheckPasswordOperationNotificationType.Information, "Checking password for " + context.User.AccountName + " against policy " + context.Policy.DisplayName + "...");

			var stopwatch = stopwatchFactory();

			var result = stopwatch.ExecuteTimed(() =>
			{
				// A CMP check on a policy that monitors credentials but not passwords runs only
				// the credentials API check, and only when a plaintext password is present;
				// nothing else is queued.
				if (context.IsCmpCheck && !(context.Policy.PasswordMonitoring.MonitoringEnabled) && context.Policy.CredentialMonitoring.MonitoringEnabled)
				{
					//ignore non-credential monitoring setups
					if (!string.IsNullOrWhiteSpace(context.User.Password))
					{
						var garsaviaRestClientSettings = new RestClientSettings(context.CompositeSettings);


						// running only Full Credentials API check since we are executing a CMP check here
						ExecuteCredentialsApiCheck(context, garsaviaRestClientSettings, PasswordCheckMatchType.ExactMatch,
							new[] { PasswordCheckMatchType.ExactMatch });

					}
				}
				else
				{
					// Similarity, attribute initialisation and dictionary loading all need the
					// plaintext. They run before CheckPasswordExactMatch and
					// CheckPasswordVariantMatches, so the attribute and dictionary checkers are
					// prepared before those methods call them.
					if (!string.IsNullOrWhiteSpace(context.User.Password))
					{
						CheckPasswordForSimilarityToPreviousPassword(context);

						InitializeProfileAttributeChecker(context.User, context.Policy);

						dictionaryChecker.LoadDictionary(context.CompositeSettings.SharedSettings);

					}

					// Runs even with a blank password, because it also queues the NTLM hash check
					// when a hash is present.
					CheckPasswordExactMatch(context);

					CheckPasswordVariantMatches(context);
				}


				// Every queued task must finish before results are read, because
				// ProcessPasswordCheckResults reads Task.Result.
				WaitForChecksToComplete(context);

				// No queued tasks (for example a blank password and an empty NTLM hash, or a CMP
				// check with no email addresses) is reported as DidNotCheck rather than as
				// NotCompromised.
				return (context.Tasks.Any() ? ProcessPasswordCheckResults(context) : new CheckPasswordOperationResult
				{
					DidNotCheck = true,
					PasswordIntegrity = PasswordIntegrityStatus.Unknown
				});
			});
			
			loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, "Overall check duration: " + stopwatch.GetElapsedText());
			
			return result;
		}
		
		private void InitializeProfileAttributeChecker(ActiveDirectoryUserCredentials user, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
		{
			attribChecker.InitializeAttributes(user, policy);
		}

		/// <summary>
		/// Starts from Unknown and only moves to NotCompromised when no result survives filtering,
		/// or to Compromised when a surviving result is Compromised; otherwise it stays Unknown.
		/// </summary>
		private CheckPasswordOperationResult ProcessPasswordCheckResults(CheckPasswordOperationContext context)
		{
			var operationResult = new CheckPasswordOperationResult
			{
				DidNotCheck = false,
				PasswordIntegrity = PasswordIntegrityStatus.Unknown,
				PolicyId = context.Policy.Id,
				PolicyName = context.Policy.Name
			};

			List<CheckPasswordResult> matchResults = new List<CheckPasswordResult>();

			// The count is of queued tasks, taken before the de-duplication and filtering below.
			Notify(context, CheckPasswordOperationNotificationType.Information, string.Format("Check complete: {0} check(s) performed.", context.Tasks.Count));

			// Tasks have already completed, so Result does not block here.
			var checkPasswordResults = context.Tasks.Select(x=>x.Result).Distinct(new CheckPasswordResultEqualityComparer()).ToList();

			// Removing non-exact matching results if same detection method has exact match result
			var methods = checkPasswordResults.Select(x => x.DetectionMethod).Distinct().ToArray();
			// For each detection method that has at least one result whose PrimaryMatchType is
			// ExactMatch, all its results keep only ExactMatch match types, and those left with
			// none or with a non-exact primary are dropped. Example: dictionary results [primary
			// Exact, types Exact] and [primary Fuzzy, types Fuzzy, RootPasswordMatch] become just
			// the first. The test looks only at PrimaryMatchType, not at PasswordIntegrity, and it
			// changes MatchTypes on the result objects themselves.
			foreach (var detectionMethod in methods)
			{
				var results = checkPasswordResults.Where(x => x.DetectionMethod == detectionMethod).ToArray();
				if(results.Any(x => x.PrimaryMatchType == PasswordCheckMatchType.ExactMatch))
				{

					foreach (var checkPasswordResult in results)
					{
						checkPasswordResult.MatchTypes = checkPasswordResult.MatchTypes.Where(x => x == PasswordCheckMatchType.ExactMatch).ToArray();
					}

					checkPasswordResults.RemoveAll(x => x.DetectionMethod == detectionMethod && (x.MatchTypes.Any() is false || x.PrimaryMatchType != PasswordCheckMatchType.ExactMatch));
				}
			}




			// Emitted once, after filtering and before any per-result notifications.
			EmitSettingsSummary(context);

			foreach (var checkPasswordResult in checkPasswordResults)
			{
				string failureMessage = string.IsNullOrWhiteSpace(checkPasswordResult.FailureMessage) ? "N/A" : checkPasswordResult.FailureMessage;
				loggerService.Trace(LogEventCategory.API, LogEventFunctionalArea.PolicyEnforcement,
					$"Check Result - DetectionMethod: {checkPasswordResult.DetectionMethod}, Integrity: {checkPasswordResult.PasswordIntegrity}, FailureMessage: {failureMessage}");

				// Results that come back Unknown (failure messages) are kept in MatchResults
				// alongside Compromised ones; only NotCompromised results are discarded.
				if (ExaminePasswordCheckResult(context, checkPasswordResult) != PasswordIntegrityStatus.NotCompromised)
				{
					matchResults.Add(checkPasswordResult);
				}
			}

			// Orders by the enum values of DetectionMethod, then PrimaryMatchType.
			operationResult.MatchResults = matchResults.OrderBy(x => x.DetectionMethod).ThenBy(x => x.PrimaryMatchType).ToArray();

			if (!operationResult.MatchResults.Any())
			{
				loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, "No Matches");

				operationResult.PasswordIntegrity = PasswordIntegrityStatus.NotCompromised;
			}
			else if (operationResult.MatchResults.Any(x => x.PasswordIntegrity == PasswordIntegrityStatus.Compromised))
			{
				loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, "At least one compromise result");

				operationResult.PasswordIntegrity = PasswordIntegrityStatus.Compromised;
			}

			// Reached when matches exist but none is Compromised. Only failed API results are
			// counted for the warning; failed local checks are reported solely through their own
			// error notifications.
			if (operationResult.PasswordIntegrity == PasswordIntegrityStatus.Unknown)
			{
				var unknownStatusCount = operationResult.MatchResults.Count(x => (x.DetectionMethod == CompromiseDetectionMethod.GarsaviaPasswordsApi || x.DetectionMethod == CompromiseDetectionMethod.GarsaviaCredentialsApi) && x.PasswordIntegrity == PasswordIntegrityStatus.Unknown);

				if (unknownStatusCount > 0)
				{
					Notify(context, CheckPasswordOperationNotificationType.Warning, string.Format("{0} API check(s) failed to run.", unknownStatusCount));
				}
			}

			if (operationResult.PasswordIntegrity == PasswordIntegrityStatus.NotCompromised)
			{
				Notify(context, CheckPasswordOperationNotificationType.PasswordNotCompromised, "Password is NOT compromised, as it was not revealed in a data breach");

				loggerService.AutomationInfo(AutomationEventKind.PasswordNotCompromised, context.User.AccountName);
			}

			return operationResult;
		}

		/// <summary>
		/// Blocks the calling thread; the thread-pool figures are logged to help diagnose slow or
		/// starved checks.
		/// </summary>
		private void WaitForChecksToComplete(CheckPasswordOperationContext context)
		{
			context.NotifyAllChecksStarted();

			ThreadPool.GetAvailableThreads(out int workerThreadsAvailable, out int completionPortsAvailable);

			loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $"Managed Threadpool availability: Workers={workerThreadsAvailable}, CompletionPorts={completionPortsAvailable}");

			Task.WaitAll(context.AwaitableTasks.ToArray());
		}

		/// <summary>
		/// Wraps a check task so its start and end are reported to the context and logged. Calling
		/// taskFactory runs the lambda synchronously up to the await, so NotifyCheckStarted and the
		/// start log happen inside this method. Example: description "Local dictionary check", rule
		/// FuzzyMatch and variant 2 log as "Local dictionary check (FuzzyMatch) variant 2".
		/// </summary>
		private void AddCheckTask(CheckPasswordOperationContext context, Task<CheckPasswordResult> task, CompromiseDetectionMethod detectionMethod, string description, PasswordCheckMatchType? primaryRule, int? variantNumber)
		{
			var stopwatch = stopwatchFactory();

			Func<Task<CheckPasswordResult>> taskFactory = async () =>
			{
				var ruleText = string.Empty;

				if(primaryRule.HasValue)
				{
					ruleText = $" ({primaryRule})";
				}

				var variantNumberText = string.Empty;

				if (variantNumber.HasValue)
				{
					variantNumberText = $" variant {variantNumber}";
				}

				context.NotifyCheckStarted(detectionMethod);

				// Stays null if the inner task throws, so NotifyCheckCompleted then receives null.
				CheckPasswordResult result = null;
				loggerService.Trace(LogEventCategory.API, LogEventFunctionalArea.PolicyEnforcement, "Starting password check task - " + description + ruleText + variantNumberText);
				try
				{
					result = await stopwatch.ExecuteTimedTask(task);
					return result;
				}
				finally
				{
					loggerService.Trace(LogEventCategory.API, LogEventFunctionalArea.PolicyEnforcement, "Completed password check task - " + description + ruleText + variantNumberText + ": " + stopwatch.GetElapsedText());

					context.NotifyCheckCompleted(detectionMethod, result);
				}
			};

			var calculationTask = taskFactory();
			// The same wrapper task goes into both lists: Tasks feeds the results, and
			// AwaitableTasks is what WaitForChecksToComplete waits on.
			context.Tasks.Add(calculationTask);
			context.AwaitableTasks.Add(calculationTask);
		}

		private void CheckPasswordForSimilarityToPreviousPassword(CheckPasswordOperationContext context)
		{
			// Needs both the new and the old password; either blank means no similarity task.
			if (!string.IsNullOrWhiteSpace(context.User.Password) && !string.IsNullOrWhiteSpace(context.OldPassword))
			{
				var task = similarityChecker.CheckAsync(context.Policy, context.OldPassword, context.User.Password);
				AddCheckTask(context, task, CompromiseDetectionMethod.PasswordSimilarity, "Password similarity check", null, null);
			}
		}

		/// <summary>
		/// Variants get only the attribute, dictionary and password API checks;
		/// repeating-character, complexity, length and credentials checks run on the exact password
		/// alone.
		/// </summary>
		private void CheckPasswordVariantMatches(CheckPasswordOperationContext context)
		{
			var garsaviaRestClientSettings = new RestClientSettings(context.CompositeSettings);
			//attempt variants if circumstances require

			if (!string.IsNullOrWhiteSpace(context.User.Password))
			{
				var variants = passwordVariantGenerator.GenerateVariants(context.User.Password, context.Policy).ToList();

				// Variants are numbered from 1 in the order the generator yields them; the number
				// only appears in the log text.
				int variantCounter = 1;

				foreach (var v in variants)
				{
					var allVariantRules = v.Rules.ToArray();

					ExecuteUserProfileAttributeCheck(context, v.Value, v.PrimaryRule, allVariantRules, variantCounter);

					ExecuteLocalDictionaryCheck(context, v.Value, v.PrimaryRule, allVariantRules, variantCounter);

					ExecuteApiCheck(context, garsaviaRestClientSettings, v.Value, v.PrimaryRule, allVariantRules, variantCounter);

					variantCounter++;
				}
			}
		}

		/// <summary>
		/// The plaintext checks and the NTLM hash check are gated independently, so either, both or
		/// neither may be queued.
		/// </summary>
		private void CheckPasswordExactMatch(CheckPasswordOperationContext context)
		{
			var garsaviaRestClientSettings = new RestClientSettings(context.CompositeSettings);

			if (!string.IsNullOrWhiteSpace(context.User.Password))
			{
				ExecuteUserProfileAttributeCheck(context, context.User.Password, PasswordCheckMatchType.ExactMatch, new[] { PasswordCheckMatchType.ExactMatch });

				ExecuteLocalDictionaryCheck(context, context.User.Password, PasswordCheckMatchType.ExactMatch, new[] { PasswordCheckMatchType.ExactMatch });

				ExecuteRepeatingCharacterCheck(context, context.User.Password, PasswordCheckMatchType.ExactMatch, new[] { PasswordCheckMatchType.ExactMatch });

				ExecutePasswordComplexityCheck(context, context.User.Password, PasswordCheckMatchType.ExactMatch, new[] { PasswordCheckMatchType.ExactMatch });

				ExecuteApiCheck(context, garsaviaRestClientSettings, context.User.Password, PasswordCheckMatchType.ExactMatch, new[] { PasswordCheckMatchType.ExactMatch });

				ExecuteCredentialsApiCheck(context, garsaviaRestClientSettings, PasswordCheckMatchType.ExactMatch, new[] { PasswordCheckMatchType.ExactMatch });
			}

			if (!Utilities.ByteArrayIsEmpty(context.User.NtlmHash))
			{
				// This four-argument overload is the NTLM hash version: a PasswordCheckMatchType
				// third argument cannot bind to the string parameter of the other overload.
				ExecuteApiCheck(context, garsaviaRestClientSettings, PasswordCheckMatchType.ExactMatch, new[] { PasswordCheckMatchType.ExactMatch });
			}

		}

		/// <summary>
		/// Requires both the licensed FullCredentialsMonitoring feature and credential monitoring
		/// on the policy. It queues one task per email address, so a user with no addresses gets
		/// none.
		/// </summary>
		private void ExecuteCredentialsApiCheck(CheckPasswordOperationContext context, IRestClientSettings restClientSettings, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber = null)
        {
			// verify the user has the enabled feature
			if (licenseManager.Plan.EnabledFeatures.Contains(AdFeatureTypes.FullCredentialsMonitoring))
			{
				if (context.Policy.CredentialMonitoring.MonitoringEnabled)
				{
					foreach (var emailAddress in context.User.EmailAddresses)
					{

						var task = apiChecker.CheckCredentialAsync(restClientSettings, emailAddress,
							context.User.Password, context.User.LastCheck, primaryRule, rules);

						AddCheckTask(context, task, CompromiseDetectionMethod.GarsaviaCredentialsApi,
							"API credential check (email and password)", primaryRule, variantNumber);
					}
				}

			}
		}

		private void ExecuteApiCheck(CheckPasswordOperationContext context, IRestClientSettings restClientSettings, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber = null)
		{
			var task = apiChecker.CheckAsync(restClientSettings, passwordValue, primaryRule, rules);
			AddCheckTask(context, task, CompromiseDetectionMethod.GarsaviaPasswordsApi, "API password hash check", primaryRule, variantNumber);
		}

		private void ExecuteApiCheck(CheckPasswordOperationContext context, IRestClientSettings restClientSettings, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
		{
			var task = apiChecker.CheckNtlmHashAsync(restClientSettings, context.User.NtlmHash, primaryRule, rules);
			AddCheckTask(context, task, CompromiseDetectionMethod.GarsaviaPasswordsApi, "API NTLM hash check", primaryRule, null);
		}

		private void ExecuteLocalDictionaryCheck(CheckPasswordOperationContext context, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber = null)
		{
			var task = dictionaryChecker.CheckAsync(passwordValue, primaryRule, rules);
			AddCheckTask(context, task, CompromiseDetectionMethod.LocalDictionary, "Local dictionary check", primaryRule, variantNumber);
		}

		private void ExecuteRepeatingCharacterCheck(CheckPasswordOperationContext context, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber = null)
        {
			// MaxRepeatCharacters is passed straight to the checker, which decides what counts as
			// too many.
			if(context.Policy.PasswordPolicy.RepeatingCharacterBlockingPolicy.Enabled)
            {
				var task = repeatingCharacterChecker.CheckAsync(passwordValue, context.Policy.PasswordPolicy.RepeatingCharacterBlockingPolicy.MaxRepeatCharacters, primaryRule, rules);
				AddCheckTask(context, task, CompromiseDetectionMethod.RepeatingCharacters, "Repeating character check", primaryRule, variantNumber);
            }
		}

		/// <summary>
		/// Each enabled complexity or length rule queues its own task with a distinct detection
		/// method, so one password can produce up to six results here.
		/// </summary>
		private void ExecutePasswordComplexityCheck(CheckPasswordOperationContext context, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber = null)
        {
			if (context.Policy.PasswordPolicy.PasswordComplexityPolicy.RequireOneNumber)
			{
				var task = passwordComplexityChecker.CheckForAtLeastOneNumberAsync(passwordValue, primaryRule, rules);
				AddCheckTask(context, task, CompromiseDetectionMethod.AtLeastOneNumber, "At least one number check", primaryRule, variantNumber);
			}
			if (context.Policy.PasswordPolicy.PasswordComplexityPolicy.RequireOneSymbol)
			{
				var task = passwordComplexityChecker.CheckForAtLeastOneSymbolAsync(passwordValue, primaryRule, rules);
				AddCheckTask(context, task, CompromiseDetectionMethod.AtLeastOneSymbol, "At least one symbol check", primaryRule, variantNumber);
			}
			if (context.Policy.PasswordPolicy.PasswordComplexityPolicy.RequireOneUppercaseChar)
			{
				var task = passwordComplexityChecker.CheckForAtLeastOneUppercaseCharacterAsync(passwordValue, primaryRule, rules);
				AddCheckTask(context, task, CompromiseDetectionMethod.AtLeastOneUppercaseCharacter, "At least one uppercase character check", primaryRule, variantNumber);
			}
			if (context.Policy.PasswordPolicy.PasswordComplexityPolicy.RequireOneLowercaseChar)
			{
				var task = passwordComplexityChecker.CheckForAtLeastOneLowercaseCharacterAsync(passwordValue, primaryRule, rules);
				AddCheckTask(context, task, CompromiseDetectionMethod.AtLeastOneLowercaseCharacter, "At least one lowercase character check", primaryRule, variantNumber);
			}
			if (context.Policy.PasswordPolicy.MinimumPasswordLengthPolicy.Enabled)
			{
				var task = passwordLengthChecker.CheckMinimumLengthAsync(passwordValue, context.Policy.PasswordPolicy.MinimumPasswordLengthPolicy.MinimumLength, primaryRule, rules);
				AddCheckTask(context, task, CompromiseDetectionMethod.MinimumLength, "Password minimum length check", primaryRule, variantNumber);
			}
			if (context.Policy.PasswordPolicy.MaximumPasswordLengthPolicy.Enabled)
			{
				var task = passwordLengthChecker.CheckMaximumLengthAsync(passwordValue, context.Policy.PasswordPolicy.MaximumPasswordLengthPolicy.MaximumLength, primaryRule, rules);
				AddCheckTask(context, task, CompromiseDetectionMethod.MaximumLength, "Password maximum length check", primaryRule, variantNumber);
			}
			
		}

		/// <summary>
		/// Each enabled blocking flag queues a separate task; with all three off, nothing is
		/// queued.
		/// </summary>
		private void ExecuteUserProfileAttributeCheck(CheckPasswordOperationContext context, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules, int? variantNumber = null)
		{
			Task<CheckPasswordResult> task;

			if (context.Policy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserDisplayName)
			{
				task = attribChecker.CheckDisplayNameAsync(passwordValue, primaryRule, rules);
				AddCheckTask(context, task, CompromiseDetectionMethod.UserDisplayName, "User display name check", primaryRule, variantNumber);
			}

			if (context.Policy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserName)
			{
				task = attribChecker.CheckUserNameAsync(passwordValue, primaryRule, rules);
				AddCheckTask(context, task, CompromiseDetectionMethod.UserName, "User account name check", primaryRule, variantNumber);
			}

			if (context.Policy.PasswordPolicy.UserAttributeBlockingPolicy.BlockUserEmail)
			{
				task = attribChecker.CheckEmailAsync(passwordValue, primaryRule, rules);
				AddCheckTask(context, task, CompromiseDetectionMethod.UserEmail, "User email address check", primaryRule, variantNumber);
			}
		}

		/// <summary>
		/// The returned status decides whether a result is kept as a match. A non-blank
		/// FailureMessage wins over any integrity and yields Unknown. Compromised results may be
		/// downgraded by the ExposedPasswordsOnly rule, and any other status is passed through
		/// unchanged.
		/// </summary>
		private PasswordIntegrityStatus ExaminePasswordCheckResult(CheckPasswordOperationContext context, CheckPasswordResult checkPasswordResult)
		{
			if (!string.IsNullOrWhiteSpace(checkPasswordResult.FailureMessage))
			{
				Notify(context, CheckPasswordOperationNotificationType.Error, checkPasswordResult.FailureMessage);
				return (PasswordIntegrityStatus.Unknown);
			}

			if (checkPasswordResult.PasswordIntegrity == PasswordIntegrityStatus.Compromised)
			{
				// Details are emitted before the ExposedPasswordsOnly test, so they also appear
				// for results that are then treated as NotCompromised.
				EmitCheckResultDetails(context, checkPasswordResult);

				// The only downgrade: a password API hit that was not revealed in an exposure is
				// ignored when the policy sets ExposedPasswordsOnly. Every other detection method
				// counts as compromised.
				if (checkPasswordResult.DetectionMethod != CompromiseDetectionMethod.GarsaviaPasswordsApi || !context.Policy.PasswordPolicy.ExposedPasswordsOnly || checkPasswordResult.RevealedInExposure)
				{
					if (checkPasswordResult.DetectionMethod == CompromiseDetectionMethod.MinimumLength)
					{
						Notify(context, CheckPasswordOperationNotificationType.PasswordCompromised, "Password IS TOO SHORT and cannot be used.");
					}
					else if (checkPasswordResult.DetectionMethod == CompromiseDetectionMethod.MaximumLength)
					{
						Notify(context, CheckPasswordOperationNotificationType.PasswordCompromised, "Password IS TOO LONG and cannot be used.");
					}
					else
					{
						var reasons = reasonTranslator.GetRejectionReasons(new[] { checkPasswordResult });

						// The label comes from the translated rejection reasons, for example
						// "Password IS COMPROMISED. Detected By: Local Custom Dictionary, and
						// matched on Exact Match".
						var compromisedStatus = Utilities.GetCompromisedOrOutOfPolicyType(reasons);

						string compromisedStatusText = compromisedStatus == PasswordRejectionType.Compromised ? "COMPROMISED" : "OUT-OF-POLICY";

						Notify(context, CheckPasswordOperationNotificationType.PasswordCompromised, "Password IS " + compromisedStatusText + ". Detected By: " + DetectionMethodToString(checkPasswordResult.DetectionMethod) + ", and matched on " + MatchTypesToString(checkPasswordResult.MatchTypes));
					}

					return (PasswordIntegrityStatus.Compromised);
				}
				else
				{
					return PasswordIntegrityStatus.NotCompromised;
				}
			}
			else
			{
				return checkPasswordResult.PasswordIntegrity;
			}
		}

		/// <summary>
		/// Unlisted methods map to an empty string, which leaves the "Detected By:" part of the
		/// message blank.
		/// </summary>
		private static string DetectionMethodToString(CompromiseDetectionMethod detectionMethod)
		{
			switch (detectionMethod)
			{
				case CompromiseDetectionMethod.GarsaviaPasswordsApi:
					return ("Garsavia Passwords API");
				
				case CompromiseDetectionMethod.GarsaviaCredentialsApi:
					return ("Garsavia Credentials API");
				
				case CompromiseDetectionMethod.LocalDictionary:
					return ("Local Custom Dictionary");

				case CompromiseDetectionMethod.PasswordSimilarity:
					return ("Password Similarity");

				case CompromiseDetectionMethod.UserDisplayName:
					return ("User Name Check");

				case CompromiseDetectionMethod.UserName:
					return ("User Login Name Check");

				case CompromiseDetectionMethod.UserEmail:
					return ("User Email Address Check");

				case CompromiseDetectionMethod.RepeatingCharacters:
					return ("Repeating Characters");

				case CompromiseDetectionMethod.MinimumLength:
					return ("Minimum Length");

				case CompromiseDetectionMethod.MaximumLength:
					return ("Maximum Length");

				case CompromiseDetectionMethod.AtLeastOneUppercaseCharacter:
					return ("At Least One Uppercase Character");

				case CompromiseDetectionMethod.AtLeastOneLowercaseCharacter:
					return ("At Least One Lowercase Character");

				case CompromiseDetectionMethod.AtLeastOneNumber:
					return ("At Least One Number");

				case CompromiseDetectionMethod.AtLeastOneSymbol:
					return ("At Least One Symbol");

				default:
					return (string.Empty);
			}
		}

		/// <summary>
		/// Duplicates are removed first, then names are joined with ", " by prefixing each and
		/// stripping the leading two characters. Example: [Fuzzy, Exact, Fuzzy] gives two names
		/// joined by one comma. Output order follows HashSet enumeration, an empty input gives "",
		/// and an unlisted type contributes an empty name.
		/// </summary>
		private string MatchTypesToString(params PasswordCheckMatchType[] matchTypes)
		{
			var nonDuplicateMatchTypes = new HashSet<PasswordCheckMatchType>();

			//get distinct match types
			foreach (var m in matchTypes)
			{
				nonDuplicateMatchTypes.Add(m);
			}

			var sb = new StringBuilder();

			foreach (var m in nonDuplicateMatchTypes)
			{
				string type;

				switch (m)
				{
					case PasswordCheckMatchType.ExactMatch:
						type = "Exact Match";
						break;

					case PasswordCheckMatchType.FuzzyMatch:
						type = "Fuzzy Match";
						break;

					case PasswordCheckMatchType.RootPasswordMatch:
						type = "Root Password Match";
						break;

					default:
						type = string.Empty;
						break;
				}

				sb.Append(", " + type);
			}

			string result = sb.ToString();

			if (result.Length > 0)
			{
				result = result.Remove(0, 2);
			}
			
			return (result);
		}

		private void EmitSettingsSummary(CheckPasswordOperationContext context)
		{
			// ExposedPasswordsOnly being true is shown as "Reject Common Passwords" DISABLED,
			// matching how ExaminePasswordCheckResult ignores unexposed password API hits in that
			// case.
			Notify(context, CheckPasswordOperationNotificationType.Information, "\"Reject Common Passwords\" setting is " + (context.Policy.PasswordPolicy.ExposedPasswordsOnly ? "DISABLED" : "ENABLED"));
		}

		/// <summary>
		/// Only local dictionary and password API results have extra details; other methods emit
		/// nothing here.
		/// </summary>
		private void EmitCheckResultDetails(CheckPasswordOperationContext context, CheckPasswordResult checkPasswordResult)
		{
			if (checkPasswordResult.DetectionMethod == CompromiseDetectionMethod.LocalDictionary)
			{
				EmitLocalDictionaryCheckDetails(context, checkPasswordResult);
			}
			else if (checkPasswordResult.DetectionMethod == CompromiseDetectionMethod.GarsaviaPasswordsApi)
			{
				EmitApiCheckResultDetails(context, checkPasswordResult);
			}
		}

		private void EmitApiCheckResultDetails(CheckPasswordOperationContext context, CheckPasswordResult checkPasswordResult)
		{
			Notify(context, CheckPasswordOperationNotificationType.Information, checkPasswordResult.RevealedInExposure ? "Password has been seen in a data breach" : "Password is a common password from cracking dictionaries");
			// The automation event is logged for every compromised password API result, whichever
			// of the two messages above was sent.
			loggerService.AutomationInfo(AutomationEventKind.PasswordFoundInCrackingDict, null);

			Notify(context, CheckPasswordOperationNotificationType.Information, "Exposure frequency score: " + (checkPasswordResult.RelativeExposureFrequency.HasValue ? checkPasswordResult.RelativeExposureFrequency.Value.ToString() : "N/A"));
		}

		private void EmitLocalDictionaryCheckDetails(CheckPasswordOperationContext context, CheckPasswordResult checkPasswordResult)
		{
			// Missing match attributes or a null Terms list become an empty array, so no message
			// is sent.
			string[] terms = CheckPasswordResult.GetMatchAttributesAs<LocalDictionaryMatchAttributes>(checkPasswordResult.MatchAttributes)?.Terms ?? new string[0];

			// Blank and repeated terms are dropped before joining, and the notification goes out
			// only if some term text remains.
			string termText = string.Join(", ", terms.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());

			if (!string.IsNullOrWhiteSpace(termText))
			{
				Notify(context, CheckPasswordOperationNotificationType.PasswordCompromised, "Password contains one or more blocked terms: " + termText);
			}
		}

		/// <summary>
		/// Returns whether the operation should be checked. With an inclusion checker it also
		/// replaces context.Policy with the matched policy, even when the answer is false, so the
		/// caller can read that policy's settings.
		/// </summary>
		private bool ShouldCheckOperation(CheckPasswordOperationContext context)
		{
			if (inclusionChecker == null)
			{
				if (context.Policy == null)
					throw new InvalidOperationException("When the IUserPasswordCheckInclusionChecker provider is not supplied, Policy must be specified in the context object.");

				return true;
			}

			bool result = inclusionChecker.ShouldCheckOperation(context.CompositeSettings.SharedSettings, context.Notifier, context.User.AccountName, context.IsSetOperation, context.IsCmpCheck, out SelmeRioSharedSettingsV5.MonitoringPolicy policy);
			context.Policy = policy;
			return (result);
		}

		/// <summary>
		/// Two results are equal when integrity, detection method, primary match type, failure
		/// message (ordinal) and MatchTypes, compared element by element in order, all match; null
		/// arguments are not handled.
		/// </summary>
		private class CheckPasswordResultEqualityComparer : IEqualityComparer<CheckPasswordResult>
		{
			public bool Equals(CheckPasswordResult x, CheckPasswordResult y)
			{
				bool valuesAreEqual = x.PasswordIntegrity == y.PasswordIntegrity 
				                      && x.DetectionMethod == y.DetectionMethod
				                      && x.PrimaryMatchType == y.PrimaryMatchType
				                      && x.MatchTypes.Length == y.MatchTypes.Length
				                      && string.Equals(x.FailureMessage, y.FailureMessage);

				if (valuesAreEqual)
				{
					for (int i = 0; i < x.MatchTypes.Length; i++)
					{
                        if(x.MatchTypes[i] != y.MatchTypes[i])
                        {
							return false;
                        }
					}

					return true;
				}

				return false;
			}

			public int GetHashCode(CheckPasswordResult obj)
			{
				return obj.GetHashCode();
			}
		}
	}
}
