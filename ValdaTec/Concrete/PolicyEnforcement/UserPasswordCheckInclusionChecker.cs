/*
 * Decides whether a password change or reset for a given account should be checked. It returns the
 * account's effective policy through an out parameter. An AD access issue reporter is opened
 * before the lookup and closed in a finally block, and the inner decision is timed with a
 * stopwatch from the injected factory. Health Mailbox accounts, accounts that are not found and
 * accounts that are not monitored are excluded. Unless isCmp is set, the policy's flags for resets
 * and user-initiated changes also apply. Messages go to the supplied notifier, or to the logger at
 * a matching level when there is none.
 */
namespace ValdaTec.Concrete.PolicyEnforcement
{
    using System;
    using System.DirectoryServices;
    using ValdaTec.Abstract;
    using ValdaTec.Abstract.ActiveDirectory;
    using ValdaTec.Abstract.DotNetFramework;
    using ValdaTec.Abstract.PolicyEnforcement;
    using ValdaTec.Models;
    using ValdaTec.Models.ActiveDirectory;
    using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
    using ValdaTec.Models.Events;
    using ValdaTec.Models.GarsaviaApi;
    using ValdaTec.Models.PolicyEnforcement;

    public class UserPasswordCheckInclusionChecker : IUserPasswordCheckInclusionChecker
    {
        private readonly Func<IStopwatch> stopwatchFactory;
        private readonly ILoggerService loggerService;
        private readonly IUserEffectivePolicyIdentifier policyIdentifier;
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;
        private readonly IWmiQueryProvider wmiQueryProvider;

        public UserPasswordCheckInclusionChecker(ILoggerService loggerService,
            Func<IStopwatch> stopwatchFactory,
            IUserEffectivePolicyIdentifier policyIdentifier,
            Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory,
            IWmiQueryProvider wmiQueryProvider)
        {
            this.stopwatchFactory = stopwatchFactory;
            this.loggerService = loggerService;
            this.policyIdentifier = policyIdentifier;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
            this.wmiQueryProvider = wmiQueryProvider;
        }

        /// <summary>
        /// The returned policy is whatever the inner check set, so it is null when the account was
        /// excluded before a policy was found. The result is true only when the inner check passed
        /// and, for a set operation, the policy also has EnforceOnPasswordReset on.
        /// </summary>
        public bool ShouldCheckOperation(SelmeRioSharedSettings settings, IPasswordCheckNotifier notifier,
            string username, bool setOperation, bool isCmp,
            out SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            loggerService.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement,
                "Enter " + this.GetType().Name + ".ShouldCheckOperation");

            // A new reporter is created for each call, and its Begin and End calls are paired
            // around the whole lookup. End runs in the finally block even if the lookup throws.
            IAdAccessIssueStatusReporter adAccessIssueStatusReporter = adAccessIssueStatusReporterFactory();
            adAccessIssueStatusReporter.Begin(AdAccessSource.General);

            try
            {
                IStopwatch stopwatch = stopwatchFactory();
                SelmeRioSharedSettingsV5.MonitoringPolicy tempPolicy = null;
                // The out value is captured in a local, which the lambda can assign, and then
                // copied to policy after the timed call returns.
                bool testResult = stopwatch.ExecuteTimed(() => ShouldCheckOperationInternal(
                    settings,
                    (type, text) => Notify(notifier, type, text),
                    username,
                    setOperation,
                    isCmp,
                    adAccessIssueStatusReporter,
                    out tempPolicy));
                policy = tempPolicy;
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement,
                    "ShouldCheckOperation took " + stopwatch.GetElapsedText() + ".");

                // This check applies even when isCmp is true. Example: with isCmp true,
                // setOperation true and EnforceOnPasswordReset false, the inner check returns true
                // but the method returns false. A change operation skips this check entirely.
                return testResult && (!setOperation || policy is { PasswordPolicy: { EnforceOnPasswordReset: true } });
            }
            finally
            {
                adAccessIssueStatusReporter.End();
            }
        }

        /// <summary>
        /// Policy is set to null first, so every early exit leaves it null. It is assigned only
        /// once the account is known to be monitored, so a false result returned after that point
        /// still carries the policy.
        /// </summary>
        private bool ShouldCheckOperationInternal(SelmeRioSharedSettings settings,
            Action<CheckPasswordOperationNotificationType, string> notifyAction,
            string username, bool setOperation, bool isCmp,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            out SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            loggerService.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement,
                "Enter " + this.GetType().Name + ".ShouldCheckOperationInternal");
            policy = null;
            notifyAction(CheckPasswordOperationNotificationType.LogDebugUIInformation, String.Concat("Checking account: ", username));
            // Health Mailbox accounts are rejected before any directory lookup.
            if (Utilities.IsHealthMailboxAccount(username))
            {
                notifyAction(CheckPasswordOperationNotificationType.Information, "Account is a Health Mailbox and cannot be monitored");
                return false;
            }

            // The effective policy is resolved against the domain that WMI reports as joined. The
            // access reporter is passed in, so lookup problems are recorded under the session
            // begun by the caller.
            GetEffectiveUserPolicyResult result = policyIdentifier.GetEffectiveUserPolicy(settings, wmiQueryProvider.GetJoinedDomainName(), username, ldapObjectSkipper);
            // A missing account goes to the notifier as Information. An account that exists but is
            // not monitored is only written to the log at Info level, and the notifier is not
            // told.
            if (!result.UserIsMonitored)
            {
                if (!result.UserExists)
                {
                    notifyAction(CheckPasswordOperationNotificationType.Information, "Account " + username + " was not found.");
                    return false;
                }

                loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, "Account " + username + " is not monitored.");
                return false;
            }

            policy = result.EffectivePolicy;

            // For CMP operations the per-policy reset and change flags are not checked here. A set
            // operation is treated as an administrative reset, and a non-set operation as a
            // user-initiated change.
            if (!isCmp)
            {
                if (setOperation)
                {
                    if (!policy.PasswordPolicy.EnforceOnPasswordReset)
                    {
                        notifyAction(CheckPasswordOperationNotificationType.Information, "Account is covered by the policy named '" + policy.Name + "', however administrative password resets are excluded from being checked in this policy.");
                        return false;
                    }
                }
                else
                {
                    if (!policy.PasswordPolicy.EnforceOnPasswordChange)
                    {
                        notifyAction(CheckPasswordOperationNotificationType.Information, "Account is covered by the policy named '" + policy.Name + "', however user-initiated password changes are excluded from being checked in this policy.");
                        return false;
                    }
                }
            }

            notifyAction?.Invoke(CheckPasswordOperationNotificationType.Information, "User matched to included user on policy: " + policy.Name);
            return true;
        }

        /// <summary>
        /// When a notifier is present it receives every message and nothing is logged here.
        /// Otherwise the message type picks a log level.
        /// </summary>
        private void Notify(IPasswordCheckNotifier notifier, CheckPasswordOperationNotificationType type, string text)
        {
            if (notifier != null)
            {
                notifier.Notify(type, text);
                return;
            }

            // LogDebugUIInformation is logged at Debug level. Both password outcome types are
            // logged at Info level, and any type not listed falls back to Debug.
            switch (type)
            {
                case CheckPasswordOperationNotificationType.Trace:
                    loggerService.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, text);
                    break;
                case CheckPasswordOperationNotificationType.Debug:
                case CheckPasswordOperationNotificationType.LogDebugUIInformation:
                    loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, text);
                    break;
                case CheckPasswordOperationNotificationType.Information:
                case CheckPasswordOperationNotificationType.PasswordNotCompromised:
                case CheckPasswordOperationNotificationType.PasswordCompromised:
                    loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, text);
                    break;
                case CheckPasswordOperationNotificationType.Warning:
                    loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, text);
                    break;
                case CheckPasswordOperationNotificationType.Error:
                    loggerService.Error(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, text);
                    break;
                default:
                    loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, text);
                    break;
            }
        }
    }
}
