using System;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.CredentialManagement.Sync;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Exceptions.ContainerData;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.Ldap;
using ObveRio.Abstract;

namespace ObveRio.Concrete
{
    public class PasswordChangeFullDataIngester : IPasswordChangeFullDataIngester
    {
        private readonly IMachinePersistentSettings machinePersistentSettings;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdBlobReader blobReader;
        private readonly IAdBlobWriter blobWriter;
        private readonly ISecureUserCredentialStorage credentialStorage;
        private readonly IGarsaviaAdServerSyncStatusUpdater statusUpdater;
        private readonly ILoggerService loggerService;
        private readonly IStopwatch stopwatch;
        private readonly IUnexpectedErrorHandler errorHandler;
        private readonly IPublicEncryptionKeySynchronizer keySynchronizer;
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;
        private readonly IDateTimeProvider dateTimeProvider;

        public PasswordChangeFullDataIngester(IMachinePersistentSettings machinePersistentSettings, ICompositeSettingsProvider settingsProvider,
            IAdDataAccessProvider adDataAccessProvider,
            IAdBlobReader blobReader, IAdBlobWriter blobWriter,
            ISecureUserCredentialStorage credentialStorage, IGarsaviaAdServerSyncStatusUpdater statusUpdater,
            ILoggerService loggerService, IStopwatch stopwatch, IUnexpectedErrorHandler errorHandler,
            IPublicEncryptionKeySynchronizer keySynchronizer,
            Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory,
            IDateTimeProvider dateTimeProvider)
        {
            this.machinePersistentSettings = machinePersistentSettings;
            this.settingsProvider = settingsProvider;
            this.adDataAccessProvider = adDataAccessProvider;
            this.blobReader = blobReader;
            this.blobWriter = blobWriter;
            this.credentialStorage = credentialStorage;
            this.statusUpdater = statusUpdater;
            this.loggerService = loggerService;
            this.stopwatch = stopwatch;
            this.errorHandler = errorHandler;
            this.keySynchronizer = keySynchronizer;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
            this.dateTimeProvider = dateTimeProvider;
        }

        public void IngestFullData(CancellationToken cancelToken)
        {
            try
            {
                var settings = settingsProvider.Load()?.SharedSettings;
                if (string.IsNullOrWhiteSpace(settings?.ApiKey))
                {
                    loggerService.Warn(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, "Resync cancelled - there is no API key in the settings.");
                    return;
                }

                string basePath = AdContainerId.GarsaviaServerFullDataSets(machinePersistentSettings.MachineId).DistinguishedName.ToString();

                GarsaviaAdServer remoteServer = GetServer();
                if (remoteServer != null)
                {
                    var needResync = remoteServer.NeedResync;
                    if (needResync)
                    { 
                        // Resync - needed because it is point in time data
                        int totalCount = 0, newCount = 0, updatedCount = 0, failedCount = 0;
                        IAdAccessIssueStatusReporter ldapObjectSkipper = adAccessIssueStatusReporterFactory();
                        ldapObjectSkipper.Begin(AdAccessSource.ProcessFullSyncData);
                        try
                        {
                            adDataAccessProvider.PagedSearch(
                                basePath,
                                SearchScope.OneLevel,
                                "(objectClass=*)", // <-- accepts any LDAP object
                                new[] { "url", "whenChanged" },
                                rec =>
                                {
                                    Thread.Sleep(1); // <-- force thread to yield

                                    if (cancelToken.IsCancellationRequested)
                                    {
                                        loggerService.Warn(
                                            LogEventCategory.Resync,
                                            LogEventFunctionalArea.FullSync,
                                            "Resync cancelled - will need to run again."
                                        );
                                        return; // <-- return from lambda - not the method itself !!!
                                    }

                                    bool deleteContainer = true;
                                    try
                                    {
                                        GarsaviaAdUserDataFull usrData;

                                        try
                                        {
                                            usrData = blobReader.ReadEncryptedBlob<GarsaviaAdUserDataFull>(rec);
                                            if (usrData == null)
                                            {
                                                DateTime ? dataWrittenAt = rec.Attributes["whenChanged"]?.Value?.AsDateTime().ToUniversalTime();
                                                if (dataWrittenAt.HasValue && (dateTimeProvider.UtcNow - dataWrittenAt.Value).TotalHours > 1.0)
                                                {
                                                    loggerService.Warn(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, $"Full data for {rec.DistinguishedName} has been in a partially written state for over 1 hour. It is now considered abandoned and will now be released.");
                                                    // Keep 'deleteContainer' = true;
                                                }
                                                else
                                                {
                                                    deleteContainer = false;
                                                    loggerService.Debug(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, $"Sync data is not complete yet. Will check again.");
                                                }
                                                statusUpdater.UpdateLastSeen();
                                                return;
                                            }

                                            totalCount += usrData.UserCredentials.Length;
                                            foreach (var userCredential in usrData.UserCredentials)
                                            {
                                                Thread.Sleep(1); // <-- force thread to yield

                                                if (cancelToken.IsCancellationRequested)
                                                {
                                                    deleteContainer = false;
                                                    loggerService.Warn(
                                                        LogEventCategory.Resync,
                                                        LogEventFunctionalArea.FullSync,
                                                        "Resync cancelled - will need to sync again."
                                                    );
                                                    return; // <-- return from lambda - not the method itself !!!
                                                }

                                                switch (credentialStorage.Save(userCredential, ldapObjectSkipper, false))
                                                {
                                                    case SaveCredentialResult.Success:
                                                        newCount++;
                                                        break;
                                                    case SaveCredentialResult.SuccessReplace:
                                                        updatedCount++;
                                                        break;
                                                    case SaveCredentialResult.Failure:
                                                        failedCount++;
                                                        break;
                                                }
                                            }
                                        }
                                        catch (EmptyContainerDataException uiex)
                                        {
                                            // This is possible when we get an update to this full sync node and the file is not readable yet
                                            DateTime ? dataWrittenAt = rec.Attributes["whenChanged"]?.Value?.AsDateTime().ToUniversalTime();
                                            if (dataWrittenAt.HasValue && (dateTimeProvider.UtcNow - dataWrittenAt.Value).TotalHours > 1.0)
                                            {
                                                loggerService.Warn(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, $"Full data for {rec.DistinguishedName} has been in a partially written state for over 1 hour. It is now considered abandoned and will now be released.");
                                                // Keep 'deleteContainer' = true;
                                            }
                                            else
                                            {
                                                deleteContainer = false; // <-- keep deleteContainer false for retry
                                            }
                                            loggerService.Debug(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, $"Sync data is being initialized. {uiex.Message} - Will check again.");
                                            statusUpdater.UpdateLastSeen();
                                        }
                                        catch (CorruptContainerDataException ifex)
                                        {
                                            loggerService.Warn(
                                                LogEventCategory.Resync,
                                                LogEventFunctionalArea.FullSync,
                                                ifex.Message
                                            );
                                        }
                                        catch (System.Security.Cryptography.CryptographicException)
                                        {
                                            // Public key failure, probably because we missed some expiration notices and need to download a new key. Download a new one and try again.
                                            deleteContainer = false;
                                            keySynchronizer.Synchronize();
                                            statusUpdater.UpdateLastSeen();
                                        }
                                        catch (Exception ue)
                                        {
                                            errorHandler.Handle(GetType().Name + ".IngestFullData - 1", ue);
                                            statusUpdater.UpdateLastSeen();
                                        }
                                    }
                                    finally
                                    {
                                        if (deleteContainer)
                                            ReleaseFullSyncContainer(rec.DistinguishedName);
                                    }
                                },
                                cancelToken);

                            if (totalCount == 0)
                            {
                                if (!string.Equals(machinePersistentSettings.MachineId, settings.General.DelegateServerMachineId, StringComparison.OrdinalIgnoreCase))
                                    loggerService.Warn(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, "Synchronization data contained no records. Resync still needed.");

                                statusUpdater.UpdateLastSeen();
                                return;
                            }
                        }
                        finally
                        {
                            ldapObjectSkipper.End();
                        }

                        if (cancelToken.IsCancellationRequested)
                            return;

                        if (totalCount > 0)
                        {
                            int ignoredCount = totalCount - newCount - updatedCount - failedCount;
                            loggerService.Info(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, $"Resynchronization complete. Added {newCount} record(s), Updated {updatedCount} record(s), Ignored {ignoredCount} outdated record(s), Failed to process {failedCount} record(s), taking {stopwatch.GetElapsedText()}.");
                        }

                        statusUpdater.ResyncCompleted();
                    }
                    else
                    {
                        // No resync is needed - so we're going to remove all full data packages
                        string[] dnsToRemove = adDataAccessProvider.GetChildObjects(basePath, new []{ "cn" }).Select(x => x.DistinguishedName).ToArray();
                        if (dnsToRemove.Any())
                        {
                            loggerService.Debug(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, "Resynchronization not needed - removing datasets...");
                            foreach (string dn in dnsToRemove)
                            {
                                Thread.Sleep(1); // <-- force thread to yield
                                ReleaseFullSyncContainer(dn);
                            }
                        }
                    }
                }
                else
                {
                    string serverDn = GetServerContainerDn();
                    loggerService.Warn(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, "Cannot read server container: " + serverDn);
                }

                statusUpdater.UpdateLastSeen();
            }
            catch (Exception ex)
            {
                errorHandler.Handle(GetType().Name + ".IngestFullData - 2", ex);
            }
        }

        private GarsaviaAdServer GetServer()
        {
            return adDataAccessProvider.ReadUrlPayload<GarsaviaAdServer>(
                GetServerContainerDn()
            );
        }

        private string GetServerContainerDn()
        {
            return AdContainerId.GarsaviaServer(machinePersistentSettings.MachineId).DistinguishedName.ToString();
        }

        /// <summary>
        /// Releases the full sync container, which is a child data container containing user account information in encrypted format
        /// </summary>
        /// <param name="dn">The fully-qualified path to the full sync container (child data container).</param>
        private void ReleaseFullSyncContainer(string dn)
        {
            // Figure out the appropriate way to delete the data for information sharing (delta/full sync)
            loggerService.Debug(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, "Removing full sync container: " + dn);

            string originId = Utilities.GetCreatorServerIdFromContainerPath(dn);

            if (string.IsNullOrWhiteSpace(originId))
            {
                // If we don't have an 'origin ID', then this is probably from < 3.2 - so, just delete the container immediately (original code).
                loggerService.Debug(LogEventCategory.Resync, LogEventFunctionalArea.FullSync, "DELETE CONTAINER from < 3.2: " + dn);
                adDataAccessProvider.DeleteObject(dn, true);
                return;
            }

            // Otherwise, use modern 'soft delete' functionality.
            blobWriter.SoftDeleteBlob(dn);
        }
    }
}
