/*
 * Removes locally cached user credential records whose Active Directory user object no longer
 * exists. Execute runs at most once per 8 hours. It pages through every objectCategory=person
 * object under the default naming context and collects each objectGUID as a native GUID string. It
 * stops if the skip reporter holds any skipped objects, because an incomplete set could make live
 * users look orphaned. It then lists all stored credential records, takes a GUID from each
 * filename, and, under a per-user lock, deletes a record only when the GUID is missing from the
 * set and a direct AD lookup also finds no object. Cancellation is checked between phases and for
 * each record.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Ldap.Filters;

namespace ObveRio.Concrete
{
    public class OrphanedCredentialCacheEntryCleaner : IOrphanedCredentialCacheEntryCleaner
    {
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Execute on a new instance always runs. The
        /// throttle lives only as long as this instance does.
        /// </summary>
        private DateTime lastOrphanedFileCheck = DateTime.MinValue;

        private readonly ILoggerService loggerService;
        private readonly ISecureUserCredentialStorage credentialStorage;
        private readonly IStorageFilenameGenerator storageFilenameGenerator;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IDateTimeProvider dateTimeProvider;
        /// <summary>
        /// Collects objects that could not be read during the Begin/End window. Execute queries it
        /// after End to decide whether the delete phase may run.
        /// </summary>
        private readonly IAdAccessIssueStatusReporter ldapObjectSkipper;

        public OrphanedCredentialCacheEntryCleaner(
            ILoggerService loggerService,
            ISecureUserCredentialStorage credentialStorage,
            IStorageFilenameGenerator storageFilenameGenerator,
            IAdDataAccessProvider adDataAccessProvider,
            IDateTimeProvider dateTimeProvider,
            IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            this.loggerService = loggerService;
            this.credentialStorage = credentialStorage;
            this.storageFilenameGenerator = storageFilenameGenerator;
            this.adDataAccessProvider = adDataAccessProvider;
            this.dateTimeProvider = dateTimeProvider;
            this.ldapObjectSkipper = ldapObjectSkipper;
        }

        public void Execute(CancellationToken cancelToken)
        {
            var now = dateTimeProvider.Now;
            // The timestamp is set before any work is done, so a run that later fails or is
            // cancelled still counts. For example, after a run at 02:00, a call at 09:59 returns
            // here (7.98 hours), while a call at 10:00 proceeds because 8 is not less than 8.
            if ((now - lastOrphanedFileCheck).TotalHours < 8)
            {
                // Do not check more frequently than every 8 hours.  It's an expensive operation.
                return;
            }
            lastOrphanedFileCheck = now;

            // Case-insensitive, so GUID strings read from AD match those parsed from filenames
            // regardless of letter case. Duplicates collapse into one entry.
            var userNativeGuids = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            // End sits in a finally block, so the reporting window closes even if the search
            // throws. The exception still propagates out of Execute.
            ldapObjectSkipper.Begin(AdAccessSource.CredentialCacheCleanup);
            try
            {
                var filterBuilder = new LdapFilterBuilder();
                filterBuilder
                    .UsingOperator(LdapFilterExpressionOperator.And)
                    .AddCriterion("objectCategory", LdapFilterCriterionOperator.Equal, "person");
                var domainNamingContexts = adDataAccessProvider.GetDomainNamingContexts(null);
                var defaultNamingContext = domainNamingContexts.DefaultNamingContext;
                var ldapFilter = filterBuilder.Build();
                // Only objectGUID is requested. The callback runs once for each returned record
                // and fills userNativeGuids.
                adDataAccessProvider.PagedSearch(
                    defaultNamingContext,
                    SearchScope.Subtree,
                    ldapFilter,
                    new[] { "objectGUID" },
                    rec =>
                    {
                        Thread.Sleep(1); // Just to give other processes a chance to do something if we've been pushed off-schedule

                        var bytes = rec.Attributes["objectGUID"]?.Value;
                        var nativeGuid = bytes?.AsNativeGuid();
                        // A record with a missing or unconvertible objectGUID is reported as
                        // skipped rather than silently ignored. Any such record later stops the
                        // whole delete phase.
                        if (!string.IsNullOrWhiteSpace(nativeGuid))
                        {
                            userNativeGuids.Add(nativeGuid);
                        }
                        else
                        {
                            ldapObjectSkipper.ReportSkippedObject(rec, new[] { "objectGUID" });
                        }
                    },
                    cancelToken);
            }
            finally
            {
                ldapObjectSkipper.End();
            }

            // A cancelled search leaves the GUID set incomplete, so nothing may be deleted after
            // it.
            if (cancelToken.IsCancellationRequested)
            {
                return;
            }

            if (ldapObjectSkipper.GetSkippedObjects().Any())
            {
                loggerService.Warn(LogEventCategory.Cleanup, LogEventFunctionalArea.CredentialManagement,
                    "[Orphaned Credential Cleanup] Cannot check for orphaned cached credentials because some user attributes could not be read from Active Directory. See log entry above regarding skipped objects.");
                return;
            }

            // Materialised into a list so the count can be logged before the loop starts.
            var allFiles = credentialStorage.ListAllUserRecords().ToList();
            if (cancelToken.IsCancellationRequested)
            {
                return;
            }

            loggerService.Info(LogEventCategory.Cleanup, LogEventFunctionalArea.CredentialManagement,
                $"[Orphaned Credential Cleanup] Checking {allFiles.Count} cached credentials against {userNativeGuids.Count} user(s) for orphans...");
            var removedCredCount = 0;
            try
            {
                foreach (var file in allFiles) // we don't actually care what's in the file, 
                {
                    Thread.Sleep(1); // Just to give other processes a chance to do something if we've been pushed off-schedule
                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // The GUID may come back blank. The check inside the lock handles that case.
                    var nativeGuid = storageFilenameGenerator.GetNativeGuidFromFilename(file);
                    // Existence is checked again inside the per-user lock, because the record may
                    // have been removed since the listing.
                    credentialStorage.PerformWithUserCredentialLock(nativeGuid, () =>
                    {
                        try
                        {
                            if (string.IsNullOrWhiteSpace(nativeGuid) || !credentialStorage.Exists(nativeGuid) ||
                                userNativeGuids.Contains(nativeGuid))
                            {
                                return;
                            }

                            // Absence from the collected set alone is not enough to delete. A
                            // direct lookup also protects users added after the paged search
                            // finished.
                            if (!adDataAccessProvider.ObjectExists(null, nativeGuid))
                            {
                                loggerService.Info(LogEventCategory.Cleanup,
                                    LogEventFunctionalArea.CredentialManagement,
                                    "[Orphaned Credential Cleanup] Orphaned cached credential removed for user " + nativeGuid);
                                // Only deletes that return true are counted in removedCredCount.
                                if (credentialStorage.Delete(nativeGuid))
                                {
                                    removedCredCount++;
                                }
                                else
                                {
                                    loggerService.Info(LogEventCategory.Cleanup,
                                        LogEventFunctionalArea.CredentialManagement,
                                        "[Orphaned Credential Cleanup] Orphaned cached credential does not exist for user " + nativeGuid);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one record is logged as a warning and swallowed, so the
                            // loop goes on to the next file.
                            loggerService.Warn(LogEventCategory.Cleanup, LogEventFunctionalArea.CredentialManagement,
                                "[Orphaned Credential Cleanup] Unable to process possible orphaned cached credential: " + ex.Message);
                        }
                    });
                }
            }
            finally
            {
                // This is in a finally block, so the removed count is logged even when the loop
                // returns early on cancellation or throws.
                loggerService.Info(LogEventCategory.Cleanup, LogEventFunctionalArea.CredentialManagement,
                             $"[Orphaned Credential Cleanup] Removed {removedCredCount} orphaned records from the credential cache.");
            }
        }
    }
}
