using System;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.CredentialManagement.Sync;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Concrete.CredentialManagement.Sync
{
    /// <summary>
    /// Shares a password change with another server: the credentials are encrypted with that server's public key and
    /// written as a blob into a container allocated (for this server) below the other server's Deltas container.
    /// </summary>
    public class ActiveDirectoryPasswordChangeDeltaWriter : IActiveDirectoryPasswordChangeDeltaWriter
    {
        private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
        private readonly IAdBlobWriter blobWriter;
        private readonly IMachinePersistentSettings persistentSettings;

        public ActiveDirectoryPasswordChangeDeltaWriter(IAdTemporaryStorageProvider temporaryStorageProvider, IAdBlobWriter blobWriter, IMachinePersistentSettings persistentSettings)
        {
            this.temporaryStorageProvider = temporaryStorageProvider;
            this.blobWriter = blobWriter;
            this.persistentSettings = persistentSettings;
        }

        public void WriteDeltaNode(ActiveDirectoryUserCredentials credentials, GarsaviaAdServer otherServer)
        {
            if (credentials == null) throw new ArgumentNullException(nameof(credentials));
            if (string.IsNullOrWhiteSpace(otherServer?.PublicKey))
            {
                throw new InvalidOperationException($"Server {otherServer?.ServerName} ({otherServer?.MachineId}) has not published its public key yet.");
            }

            var deltasDn = AdContainerId.GarsaviaServerDeltas(otherServer.MachineId).DistinguishedName.ToString();
            var containerDn = temporaryStorageProvider.AllocateContainer(deltasDn, persistentSettings.MachineId);

            try
            {
                blobWriter.WriteEncryptedBlob(containerDn, otherServer.PublicKey, credentials);
            }
            catch
            {
                temporaryStorageProvider.ReleaseContainer(containerDn);
                throw;
            }
        }
    }
}
