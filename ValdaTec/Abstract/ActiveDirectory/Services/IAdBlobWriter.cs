/*
 * Declares typed blob writes to a DN, plain or encrypted against another server's public key
 * string, and a soft delete by DN. The Dynamic encrypted variant takes an ldapPath instead of a
 * dn.
 */
using ValdaTec.Concrete.ActiveDirectory.Services;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdBlobWriter
    {
        void WriteEncryptedBlob<T>(string dn, string otherServerPublicKey, T data) where T : class, new();
        void WriteEncryptedBlobDynamic<T>(string ldapPath, string otherServerPublicKey, T data) where T : class, new();

        void WriteBlob<T>(string dn, T data) where T : class, new();

        void SoftDeleteBlob(string dn);
    }
}
