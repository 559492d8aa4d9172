/*
 * Moves compromised-account records from two older directory containers into one location per
 * account, converting each old record into a CompromiseTrackingItem. Update runs the
 * delayed-remediation migration first and then the notification-only migration. Both follow the
 * same steps: check that the old container exists, read its child payloads, write each converted
 * record under a location derived from its AccountGuid only if nothing is there yet, and then
 * delete the old container. Because the first record written for an account is kept, an account
 * found in both old containers keeps its delayed-remediation data.
 */
using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion
{
    public class ActiveDirectoryStoragePostSchemaMigrationUpdater : IActiveDirectoryStoragePostSchemaMigrationUpdater
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ILoggerService logger;

        public ActiveDirectoryStoragePostSchemaMigrationUpdater(IAdDataAccessProvider adDataAccessProvider, ILoggerService logger)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.logger = logger;
        }

        /// <summary>
        /// Exceptions that escape either migration are logged and not rethrown. If the first
        /// migration throws outside its per-record handling, for example while reading children,
        /// the second migration does not run in this call.
        /// </summary>
        public void Update(SelmeRioSharedSettings settings, int fromSchemaVersion, int toSchemaVersion)
        {
            try
            {
                // Order matters. If a GUID appears in both old containers, the delayed-remediation
                // version is written first and the later notification-only version is skipped by
                // the existence check.
                MigrateDelayedRemediations(settings);
                MigrateNotificationOnlyRecords(settings);
            }
            catch (Exception ex)
            {
                logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation, ex, $"Failed to migrate data storage schema: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing when the old container is absent. This makes a repeated call harmless once
        /// the container has been deleted.
        /// </summary>
        private void MigrateDelayedRemediations(SelmeRioSharedSettings settings)
        {
            var oldContainer = AdContainerId.GarsaviaDelayedRemediation();
            if (adDataAccessProvider.ObjectExists(oldContainer.DistinguishedName.ToString()))
            {
                var children = adDataAccessProvider.ReadChildUrlPayloads<DelayedRemediationItem>(oldContainer.DistinguishedName.ToString());

                foreach (var child in children)
                {
                    try
                    {
                        // Copies the remediation state from the old record. NotifyAffectedUser is
                        // not taken from the old record; it comes from the current default
                        // password-monitoring policy in settings.
                        var trackingItem = new CompromiseTrackingItem
                        {
                            AccountGuid = child.AccountGuid,
                            AccountName = child.AccountName,
                            AccountEmail = child.AccountEmail,
                            ActionTaken = child.ActionTaken,
                            DelayHours = child.DelayHours,
                            CompromiseDetectedAt = child.CompromiseDetectedAt,
                            Remediated = child.Remediated,
                            NotifyAffectedUser = settings.DefaultMonitoringPolicy.PasswordMonitoring.NotifyAccountUser
                        };

                        // The target location is keyed only by account GUID, so two old records
                        // with the same GUID map to the same place.
                        var newContainer = AdContainerId.GarsaviaCompromisedUser(trackingItem.AccountGuid);

                        // Check if new location already has this user so we don't override a sample we already have
                        if (!adDataAccessProvider.ObjectExists(newContainer.DistinguishedName.ToString()))
                        {
                            adDataAccessProvider.WriteUrlPayload(newContainer.DistinguishedName.ToString(), trackingItem);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one record is logged and the loop moves on. The old
                        // container is still deleted afterwards, so that record is not migrated.
                        logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation, ex, $"Failed to migrate delayed remediation record for: {child.AccountName}");
                    }
                }

                adDataAccessProvider.DeleteObject(oldContainer.DistinguishedName.ToString(), true); // Delete entire container. We don't attempt to reduce chances of a conflict, since only have to slightly longer skip over duplicates
            }
        }

        /// <summary>
        /// Same flow as MigrateDelayedRemediations, for accounts that were only notified.
        /// </summary>
        private void MigrateNotificationOnlyRecords(SelmeRioSharedSettings settings)
        {
            var oldContainer = AdContainerId.GarsaviaCompromiseNotification();
            if (adDataAccessProvider.ObjectExists(oldContainer.DistinguishedName.ToString()))
            {
                var children = adDataAccessProvider.ReadChildUrlPayloads<CompromiseNotificationItem>(oldContainer.DistinguishedName.ToString());

                foreach (var child in children)
                {
                    try
                    {
                        // Old notification records hold no remediation state, so fixed values are
                        // filled in: notify-only action, zero delay, and marked as remediated.
                        var trackingItem = new CompromiseTrackingItem
                        {
                            AccountGuid = child.AccountGuid,
                            AccountName = child.AccountName,
                            AccountEmail = child.AccountEmail,
                            ActionTaken = RemediationActionType.NotifyOnly,
                            DelayHours = 0,
                            CompromiseDetectedAt = child.CompromiseDetectedAt,
                            Remediated = true,
                            NotifyAffectedUser = settings.DefaultMonitoringPolicy.PasswordMonitoring.NotifyAccountUser
                        };

                        var newContainer = AdContainerId.GarsaviaCompromisedUser(trackingItem.AccountGuid);

                        // Check if new location already has this user so we don't override a sample we already have
                        if (!adDataAccessProvider.ObjectExists(newContainer.DistinguishedName.ToString()))
                        {
                            adDataAccessProvider.WriteUrlPayload(newContainer.DistinguishedName.ToString(), trackingItem);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.SchemaTranslation, ex, $"Failed to migrate compromise notification record: {child.AccountName}");
                    }
                }

                adDataAccessProvider.DeleteObject(oldContainer.DistinguishedName.ToString(), true); // Delete entire container. We don't attempt to reduce chances of a conflict, since only have to slightly longer skip over duplicates
            }
        }

        /// <summary>
        /// Shape that old notification payloads are read into. It also serves as the base for the
        /// delayed-remediation shape.
        /// </summary>
        private class CompromiseNotificationItem
        {
            public string AccountGuid { get; set; }
            public string AccountName { get; set; }
            public string AccountEmail { get; set; }
            public DateTime CompromiseDetectedAt { get; set; }
        }

        /// <summary>
        /// Adds the remediation fields stored by the old delayed-remediation records, which are
        /// copied straight into the new tracking item.
        /// </summary>
        private class DelayedRemediationItem : CompromiseNotificationItem
        {
            public bool Remediated { get; set; }
            public RemediationActionType ActionTaken { get; set; }
            public int DelayHours { get; set; }
        }
    }
}
