/*
 * Declares typed blob reads from a loaded LdapDirectoryObject, plain or encrypted, or plainly from
 * a DN. T must be a class with a public parameterless constructor.
 */
using ValdaTec.Models.Ldap;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdBlobReader
    {
        T ReadEncryptedBlob<T>(LdapDirectoryObject ldapRecord) where T : class, new();
        T ReadBlob<T>(LdapDirectoryObject ldapRecord) where T : class, new();
        T ReadBlob<T>(string dn) where T : class, new();
    }
}
