/*
 * Keeps the public key in this machine's Active Directory server record in step with the local
 * asymmetric key pair. Synchronize exports the local public key as PEM and reads the server record
 * for this machine id. Only when the stored and local keys are both non-blank and differ does it
 * write the new key with the resync flag set and empty this machine's full dataset and delta
 * containers. Each of those three follow-up steps has its own catch, so a failure in one is logged
 * and the others still run.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using System;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Management
{
    /// <summary>
    /// Synchronizes the local public encryption key with Active Directory
    /// </summary>
    public class PublicEncryptionKeySynchronizer : IPublicEncryptionKeySynchronizer
    {
        private readonly IAsymmetricEncryptionProvider encryptionProvider;
        private readonly ILoggerService loggerService;
        private readonly IMachinePersistentSettings persistentSettings;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdTemporaryStorageProvider temporaryStorageProvider;

        /// <summary>
        /// DI Ctor
        /// </summary>
        /// <param name="encryptionProvider"></param>
        /// <param name="loggerService"></param>
        /// <param name="persistentSettings"></param>
        /// <param name="adDataAccessProvider"></param>
        /// <param name="temporaryStorageProvider"></param>
        public PublicEncryptionKeySynchronizer(
            IAsymmetricEncryptionProvider encryptionProvider,
            ILoggerService loggerService,
            IMachinePersistentSettings persistentSettings,
            IAdDataAccessProvider adDataAccessProvider,
            IAdTemporaryStorageProvider temporaryStorageProvider)
        {
            this.encryptionProvider = encryptionProvider;
            this.loggerService = loggerService;
            this.persistentSettings = persistentSettings;
            this.adDataAccessProvider = adDataAccessProvider;
            this.temporaryStorageProvider = temporaryStorageProvider;
        }

        /// <inheritdoc />
        public void Synchronize()
        {
            this.loggerService.Info(
                LogEventCategory.LDAP,
                LogEventFunctionalArea.CredentialManagement,
                "Synchronizing public encryption key with Active Directory...");

            // Exported before the try, so an exception here is not caught in this method and
            // propagates to the caller.
            var currentKey = this.encryptionProvider.ExportPublicKeyToPem();

            try
            {
                // Check if there's an existing stored public key        

                var serverContainer = AdContainerId.GarsaviaServer(this.persistentSettings.MachineId);

                // A read that throws, or a failure building the container id, lands in the outer
                // catch and ends the method with a warning.
                GarsaviaAdServer server = this.adDataAccessProvider.ReadUrlPayload<GarsaviaAdServer>(serverContainer.DistinguishedName.ToString());

                // With no server record, nothing is written or removed.
                if (server != null)
                {
                    // A blank stored key takes no action either: the current key is not written in
                    // that case.
                    var storedKey = server.PublicKey;

                    // A difference indicates that the local machine keypair was regenerated, likely because of factory reset
                    // or some other reason

                    if (!string.IsNullOrWhiteSpace(storedKey) 
                        && !string.IsNullOrWhiteSpace(currentKey) 
                        && !string.Equals(currentKey, storedKey))
                    {
                        this.loggerService.Warn(
                            LogEventCategory.LDAP,
                            LogEventFunctionalArea.SecureStorage,
                            "PUBLIC ENCRYPTION KEY CHANGE DETECTED - This may cause temporary problems with credential store synchronization.");

                        // Store the new public key

                        server.PublicKey = currentKey;
                        // Set on the same object that is written below, so the flag and the new
                        // key are stored in a single write.
                        server.NeedResync = true;

                        try
                        {
                            // A failed write is only logged. The dataset cleanup below still runs,
                            // so old datasets are removed even when the new key could not be
                            // stored.
                            this.adDataAccessProvider.WriteUrlPayload(serverContainer.DistinguishedName.ToString(), server);
                        }
                        catch (Exception ex)
                        {
                            this.loggerService.Warn(
                                LogEventCategory.LDAP,
                                LogEventFunctionalArea.SecureStorage,
                                "Unable to update stored public key: " + ex.Message);
                        }

                        // Remove any existing full dataset - it'll be out of date with respect to the new key

                        try
                        {
                            var fullDataSetContainer = AdContainerId.GarsaviaServerFullDataSets(this.persistentSettings.MachineId);

                            // Clears the child containers under this machine's full dataset
                            // container. A failure here does not prevent the delta cleanup that
                            // follows.
                            this.temporaryStorageProvider.ReleaseAllChildContainers(fullDataSetContainer.DistinguishedName.ToString());
                        }
                        catch (Exception ex)
                        {
                            this.loggerService.Warn(
                                LogEventCategory.LDAP,
                                LogEventFunctionalArea.SecureStorage,
                                "Unable to remove invalid full dataset(s): " + ex.Message);
                        }

                        // Remove any existing delta dataset - it'll be out of date with respect to the new key

                        try
                        {
                            var deltaDataSet = AdContainerId.GarsaviaServerDeltas(this.persistentSettings.MachineId);

                            // The same cleanup for this machine's delta container, run whatever
                            // happened in the two steps above.
                            this.temporaryStorageProvider.ReleaseAllChildContainers(deltaDataSet.DistinguishedName.ToString());
                        }
                        catch (Exception ex)
                        {
                            this.loggerService.Warn(
                                LogEventCategory.LDAP,
                                LogEventFunctionalArea.SecureStorage,
                                "Unable to remove invalid delta dataset(s): " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers the read and the container id step. The write and both releases have
                // their own handlers, so their failures are logged with their own messages
                // instead.
                this.loggerService.Warn(
                    LogEventCategory.LDAP,
                    LogEventFunctionalArea.SecureStorage,
                    "Unable to read existing public key: " + ex.Message);
            }
        }
    }
}
