/*
 * Creates IDirectoryEntry objects from an LDAP query, a native GUID or a SID. The GUID and SID
 * forms can also take a domain.
 */
namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IDirectoryEntryFactory
    {
        IDirectoryEntry Create(string ldapQuery);
        IDirectoryEntry CreateFromNativeGuid(string nativeGuid);
        IDirectoryEntry CreateFromNativeGuid(string domain, string nativeGuid);
        IDirectoryEntry CreateFromSid(string sid);
        IDirectoryEntry CreateFromSid(string domain, string sid);
        IDirectoryEntry Create();
    }
}
