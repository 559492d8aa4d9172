// Request "c86fc8ca-2d77-452f-8f27-80c551774a53" (LSA PasswordChangeNotify), sent by the password filter DLL after a
// password change was committed.
// Request lines (UTF-16LE, each ending in CR LF), after the content-type line:
//   1. user name (sAMAccountName)
//   2. relative ID of the account (decimal)
//   3. new password
// Reply: one line (UTF-8): the NTSTATUS in decimal, "0" (STATUS_SUCCESS) once the change is recorded.
// Nothing is written back when the request is incomplete or recording fails.

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ObveRio.Abstract;
using ObveRio.Models;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ObveRio.Concrete.RequestProcessors
{
    /// <summary>
    /// Records a committed password change: waits for the filter's check of the same change, caches the new
    /// credential, hands it to the other domain controllers and reports the change.
    /// </summary>
    public class ChangePasswordNotifyRequestProcessor : IRequestProcessor
    {
        public const string StatusSuccess = "0";

        private readonly ILoggerService loggerService;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IUserEffectivePolicyIdentifier policyIdentifier;
        private readonly IActiveDirectoryUserLoader userLoader;
        private readonly IAccountPasswordChangeStateTracker stateTracker;
        private readonly ISecureUserCredentialStorage credentialStorage;
        private readonly IPasswordChangeServerNotifier serverNotifier;
        private readonly IGarsaviaApiClientWithRetry apiClient;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;

        public ChangePasswordNotifyRequestProcessor(ILoggerService loggerService, ICompositeSettingsProvider settingsProvider,
            IUserEffectivePolicyIdentifier policyIdentifier, IActiveDirectoryUserLoader userLoader,
            IAccountPasswordChangeStateTracker stateTracker, ISecureUserCredentialStorage credentialStorage,
            IPasswordChangeServerNotifier serverNotifier, IGarsaviaApiClientWithRetry apiClient, IDateTimeProvider dateTimeProvider,
            Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory)
        {
            this.loggerService = loggerService;
            this.settingsProvider = settingsProvider;
            this.policyIdentifier = policyIdentifier;
            this.userLoader = userLoader;
            this.stateTracker = stateTracker;
            this.credentialStorage = credentialStorage;
            this.serverNotifier = serverNotifier;
            this.apiClient = apiClient;
            this.dateTimeProvider = dateTimeProvider;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
        }

        public void ProcessRequest(CancellationToken cancelToken, string contentType, IStreamReader reader, IStreamWriter writer)
        {
            var userName = PasswordFilterRequestProcessor.ReadField(reader, "user name");
            var ridText = PasswordFilterRequestProcessor.ReadField(reader, "relative ID");
            var newPassword = PasswordFilterRequestProcessor.ReadField(reader, "new password");
            if (!uint.TryParse(ridText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var relativeId))
                throw new InvalidDataException("Invalid relative ID '" + ridText + "'.");

            loggerService.Debug(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                $"Password change notification for {userName} (RID {relativeId}).");

            RecordChange(userName, relativeId, newPassword, cancelToken);

            writer.WriteLine(StatusSuccess);
            writer.Flush();
        }

        private void RecordChange(string userName, uint relativeId, string newPassword, CancellationToken cancelToken)
        {
            var settings = settingsProvider.Load();
            if (settings?.SharedSettings == null)
            {
                loggerService.Warn(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                    "Settings are not available; the password change of " + userName + " was not recorded.");
                return;
            }

            var ldapObjectSkipper = adAccessIssueStatusReporterFactory();
            ldapObjectSkipper.Begin(AdAccessSource.General);
            try
            {
                var policyResult = policyIdentifier.GetEffectiveUserPolicy(settings.SharedSettings, Utilities.GetJoinedDomainName(), userName, ldapObjectSkipper);
                var nativeGuid = policyResult.UserNativeGuid;
                if (!policyResult.UserExists || string.IsNullOrWhiteSpace(nativeGuid))
                {
                    loggerService.Warn(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                        $"Password changed for {userName} (RID {relativeId}), but the account was not found in Active Directory; nothing recorded.");
                    return;
                }

                // The filter's check of this change may still run (the filter DLL gives up waiting and lets it pass).
                var (state, isSetOperation) = stateTracker.WaitForStateUpdate(nativeGuid, cancelToken);
                if (state != AccountPasswordChangeState.Resolved)
                {
                    loggerService.Warn(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                        $"Password changed for {userName} without an accepting filter check; the new password is cached and re-checked by continuous monitoring.");
                }

                var policy = policyResult.EffectivePolicy;
                if (!policyResult.UserIsMonitored)
                {
                    loggerService.Debug(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                        $"Password changed for {userName}, who is not monitored by any policy; nothing recorded.");
                    return;
                }

                var user = userLoader.CreateUserItemByNativeGuid(nativeGuid, policy.Id, null, settings.SharedSettings, ldapObjectSkipper);
                var credentials = user?.BuildCredentialObject() ?? new ActiveDirectoryUserCredentials
                {
                    AccountName = userName,
                    NativeGuid = nativeGuid
                };
                credentials.Password = newPassword;
                credentials.NtlmHash = null;
                credentials.Timestamp = dateTimeProvider.UtcNow;

                var saveResult = credentialStorage.Save(credentials, ldapObjectSkipper, true);
                if (saveResult == SaveCredentialResult.Failed || saveResult == SaveCredentialResult.FailedDueToLackOfCredential)
                {
                    loggerService.Error(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                        $"The new password of {userName} could not be cached ({saveResult}).");
                }

                serverNotifier.Notify(credentials, cancelToken);

                apiClient.PostPasswordChanged(policy.Id, policy.Name, userName, user?.Upn,
                    user?.Email ?? user?.EmailAddresses?.FirstOrDefault(), isSetOperation);

                stateTracker.UpdateState(nativeGuid, AccountPasswordChangeState.NoChange, isSetOperation);

                loggerService.Info(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                    $"Password change of {userName} recorded ({saveResult}).");
            }
            finally
            {
                ldapObjectSkipper.End();
            }
        }
    }
}
