/*
 * Edits directory entries by DN: creates or deletes dynamic containers, resets an entry's TTL, and
 * changes an entry's RDN.
 */
using System;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface ILdifdeProvider
    {
        void CreateDynamicContainer(string dn, TimeSpan entryTtl);
        void DeleteDynamicContainer(string dn);
        void UpdateEntryTtl(string dn, TimeSpan newEntryTtl);
        void ChangeRelativeDistinguishedName(string dn, string newRdn);
    }
}
