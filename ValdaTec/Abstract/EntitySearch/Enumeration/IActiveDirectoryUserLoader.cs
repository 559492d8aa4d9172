/*
 * Builds ActiveDirectoryUser values from an LDAP object or a native GUID, and checks whether an
 * entry is eligible; every call takes an access issue reporter.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    public interface IActiveDirectoryUserLoader
    {
        /// <summary>
        /// Only this loader takes monitored user data and a doNotLoadLinkedRecords flag.
        /// </summary>
        ActiveDirectoryUser CreateUserItemFromLdapObject(LdapDirectoryObject obj,
            string policyId,
            CompromiseTrackingItem compromiseData,
            GarsaviaAdMonitoredUserData monitoredUserData,
            SelmeRioSharedSettings settings,
            bool doNotLoadLinkedRecords,
            ActiveDirectory.IAdAccessIssueStatusReporter ldapObjectSkipper);

        /// <summary>
        /// Takes no LDAP object and no monitored user data, only the native GUID.
        /// </summary>
        ActiveDirectoryUser CreateUserItemByNativeGuid(string nativeGuid,
            string policyId,
            CompromiseTrackingItem compromiseData,
            SelmeRioSharedSettings settings,
            ActiveDirectory.IAdAccessIssueStatusReporter ldapObjectSkipper);

        /// <summary>
        /// Returns a bool from the entry and its compromise tracking item.
        /// </summary>
        bool IsEligibleUser(LdapDirectoryObject entry,
            CompromiseTrackingItem compromiseTrackingItem,
            ActiveDirectory.IAdAccessIssueStatusReporter ldapObjectSkipper);
    }
}
