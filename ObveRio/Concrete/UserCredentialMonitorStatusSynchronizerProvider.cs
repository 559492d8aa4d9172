using System;
using System.Linq;
using System.Threading;
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ObveRio.Concrete
{
    /// <summary>
    /// Keeps the monitored-user records in Active Directory (whether a password and an NTLM hash are available for
    /// credential monitoring) in line with the credentials cached on this server, which change with every password
    /// change between two continuous monitoring cycles. Only existing records are updated; the cycle creates them.
    /// </summary>
    public class UserCredentialMonitorStatusSynchronizerProvider : IUserCredentialMonitorStatusSynchronizerProvider
    {
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly ISecureUserCredentialStorage credentialStorage;
        private readonly IStorageFilenameGenerator storageFilenameGenerator;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;
        private readonly ILoggerService loggerService;

        public UserCredentialMonitorStatusSynchronizerProvider(ICompositeSettingsProvider settingsProvider,
            ISecureUserCredentialStorage credentialStorage, IStorageFilenameGenerator storageFilenameGenerator,
            IAdDataAccessProvider adDataAccessProvider, Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory,
            ILoggerService loggerService)
        {
            this.settingsProvider = settingsProvider;
            this.credentialStorage = credentialStorage;
            this.storageFilenameGenerator = storageFilenameGenerator;
            this.adDataAccessProvider = adDataAccessProvider;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
            this.loggerService = loggerService;
        }

        public void Execute(CancellationToken cancelToken)
        {
            var sharedSettings = settingsProvider.Load()?.SharedSettings;
            if (sharedSettings == null || !sharedSettings.InitialSetupComplete)
            {
                loggerService.Debug(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.CredentialManagement,
                    "[Monitor Status Sync] Skipped: initial setup is not complete.");
                return;
            }

            var ldapObjectSkipper = adAccessIssueStatusReporterFactory();
            ldapObjectSkipper.Begin(AdAccessSource.ContinuousMonitoringProtection);
            int checkedCount = 0, updatedCount = 0;
            try
            {
                foreach (var filename in credentialStorage.ListAllUserRecords().ToList())
                {
                    if (cancelToken.IsCancellationRequested)
                        return;

                    var nativeGuid = storageFilenameGenerator.GetNativeGuidFromFilename(filename);
                    if (string.IsNullOrWhiteSpace(nativeGuid))
                        continue;

                    try
                    {
                        checkedCount++;
                        if (SynchronizeUser(nativeGuid, ldapObjectSkipper))
                            updatedCount++;
                    }
                    catch (Exception ex)
                    {
                        loggerService.Warn(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.CredentialManagement,
                            "[Monitor Status Sync] Unable to synchronize the monitored user record of " + nativeGuid + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                ldapObjectSkipper.End();
                loggerService.Debug(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.CredentialManagement,
                    $"[Monitor Status Sync] Checked {checkedCount} cached credential(s), updated {updatedCount} monitored user record(s).");
            }
        }

        private bool SynchronizeUser(string nativeGuid, IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            var recordDn = AdContainerId.GarsaviaMonitoredUser(nativeGuid).DistinguishedName.ToString();
            var record = adDataAccessProvider.ReadUrlPayload<GarsaviaAdMonitoredUserData>(recordDn);
            if (record == null)
                return false; // not a monitored user (yet)

            ActiveDirectoryUserCredentials credentials = null;
            credentialStorage.PerformWithUserCredentialLock(nativeGuid, () =>
            {
                if (credentialStorage.Exists(nativeGuid))
                    credentials = credentialStorage.Load(nativeGuid, ldapObjectSkipper);
            });
            if (credentials == null)
                return false;

            var hasPassword = !string.IsNullOrWhiteSpace(credentials.Password);
            var hasNtlmHash = credentials.NtlmHash?.Length > 0;
            var accountName = string.IsNullOrWhiteSpace(credentials.AccountName) ? record.AccountName : credentials.AccountName;

            if (record.HasPassword == hasPassword && record.HasNtlmHash == hasNtlmHash &&
                string.Equals(record.NativeGuid, nativeGuid, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(record.AccountName, accountName, StringComparison.OrdinalIgnoreCase))
                return false;

            record.NativeGuid = nativeGuid;
            record.AccountName = accountName;
            record.HasPassword = hasPassword;
            record.HasNtlmHash = hasNtlmHash;
            adDataAccessProvider.WriteUrlPayload(recordDn, record);

            loggerService.Info(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.CredentialManagement,
                $"[Monitor Status Sync] Monitored user record of {accountName} ({nativeGuid}) updated: password {(hasPassword ? "available" : "missing")}, NTLM hash {(hasNtlmHash ? "available" : "missing")}.");
            return true;
        }
    }
}
