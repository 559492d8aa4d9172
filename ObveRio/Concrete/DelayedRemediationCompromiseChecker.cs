/*
 * Tracks whether an account is still marked compromised, and clears that mark once its password
 * proves secure. The mark is a per-account compromised-user container in the directory, found by
 * the account GUID. A recheck loads the cached credentials and runs a password check. If the check
 * finds the password secure, it writes an audit event, queues and pushes a resolution alert, and
 * then releases the container. If the cached credentials are missing, the container is released
 * without sending any alert.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.Audit;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using static ValdaTec.Models.DataStorage.ActiveDirectory.Settings.SelmeRioSharedSettingsV5;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.PolicyEnforcement;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Ldap;

namespace ObveRio.Concrete
{
    public class DelayedRemediationCompromiseChecker : Abstract.IDelayedRemediationCompromiseChecker
    {
        private readonly IAdDataAccessProvider            adDataAccessProvider;
        private readonly IAdTemporaryStorageProvider      temporaryStorageProvider;
        private readonly IActiveDirectoryPasswordChecker  passwordChecker;
        private readonly ISecureUserCredentialStorage     credentialStorage;
        private readonly Abstract.IGarsaviaAlertQueue       alertQueue;
        private readonly ILoggerService                   loggerService;
        private readonly IDateTimeProvider                dateTimeProvider;

        public DelayedRemediationCompromiseChecker(IAdDataAccessProvider adDataAccessProvider, IAdTemporaryStorageProvider temporaryStorageProvider, IActiveDirectoryPasswordChecker passwordChecker, ISecureUserCredentialStorage credentialStorage, Abstract.IGarsaviaAlertQueue alertQueue, ILoggerService loggerService, IDateTimeProvider dateTimeProvider)
        {
            this.adDataAccessProvider       = adDataAccessProvider;
            this.temporaryStorageProvider   = temporaryStorageProvider;
            this.passwordChecker            = passwordChecker;
            this.credentialStorage          = credentialStorage;
            this.alertQueue                 = alertQueue;
            this.loggerService              = loggerService;
            this.dateTimeProvider           = dateTimeProvider;
        }

        /// <summary>
        /// True exactly when the compromised-user container for this GUID exists; none of its
        /// contents are read.
        /// </summary>
        public bool IsAccountCompromised(string accountGuid)
        {
            var container = AdContainerId.GarsaviaCompromisedUser(accountGuid);
            return adDataAccessProvider.ObjectExists(container.DistinguishedName.ToString());
        }

        /// <summary>
        /// Returns true while the account should stay tracked as compromised. Returns false when
        /// the alert was cleared or no cached credentials exist; in the second case checkResult is
        /// null, so callers must check for that before using it.
        /// </summary>
        public bool RecheckAccountForCompromise(SelmeRioCompositeSettings settings, CompromiseTrackingItem item, IAdAccessIssueStatusReporter ldapObjectSkipper, out CheckPasswordOperationResult checkResult)
        {
            ActiveDirectoryUserCredentials credentials = credentialStorage.Load(item.AccountGuid, ldapObjectSkipper);
            // With no cached credentials the account cannot be rechecked, so its container is
            // released and tracking stops instead of failing again on every pass.
            if (credentials == null)
            {
                loggerService.Warn(LogEventCategory.CompromiseHandling, LogEventFunctionalArea.Monitoring, $"Account {item.AccountName} not found in cache. It cannot be rechecked.");
                ReleaseCompromisedUserContainer(item.AccountGuid);
                checkResult = null;
                return false;
            }

            CheckPasswordOperationContext checkCtx = new CheckPasswordOperationContext(settings, null, credentials, null, false, true);
            checkResult = passwordChecker.CheckPasswordOperation(checkCtx);
            // Only a check that actually ran and reported a secure password clears the alert. A
            // result with DidNotCheck set falls through to true, so an account whose check was
            // skipped stays tracked.
            if ((!checkResult.DidNotCheck) && (checkResult.PasswordIntegrity == PasswordIntegrityStatus.PasswordSecure))
            {
                ClearAlert(item);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the tracking item stored in the account's container; if nothing is read back
        /// (null), no audit or alert is produced and the container is left in place.
        /// </summary>
        public void ClearAlertForUser(string accountGuid)
        {
            var containerDn = AdContainerId.GarsaviaCompromisedUser(accountGuid).DistinguishedName.ToString();

            var item = adDataAccessProvider.ReadUrlPayload<CompromiseTrackingItem>(containerDn);
            if (item != null)
            {
              ClearAlert(item);
            }
        }

        private void ClearAlert(CompromiseTrackingItem item)
        {
            // The audit event is built from the stored tracking item (name, action taken,
            // detection time), so it must be written before the container holding that item is
            // released.
            var auditEvent = new CompromiseAuditEvent(AuditEventKind.CompromiseRemediationRepaired, item.AccountName, item.ActionTaken, item.CompromiseDetectedAt, 0, CompromiseDetectionMethod.EndOfPasswordUpdate, new PasswordCheckMatchType[0]);
            loggerService.Audit(auditEvent);

            // One timestamp serves as both the alert time and the password change date, so the two
            // always match in the resolution alert.
            var at = dateTimeProvider.Now;
            var alertUserData = new AlertSubjectCompromisedUserData
            {
                Username                = item.AccountName,
                UserEmail               = item.AccountEmail,
                Timestamp               = at,
                DetectionDate           = item.CompromiseDetectedAt,
                PasswordChangeDate      = at,
                EffectivePolicyId       = item.EffectivePolicyId,
                EffectivePolicyName     = item.EffectivePolicyName,
                NotifyAffectedUser      = item.NotifyAffectedUser,
                ActionTaken             = item.ActionTaken,
                DelayHours              = item.DelayHours,
                NativeGuid              = item.AccountGuid,
                CompromiseClientAlertId = item.CompromiseClientAlertId
            };

            // The alert is queued first and then pushed straight away. CancellationToken.None
            // means the push cannot be cancelled from here.
            alertQueue.EnqueueCompromiseResolvedConfigChangedAlert(item.CompromiseType, alertUserData);
            alertQueue.PushResolutionAlertsToDacQueue(System.Threading.CancellationToken.None);

            // Released last: every field the audit event and alert need has already been copied
            // out of the tracking item.
            ReleaseCompromisedUserContainer(item.AccountGuid);
        }

        /// <summary>
        /// Does nothing if the container is already gone. Otherwise each child is soft-deleted one
        /// by one, and each child's existence is checked again first, in case it vanished after the
        /// listing. Only then is the now-emptied container handed back to temporary storage.
        /// </summary>
        private void ReleaseCompromisedUserContainer(string accountGuid)
        {
            var containerDn = AdContainerId.GarsaviaCompromisedUser(accountGuid).DistinguishedName.ToString();
            if (!adDataAccessProvider.ObjectExists(containerDn)) return;

            var children = adDataAccessProvider.GetChildObjects(containerDn, new[] { "distinguishedName" });
            foreach (var child in children)
            {
                if (adDataAccessProvider.ObjectExists(child.DistinguishedName))
                    adDataAccessProvider.SoftDeleteObject(child.DistinguishedName);
            }

            temporaryStorageProvider.ReleaseSpecifiedContainer(containerDn);
        }
    }
}
