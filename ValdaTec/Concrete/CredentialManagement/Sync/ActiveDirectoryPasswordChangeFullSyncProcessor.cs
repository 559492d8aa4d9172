using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.CredentialManagement.Sync;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Concrete.CredentialManagement.Sync
{
    /// <summary>
    /// Sends this server's whole credential cache to servers that need a resync: the data set is encrypted with each
    /// server's public key and written as a blob into a container allocated below that server's FullDataSets container.
    /// </summary>
    public class ActiveDirectoryPasswordChangeFullSyncProcessor : IActiveDirectoryPasswordChangeFullSyncProcessor
    {
        private readonly ISecureUserCredentialStorage credentialStorage;
        private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
        private readonly IAdBlobWriter blobWriter;
        private readonly IMachinePersistentSettings persistentSettings;
        private readonly Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory;
        private readonly ILoggerService logger;

        public ActiveDirectoryPasswordChangeFullSyncProcessor(ISecureUserCredentialStorage credentialStorage,
            IAdTemporaryStorageProvider temporaryStorageProvider,
            IAdBlobWriter blobWriter,
            IMachinePersistentSettings persistentSettings,
            Func<IAdAccessIssueStatusReporter> adAccessIssueStatusReporterFactory,
            ILoggerService logger)
        {
            this.credentialStorage = credentialStorage;
            this.temporaryStorageProvider = temporaryStorageProvider;
            this.blobWriter = blobWriter;
            this.persistentSettings = persistentSettings;
            this.adAccessIssueStatusReporterFactory = adAccessIssueStatusReporterFactory;
            this.logger = logger;
        }

        public void ProcessFull(IReadOnlyList<GarsaviaAdServerInfo> otherServersInfo, CancellationToken cancelToken)
        {
            var targets = (otherServersInfo ?? new GarsaviaAdServerInfo[0])
                .Select(x => x?.Server)
                .Where(x => x != null && !string.Equals(x.MachineId, persistentSettings.MachineId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (!targets.Any())
            {
                return;
            }

            var dataSet = new GarsaviaAdUserDataFull { UserCredentials = LoadAllCredentials(cancelToken).ToArray() };
            if (cancelToken.IsCancellationRequested)
            {
                return;
            }

            foreach (var server in targets)
            {
                if (cancelToken.IsCancellationRequested)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(server.PublicKey))
                {
                    logger.Warn(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordSync,
                        $"Server {server.ServerName} ({server.MachineId}) needs a resync but has not published its public key yet.");
                    continue;
                }

                string containerDn = null;
                try
                {
                    var fullDataSetsDn = AdContainerId.GarsaviaServerFullDataSets(server.MachineId).DistinguishedName.ToString();
                    containerDn = temporaryStorageProvider.AllocateContainer(fullDataSetsDn, persistentSettings.MachineId);
                    blobWriter.WriteEncryptedBlob(containerDn, server.PublicKey, dataSet);

                    logger.Info(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordSync,
                        $"Full credential data set ({dataSet.UserCredentials.Length} user(s)) sent to server {server.ServerName} ({server.MachineId}).");
                }
                catch (Exception ex)
                {
                    logger.Error(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordSync, ex,
                        $"Could not send the full credential data set to server {server.ServerName} ({server.MachineId}): {ex.Message}");

                    if (containerDn != null)
                    {
                        try
                        {
                            temporaryStorageProvider.ReleaseContainer(containerDn);
                        }
                        catch (Exception releaseEx)
                        {
                            logger.Debug(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordSync, $"Could not release {containerDn}: {releaseEx.Message}");
                        }
                    }
                }
            }
        }

        private List<ActiveDirectoryUserCredentials> LoadAllCredentials(CancellationToken cancelToken)
        {
            var result = new List<ActiveDirectoryUserCredentials>();
            var ldapObjectSkipper = adAccessIssueStatusReporterFactory();
            ldapObjectSkipper.Begin(AdAccessSource.ProcessFullSyncData);

            try
            {
                foreach (var filename in credentialStorage.ListAllUserRecords().ToList())
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        break;
                    }

                    try
                    {
                        var credentials = credentialStorage.LoadByName(filename, ldapObjectSkipper);
                        if (credentials != null)
                        {
                            result.Add(credentials);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordSync, $"Cached credential {filename} could not be read and is left out of the full data set: {ex.Message}");
                    }
                }
            }
            finally
            {
                ldapObjectSkipper.End();
            }

            return result;
        }
    }
}
