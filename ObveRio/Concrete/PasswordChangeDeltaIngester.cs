using System;
using System.Linq;
using System.Threading;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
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
    public class PasswordChangeDeltaIngester : IPasswordChangeDeltaIngester
    {
        private readonly IMachinePersistentSettings machinePersistentSettings;
        private readonly IActiveDirectoryPasswordChangeDeltaReader deltaReader;
        private readonly ISecureUserCredentialStorage credentialStorage;
        private readonly IGarsaviaAdServerSyncStatusUpdater statusUpdater;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
        private readonly ILoggerService loggerService;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly Func<IStopwatch> stopwatchFactory;
        private readonly IUnexpectedErrorHandler errorHandler;
        private readonly IPublicEncryptionKeySynchronizer keySynchronizer;
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;
        private readonly IDateTimeProvider dateTimeProvider;

        public PasswordChangeDeltaIngester(IMachinePersistentSettings machinePersistentSettings,
            ICompositeSettingsProvider settingsProvider, IActiveDirectoryPasswordChangeDeltaReader deltaReader,
            ISecureUserCredentialStorage credentialStorage, IGarsaviaAdServerSyncStatusUpdater statusUpdater,
            IAdDataAccessProvider adDataAccessProvider, IAdTemporaryStorageProvider temporaryStorageProvider,
            ILoggerService loggerService, Func<IStopwatch> stopwatchFactory, IUnexpectedErrorHandler errorHandler,
            IPublicEncryptionKeySynchronizer keySynchronizer,
            Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory,
            IDateTimeProvider dateTimeProvider)
        {
            this.machinePersistentSettings = machinePersistentSettings;
            this.settingsProvider = settingsProvider;
            this.deltaReader = deltaReader;
            this.credentialStorage = credentialStorage;
            this.statusUpdater = statusUpdater;
            this.adDataAccessProvider = adDataAccessProvider;
            this.temporaryStorageProvider = temporaryStorageProvider;
            this.loggerService = loggerService;
            this.stopwatchFactory = stopwatchFactory;
            this.errorHandler = errorHandler;
            this.keySynchronizer = keySynchronizer;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
            this.dateTimeProvider = dateTimeProvider;
        }

        public void IngestDeltas(CancellationToken cancelToken)
        {
            IAdAccessIssueStatusReporter ldapObjectSkipper = adAccessIssueStatusReporterFactory();
            ldapObjectSkipper.Begin(AdAccessSource.ProcessDeltaData);
            try
            {
                string dn = AdContainerId.GarsaviaServerDeltas(machinePersistentSettings.MachineId).DistinguishedName.ToString();
                if (adDataAccessProvider.ObjectExists(dn))
                {
                    var settings = settingsProvider.Load()?.SharedSettings;
                    if (string.IsNullOrWhiteSpace(settings?.ApiKey))
                    {
                        loggerService.Warn(LogEventCategory.Delta, LogEventFunctionalArea.Ad, "Delta reading cancelled - there is no API key in the settings.");
                        return;
                    }

                    int totalCount = 0, newCount = 0, updatedCount = 0, failedCount = 0;
                    var stopwatch = stopwatchFactory();
                    stopwatch.Start();

                    try
                    {
                        loggerService.Info(LogEventCategory.Delta, LogEventFunctionalArea.Ad, "[Delta Ingestion] Synchronizing with available delta record(s)...");

                        adDataAccessProvider.PagedSearch(
                            dn,
                            System.DirectoryServices.SearchScope.OneLevel,
                            "(objectClass=*)", // <-- accepts any LDAP object
                            new[] { "url", "whenChanged" },
                            deltaRecord =>
                            {
                                Thread.Sleep(1); // <-- force thread to yield

                                if (cancelToken.IsCancellationRequested)
                                {
                                    loggerService.Warn(LogEventCategory.Delta, LogEventFunctionalArea.Ad, "Delta reading cancelled - will need to run again.");
                                    return;
                                }

                                bool deleteContainer = true;
                                try
                                {
                                    ActiveDirectoryUserCredentials credential;

                                    try
                                    {
                                        credential = deltaReader.ReadDeltaNode(deltaRecord);

                                        if (credential == null)
                                        {
                                            DateTime ? dataWrittenAt = deltaRecord.Attributes["whenChanged"]?.Value?.AsDateTime().ToUniversalTime();
                                            if (dataWrittenAt.HasValue && (dateTimeProvider.UtcNow - dataWrittenAt.Value).TotalHours > 1.0)
                                            {
                                                loggerService.Warn(LogEventCategory.Delta, LogEventFunctionalArea.Ad, $"Delta data for {deltaRecord.DistinguishedName} has been in a partially written state for over 1 hour. It is now considered abandoned and will now be released.");
                                                // Keep 'deleteContainer' = true;
                                            }
                                            else
                                            {
                                                deleteContainer = false;
                                                loggerService.Debug(LogEventCategory.Delta, LogEventFunctionalArea.Ad, $"Delta data for {deltaRecord.DistinguishedName} is not complete yet. Will check again.");
                                            }

                                            return;
                                        }

                                        totalCount++;
                                        switch (credentialStorage.Save(credential, ldapObjectSkipper))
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
                                    catch (EmptyContainerDataException)
                                    {
                                        // This is possible when we get an update to this delta node and the file is not readable yet
                                        DateTime ? dataWrittenAt = deltaRecord.Attributes["whenChanged"]?.Value?.AsDateTime().ToUniversalTime();
                                        if (dataWrittenAt.HasValue && (dateTimeProvider.UtcNow - dataWrittenAt.Value).TotalHours > 1.0)
                                        {
                                            loggerService.Warn(LogEventCategory.Delta, LogEventFunctionalArea.Ad, $"Delta data for {deltaRecord.DistinguishedName} has been in a partially written state for over 1 hour. It is now considered abandoned and will now be released.");
                                            // Keep 'deleteContainer' = true;
                                        }
                                        else
                                        {
                                            deleteContainer = false;
                                        }

                                        statusUpdater.UpdateLastSeen();
                                    }
                                    catch (CorruptContainerDataException x)
                                    {
                                        loggerService.Warn(LogEventCategory.Delta, LogEventFunctionalArea.Ad, x.Message);
                                    }
                                    catch (System.Security.Cryptography.CryptographicException)
                                    {
                                        // Public key failure, probably because we missed some expiration notices and need to download a new key. Download a new one and try again.
                                        deleteContainer = false;
                                        keySynchronizer.Synchronize();
                                        statusUpdater.UpdateLastSeen();
                                    }
                                    catch (Exception ex)
                                    {
                                        errorHandler.Handle(GetType().Name + ".IngestDeltas - 1", ex);
                                        statusUpdater.UpdateLastSeen();
                                    }
                                }
                                finally
                                {
                                    if (deleteContainer)
                                        ReleaseDeltaContainer(deltaRecord.DistinguishedName);
                                }
                            },
                            cancelToken);
                    }
                    finally
                    {
                        if (totalCount > 0)
                        {
                            stopwatch.Stop();

                            int ignoredCount = totalCount - newCount - updatedCount - failedCount;
                            loggerService.Info(LogEventCategory.Delta, LogEventFunctionalArea.Ad, $"Synchronization complete. Added {newCount} record(s), Updated {updatedCount} record(s), Ignored {ignoredCount} outdated record(s), Failed to process {failedCount} record(s), taking {stopwatch.GetElapsedText()}.");
                        }
                    }
                }

                statusUpdater.UpdateLastSeen();
            }
            catch (Exception ex)
            {
                errorHandler.Handle(GetType().Name + ".IngestDeltas - 2", ex);
            }
            finally
            {
                ldapObjectSkipper.End();
            }
        }

        /// <summary>
        /// Releases the delta container, which is a child data container containing a small amount of data for information sharing purposes.
        /// </summary>
        /// <param name="dn">The fully-qualified path to the delta container (child data container).</param>
        private void ReleaseDeltaContainer(string dn)
        {
            // Figure out the appropriate way to delete the data for information sharing (delta/full sync)
            string originId = Utilities.GetCreatorServerIdFromContainerPath(dn);

            if (string.IsNullOrWhiteSpace(originId))
            {
                // If we don't have an 'origin ID', then this is probably from < 3.2 - so, just delete the container immediately (original code).
                loggerService.Debug(LogEventCategory.Delta, LogEventFunctionalArea.Ad, "DELETE CONTAINER from < 3.2: " + dn);
                adDataAccessProvider.DeleteObject(dn, true);
                return;
            }

            // Otherwise, use modern 'release' functionality.
            temporaryStorageProvider.ReleaseContainer(dn);
        }

    }
}
