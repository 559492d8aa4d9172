/*
 * Removes leftover monitoring state for directory users, groups and containers/OUs that no longer
 * exist. Each Was…Deleted method returns the inverse of the entity finder's existence check, and
 * the matching Remove…Artifacts method does the cleanup. For a user, this runs under the
 * credential lock for that GUID. It sends a resolution alert if the user was marked compromised,
 * soft-deletes the compromised and monitored user containers, strips the GUID from every
 * monitoring policy, and deletes the stored credentials. Groups and containers/OUs only have their
 * GUID stripped from the policies. The policy edits go through one shared method that loads fresh
 * settings, saves once, and logs instead of throwing.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using static ValdaTec.Models.DataStorage.ActiveDirectory.Settings.SelmeRioSharedSettingsV5;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.Ldap;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DotNetFramework;
using System;
using Abstract = ObveRio.Abstract;

namespace ObveRio.Concrete
{
    public class DeletedEntityCleanup : Abstract.IDeletedEntityCleanup
    {
        private readonly ILoggerService loggerService;
        private readonly IEntityFinder entityFinder;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ISecureUserCredentialStorage credentialStorage;
        private readonly Abstract.IGarsaviaAlertQueue alertQueue;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly ICompositeSettingsProvider settingsProvider;

        public DeletedEntityCleanup(ILoggerService loggerService, IEntityFinder entityFinder, IAdDataAccessProvider adDataAccessProvider, ISecureUserCredentialStorage credentialStorage, Abstract.IGarsaviaAlertQueue alertQueue, IDateTimeProvider dateTimeProvider, ICompositeSettingsProvider settingsProvider)
        {
            this.loggerService = loggerService;
            this.entityFinder = entityFinder;
            this.adDataAccessProvider = adDataAccessProvider;
            this.credentialStorage = credentialStorage;
            this.alertQueue  = alertQueue;
            this.dateTimeProvider = dateTimeProvider;
            this.settingsProvider = settingsProvider;
        }

        public void RemoveUserArtifacts(string nativeGuid, string accountName)
        {
            // The log names the account when a name is given; if the name is null, empty or
            // whitespace, the GUID is used, and the same identifier is passed on to the policy
            // cleanup messages.
            var identifier = !string.IsNullOrWhiteSpace(accountName) ? accountName : nativeGuid;
            loggerService.Warn(LogEventCategory.EntityCleanup, LogEventFunctionalArea.ObveRioEvent, $"The user '{identifier}' no longer exists. Cleaning up artifacts related to this object.");

            // Holding the credential lock keeps other code that takes this lock for the GUID from
            // running while the containers, the policies and the stored credentials are removed.
            credentialStorage.PerformWithUserCredentialLock(nativeGuid, () =>
            {
                // Compromised-user cleanup runs first, because it still reads the tracking item to
                // fill the alert and then soft-deletes that container.
                RemoveUserFromCompromisedUsers(nativeGuid);
                RemoveUserFromMonitoredUsers(nativeGuid);
                RemoveUserFromMonitoredEntities(nativeGuid, identifier);
                // Credentials are deleted last, after every other artifact for this user has been
                // handled.
                credentialStorage.Delete(nativeGuid);
            });
        }

        public bool WasUserDeleted(string nativeGuid)
        {
            return !entityFinder.DoesUserExist(nativeGuid);
        }

        public void RemoveGroupArtifacts(string nativeGuid, string displayName)
        {
            loggerService.Warn(LogEventCategory.EntityCleanup, LogEventFunctionalArea.ObveRioEvent, $"The group '{displayName}' no longer exists. Cleaning up artifacts related to this object.");

            RemoveGroupFromMonitoredEntities(nativeGuid, displayName);
        }

        public bool WasGroupDeleted(string nativeGuid)
        {
            return !entityFinder.DoesGroupExist(nativeGuid);
        }

        public void RemoveContainerOrOrganizationalUnitArtifacts(string nativeGuid, string displayName)
        {
            loggerService.Warn(LogEventCategory.EntityCleanup, LogEventFunctionalArea.ObveRioEvent, $"The container or organizational unit '{displayName}' no longer exists. Cleaning up artifacts related to this object.");

            RemoveContainerOrOrganizationalUnitFromMonitoredEntities(nativeGuid, displayName);
        }

        public bool WasContainerOrOrganizationalUnitDeleted(string nativeGuid)
        {
            return !entityFinder.DoesContainerOrOrganizationalUnitExist(nativeGuid);
        }

        #region Monitored Users

        private void RemoveUserFromMonitoredUsers(string nativeGuid)
        {
            var monitoredUserContainerId = AdContainerId.GarsaviaMonitoredUser(nativeGuid);

            if (adDataAccessProvider.ObjectExists(monitoredUserContainerId.DistinguishedName.ToString()))
            {
                adDataAccessProvider.SoftDeleteObject(monitoredUserContainerId.DistinguishedName.ToString());
            }
        }

        /// <summary>
        /// Runs only if the compromised-user container exists. The stored tracking item is turned
        /// into a "resolved: user deleted" alert, with the current time as both the alert time and
        /// the account deletion date.
        /// </summary>
        private void RemoveUserFromCompromisedUsers(string nativeGuid)
        {
            var compromisedUserContainerId = AdContainerId.GarsaviaCompromisedUser(nativeGuid);

            if (adDataAccessProvider.ObjectExists(compromisedUserContainerId.DistinguishedName.ToString()))
            {
                var now = dateTimeProvider.Now;
                var item = adDataAccessProvider.ReadUrlPayload<CompromiseTrackingItem>(compromisedUserContainerId.DistinguishedName.ToString());
                var alertUserData = new AlertSubjectCompromisedUserData
                {
                    Username                =   item.AccountName,
                    UserEmail               =   item.AccountEmail,
                    Timestamp               =   now,
                    DetectionDate           =   item.CompromiseDetectedAt,
                    AccountDeletionDate     =   now,
                    EffectivePolicyId       =   item.EffectivePolicyId,
                    EffectivePolicyName     =   item.EffectivePolicyName,
                    NotifyAffectedUser      =   item.NotifyAffectedUser,
                    ActionTaken             =   item.ActionTaken,
                    DelayHours              =   item.DelayHours,
                    NativeGuid              =   item.AccountGuid,
                    CompromiseClientAlertId =   item.CompromiseClientAlertId
                };
                // The alert is queued and pushed before the container is soft-deleted, because the
                // alert data was read from that container.
                alertQueue.EnqueueCompromiseResolvedUserDeletedAlert(item.CompromiseType, alertUserData);
                alertQueue.PushResolutionAlertsToDacQueue(System.Threading.CancellationToken.None);

                // Only the container itself is soft-deleted here; its child objects are not
                // handled one by one.
                adDataAccessProvider.SoftDeleteObject(compromisedUserContainerId.DistinguishedName.ToString());
            }
        }

        private void RemoveUserFromMonitoredEntities(string nativeGuid, string displayName)
        {
            // The lambdas choose which array in each policy's MonitoredUsers section is read and
            // written back: Users here, Groups and ContainersOUs in the two methods below.
            RemoveFromMonitoredEntities("User", nativeGuid, displayName, mu => mu.Users, (mu, e) => mu.Users = e);
        }

        #endregion

        #region Monitored Groups

        private void RemoveGroupFromMonitoredEntities(string nativeGuid, string displayName)
        {
            RemoveFromMonitoredEntities("Group", nativeGuid, displayName, mu => mu.Groups, (mu, e) => mu.Groups = e);
        }

        #endregion

        #region Monitored Containers and Organizational Units

        private void RemoveContainerOrOrganizationalUnitFromMonitoredEntities(string nativeGuid, string displayName)
        {
            RemoveFromMonitoredEntities("Container/OU", nativeGuid, displayName, mu => mu.ContainersOUs, (mu, e) => mu.ContainersOUs = e);
        }

        #endregion

        #region Shared Methods

        /// <summary>
        /// Uses a getter and a setter so that one routine can edit the Users, Groups or
        /// ContainersOUs array of every policy. Any exception, from loading through saving, is
        /// logged and swallowed, so a failed cleanup never reaches the caller.
        /// </summary>
        private void RemoveFromMonitoredEntities(string entityTypeName, string nativeGuid, string displayName, Func<MonitoredUsersControl, ActiveDirectoryPath[]> getEntitiesArrayFunc, Action<MonitoredUsersControl, ActiveDirectoryPath[]> setEntitiesAction)
        {
            try
            {
                // Loaded with noCache so the edit starts from the stored settings rather than a
                // cached copy that might be stale.
                var compositeSettings = settingsProvider.Load(noCache: true);
                var removedFromAnyPolicy = false;
                foreach (var sp in compositeSettings.SharedSettings.RawMonitoringPolicies)
                {
                    // The array is copied into a list for RemoveAll, because arrays cannot shrink.
                    // Example: policy A lists GUIDs X and Y, policy B lists Z. Removing "x"
                    // matches X despite the case difference, so numRemoved is 1 and A is set to
                    // [Y]. B matches nothing and is left untouched.
                    var pathList = new System.Collections.Generic.List<ActiveDirectoryPath>(getEntitiesArrayFunc(sp.MonitoredUsers));
                    var numRemoved = pathList.RemoveAll(x => string.Equals(x.NativeGuid, nativeGuid, StringComparison.OrdinalIgnoreCase));

                    // A policy's array is only replaced when something was actually removed from
                    // it, so policies with no match stay unchanged.
                    if (numRemoved > 0)
                    {
                        setEntitiesAction(sp.MonitoredUsers, pathList.ToArray());
                        removedFromAnyPolicy = true;
                    }
                }

                // Settings are saved at most once, and only when at least one policy changed; if
                // nothing matched, nothing is logged or saved.
                if (removedFromAnyPolicy)
                {
                    // If CanSave is false, the edited settings are dropped and only a warning is
                    // logged, so the deleted entity stays listed in the stored policies.
                    if (settingsProvider.CanSave())
                    {
                        loggerService.Info(LogEventCategory.EntityCleanup, LogEventFunctionalArea.ObveRioEvent, $"Removing deleted {entityTypeName} '{displayName}' from monitored entities.");
                        settingsProvider.Save(compositeSettings);
                    }
                    else
                    {
                        loggerService.Warn(LogEventCategory.EntityCleanup, LogEventFunctionalArea.ObveRioEvent, $"Cannot remove deleted {entityTypeName} '{displayName}' from monitored entities because this is an older version of Garsavia for Active Directory");
                    }
                }
            }
            catch (Exception ex)
            {
                loggerService.Error(LogEventCategory.EntityCleanup, LogEventFunctionalArea.ObveRioEvent, ex, $"Error removing deleted {entityTypeName} '{displayName}' from monitored entities : {ex}");
            }
        }

        #endregion
    }
}
