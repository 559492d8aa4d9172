/*
 * Declares two existence checks: one by LDAP path, one by native GUID.
 */
namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdObjectExistenceChecker
    {
        bool ExistsByPath(string ldapQuery);
        bool ExistsByNativeGuid(string nativeGuid);
    }
}
