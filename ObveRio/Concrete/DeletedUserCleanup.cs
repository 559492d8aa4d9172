/*
 * Removes what is stored about a user account that no longer exists in the directory.
 * WasUserDeleted tells a caller whether the entity finder still knows the user's native GUID.
 * RemoveUserArtifacts does the cleanup inside one callback passed to the credential lock for that
 * GUID. It clears the compromise tracking record (queuing a "resolved, user deleted" alert), then
 * the monitored-user container, then the user's entries in every monitoring policy, and deletes
 * the stored credentials last.
 */
using System;
using System.Linq;
using ObveRio.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;
using ILoggerService = ValdaTec.Abstract.ILoggerService;

namespace ObveRio.Concrete
{
    public class DeletedUserCleanup : IDeletedUserCleanup
    {
        private readonly ILoggerService loggerService;
        private readonly IEntityFinder entityFinder;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
        private readonly ISecureUserCredentialStorage credentialStorage;
        private readonly IGarsaviaAlertQueue alertQueue;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly ICompositeSettingsProvider settingsProvider;

        public DeletedUserCleanup(ILoggerService loggerService, IEntityFinder entityFinder, IAdDataAccessProvider adDataAccessProvider,
            IAdTemporaryStorageProvider temporaryStorageProvider, ISecureUserCredentialStorage credentialStorage, IGarsaviaAlertQueue alertQueue,
            IDateTimeProvider dateTimeProvider, ICompositeSettingsProvider settingsProvider)
        {
            this.loggerService = loggerService;
            this.entityFinder = entityFinder;
            this.adDataAccessProvider = adDataAccessProvider;
            this.temporaryStorageProvider = temporaryStorageProvider;
            this.credentialStorage = credentialStorage;
            this.alertQueue = alertQueue;
            this.dateTimeProvider = dateTimeProvider;
            this.settingsProvider = settingsProvider;
        }

        public void RemoveUserArtifacts(string nativeGuid, string accountName)
        {
            // The account name is only used for the log message and falls back to the GUID when it
            // is null, empty or whitespace; all cleanup is keyed by the GUID.
            var userId = string.IsNullOrWhiteSpace(accountName) ? nativeGuid : accountName;
            loggerService.Warn($@"The user {userId} no longer exists. Cleaning up artifacts related to this user.");
            // Policy-removal errors are caught inside RemoveFromMonitoredEntities, so a settings
            // failure still lets the credential delete run. An exception from the two container
            // steps ends the callback before the credentials are deleted.
            credentialStorage.PerformWithUserCredentialLock(nativeGuid, () => {
                RemoveFromCompromisedUsers(nativeGuid);
                RemoveFromMonitoredUsers(nativeGuid);
                RemoveFromMonitoredEntities(nativeGuid);
                credentialStorage.Delete(nativeGuid);
            });
        }

        /// <summary>
        /// True when the finder reports no user with this GUID.
        /// </summary>
        public bool WasUserDeleted(string nativeGuid)
        {
            return !entityFinder.DoesUserExist(nativeGuid);
        }

        private void RemoveFromMonitoredUsers(string nativeGuid)
        {
            var monitoredUserId = AdContainerId.GarsaviaMonitoredUser(nativeGuid);
            // The existence check means a user that was never monitored is skipped rather than
            // releasing a missing container.
            if (adDataAccessProvider.ObjectExists($@"{monitoredUserId.DistinguishedName}"))
            {
                temporaryStorageProvider.ReleaseSpecifiedContainer($@"{monitoredUserId.DistinguishedName}");
            }
        }

        private void RemoveFromCompromisedUsers(string nativeGuid)
        {
            var compromisedUserId = AdContainerId.GarsaviaCompromisedUser(nativeGuid);
            // If no compromise container exists, no alert is queued.
            if (adDataAccessProvider.ObjectExists($@"{compromisedUserId.DistinguishedName}"))
            {
                // The payload is read before the container is released because every field of the
                // alert comes from it.
                var compromiseData = adDataAccessProvider.ReadUrlPayload<CompromiseTrackingItem>($@"{compromisedUserId.DistinguishedName}");
                temporaryStorageProvider.ReleaseSpecifiedContainer($@"{compromisedUserId.DistinguishedName}");
                alertQueue.EnqueueCompromiseResolvedUserDeletedAlert(compromiseData.CompromiseType, new AlertSubjectCompromisedUserData
                {
                    Username = compromiseData.AccountName,
                    UserEmail = compromiseData.AccountEmail,
                    DetectionDate = compromiseData.CompromiseDetectedAt,
                    AccountDeletionDate = dateTimeProvider.Now,
                    EffectivePolicyId = compromiseData.EffectivePolicyId,
                    EffectivePolicyName = compromiseData.EffectivePolicyName
                });
                // The queued resolution alerts are pushed immediately rather than left for a later
                // flush. The push cannot be cancelled.
                alertQueue.PushResolutionAlertsToDacQueue(System.Threading.CancellationToken.None);
            }
        }

        private void RemoveFromMonitoredEntities(string nativeGuid)
        {
            // Any failure while loading, editing or saving settings is logged and swallowed.
            try
            {
                var settings = settingsProvider.Load(true);

                var settingsChanged = false;
                foreach (var monitoringPolicy in settings.SharedSettings.RawMonitoringPolicies)
                {
                    // Users is copied to a list so RemoveAll can be used. The count it returns
                    // decides whether the array is written back: for users [A, B, A], removing A
                    // returns 2 and the array becomes [B].
                    var policyUsers = monitoringPolicy.MonitoredUsers.Users.ToList();
                    // string.Equals compares ordinally and case-sensitively, so a GUID that
                    // differs only in letter case is not removed.
                    if (policyUsers.RemoveAll(x => string.Equals(x.NativeGuid, nativeGuid)) > 0)
                    {
                        monitoringPolicy.MonitoredUsers.Users = policyUsers.ToArray();
                        settingsChanged = true;
                    }
                }

                // Settings are saved once, after all policies are scanned, and only when at least
                // one policy changed.
                if (settingsChanged)
                {
                    // When saving is not allowed, the edits stay only in the loaded settings
                    // object and are discarded.
                    if (settingsProvider.CanSave())
                    {
                        loggerService.Info("Removing deleted user from monitored entities.");
                        settingsProvider.Save(settings);
                    }
                    else
                    {
                        loggerService.Warn("Cannot remove deleted user from monitored entities because this is an older version of Garsavia for Active Directory");
                    }
                }
            }
            catch (Exception e)
            {
                loggerService.Error(e, $@"Error removing deleted user from monitored entities : {e}");
            }
        }
    }
}
