using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.CredentialManagement.Sync;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.CredentialManagement.Sync
{
    /// <summary>
    /// Reads a password change another server shared with this one: an encrypted blob in a child of this server's
    /// Deltas container. Returns null while the blob is not completely written.
    /// </summary>
    public class ActiveDirectoryPasswordChangeDeltaReader : IActiveDirectoryPasswordChangeDeltaReader
    {
        private readonly IAdBlobReader blobReader;

        public ActiveDirectoryPasswordChangeDeltaReader(IAdBlobReader blobReader)
        {
            this.blobReader = blobReader;
        }

        public ActiveDirectoryUserCredentials ReadDeltaNode(LdapDirectoryObject deltaRecord)
        {
            return blobReader.ReadEncryptedBlob<ActiveDirectoryUserCredentials>(deltaRecord);
        }
    }
}
