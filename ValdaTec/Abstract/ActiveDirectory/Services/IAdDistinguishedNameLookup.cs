/*
 * Declares lookups between distinguished names, native GUID strings and domain-plus-SID pairs, and
 * returns the parent of a distinguished name.
 */
namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdDistinguishedNameLookup
    {       
        string GetDn(string nativeGuid);
        string GetDn(string domain, string sid);
        string GetNativeGuid(string dn);

        string GetParentDn(string dn);
    }
}
