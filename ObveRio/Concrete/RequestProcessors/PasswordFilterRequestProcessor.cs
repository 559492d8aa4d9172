// Request "03fda3d8-c0d8-4de0-98d1-6b053a6f80f2" (LSA PasswordFilter), sent by the password filter DLL.
// Request lines (UTF-16LE, each ending in CR LF), after the content-type line:
//   1. account name (sAMAccountName)
//   2. full name
//   3. new password
//   4. set operation: "1" for a password set (reset by an administrator), "0" for a change by the user
// Reply: one line (UTF-8): "1" = the password is accepted, "0" = the password is rejected.
// Nothing is written back when the request is incomplete or the check fails; the filter then lets the change pass.

using System;
using System.IO;
using System.Threading;
using ObveRio.Abstract;
using ObveRio.Models;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.PolicyEnforcement;

namespace ObveRio.Concrete.RequestProcessors
{
    /// <summary>
    /// Approves or rejects a new password: identifies the user's effective policy, runs the policy's checks and, on
    /// rejection, tells the client why.
    /// </summary>
    public class PasswordFilterRequestProcessor : IRequestProcessor
    {
        public const string Accepted = "1";
        public const string Rejected = "0";

        private readonly ILoggerService loggerService;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IUserEffectivePolicyIdentifier policyIdentifier;
        private readonly IActiveDirectoryPasswordChecker passwordChecker;
        private readonly IClientRejectionReasonAdviser rejectionReasonAdviser;
        private readonly IActiveDirectoryUserLoader userLoader;
        private readonly IAccountPasswordChangeStateTracker stateTracker;
        private readonly IUsageRecorder usageRecorder;
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;

        public PasswordFilterRequestProcessor(ILoggerService loggerService, ICompositeSettingsProvider settingsProvider,
            IUserEffectivePolicyIdentifier policyIdentifier, IActiveDirectoryPasswordChecker passwordChecker,
            IClientRejectionReasonAdviser rejectionReasonAdviser, IActiveDirectoryUserLoader userLoader,
            IAccountPasswordChangeStateTracker stateTracker, IUsageRecorder usageRecorder,
            Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory)
        {
            this.loggerService = loggerService;
            this.settingsProvider = settingsProvider;
            this.policyIdentifier = policyIdentifier;
            this.passwordChecker = passwordChecker;
            this.rejectionReasonAdviser = rejectionReasonAdviser;
            this.userLoader = userLoader;
            this.stateTracker = stateTracker;
            this.usageRecorder = usageRecorder;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
        }

        public void ProcessRequest(CancellationToken cancelToken, string contentType, IStreamReader reader, IStreamWriter writer)
        {
            var accountName = ReadField(reader, "account name");
            var fullName = ReadField(reader, "full name");
            var password = ReadField(reader, "password");
            var isSetOperation = ParseFlag(ReadField(reader, "set operation"));

            loggerService.Debug(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                $"Password filter request for {accountName} (set operation: {isSetOperation}).");

            var accepted = CheckPassword(accountName, fullName, password, isSetOperation);

            writer.WriteLine(accepted ? Accepted : Rejected);
            writer.Flush();

            loggerService.Info(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                $"New password for {accountName} {(accepted ? "accepted" : "rejected")}.");
        }

        private bool CheckPassword(string accountName, string fullName, string password, bool isSetOperation)
        {
            var settings = settingsProvider.Load();
            if (settings?.SharedSettings == null)
            {
                loggerService.Warn(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                    "Settings are not available; the password of " + accountName + " was not checked.");
                return true;
            }

            var ldapObjectSkipper = adAccessIssueStatusReporterFactory();
            ldapObjectSkipper.Begin(AdAccessSource.General);
            string nativeGuid = null;
            try
            {
                var policyResult = policyIdentifier.GetEffectiveUserPolicy(settings.SharedSettings, Utilities.GetJoinedDomainName(), accountName, ldapObjectSkipper);
                nativeGuid = policyResult.UserNativeGuid;
                if (!string.IsNullOrWhiteSpace(nativeGuid))
                    stateTracker.UpdateState(nativeGuid, AccountPasswordChangeState.Pending, isSetOperation);

                var effectivePolicy = policyResult.EffectivePolicy;
                var enforced = isSetOperation ? effectivePolicy?.PasswordPolicy?.EnforceOnPasswordReset : effectivePolicy?.PasswordPolicy?.EnforceOnPasswordChange;
                if (effectivePolicy != null && !(enforced ?? true))
                {
                    loggerService.Info(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                        $"Password {(isSetOperation ? "set" : "change")} for {accountName} not checked: policy '{effectivePolicy.Name}' does not enforce on password {(isSetOperation ? "reset" : "change")}.");
                    if (!string.IsNullOrWhiteSpace(nativeGuid))
                        stateTracker.UpdateState(nativeGuid, AccountPasswordChangeState.Resolved, isSetOperation);
                    return true;
                }

                var credentials = new ActiveDirectoryUserCredentials
                {
                    AccountName = accountName,
                    FullName = fullName,
                    Password = password,
                    NativeGuid = nativeGuid
                };

                var context = new CheckPasswordOperationContext(settings, effectivePolicy, credentials, null, isSetOperation, false);
                var result = passwordChecker.CheckPasswordOperation(context);

                if (!result.DidNotCheck)
                    usageRecorder.PasswordChangeCheck(result);

                var accepted = result.DidNotCheck || result.PasswordIntegrity != PasswordIntegrityStatus.Compromised;
                if (!accepted)
                {
                    var policy = context.Policy ?? effectivePolicy;
                    var user = string.IsNullOrWhiteSpace(nativeGuid)
                        ? null
                        : userLoader.CreateUserItemByNativeGuid(nativeGuid, policy?.Id, null, settings.SharedSettings, ldapObjectSkipper);

                    rejectionReasonAdviser.AdviseClient(result.PolicyId ?? policy?.Id, result.PolicyName ?? policy?.Name, accountName,
                        user?.Upn, user?.Email, result.MatchResults, isSetOperation);
                }

                if (!string.IsNullOrWhiteSpace(nativeGuid))
                    stateTracker.UpdateState(nativeGuid, accepted ? AccountPasswordChangeState.Resolved : AccountPasswordChangeState.NoChange, isSetOperation);

                return accepted;
            }
            catch (Exception)
            {
                if (!string.IsNullOrWhiteSpace(nativeGuid))
                    stateTracker.UpdateState(nativeGuid, AccountPasswordChangeState.NoChange, isSetOperation);
                throw;
            }
            finally
            {
                ldapObjectSkipper.End();
            }
        }

        internal static string ReadField(IStreamReader reader, string name)
        {
            var value = reader.ReadLine();
            if (value == null)
                throw new InvalidDataException("The request ended before its " + name + " line.");
            return value;
        }

        internal static bool ParseFlag(string value)
        {
            var text = value.Trim();
            if (text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text == "0" || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
                return false;
            throw new InvalidDataException("Invalid flag value '" + value + "' (expected 1 or 0).");
        }
    }
}
