/*
 * Declares building ActiveDirectoryUserCredentials from one identity string or from a domain plus
 * native GUID. Both take an IAdAccessIssueStatusReporter from the caller, the type that records
 * skipped directory objects.
 */
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Abstract.CredentialManagement
{
    public interface IActiveDirectoryUserCredentialBuilder
    {
        ActiveDirectoryUserCredentials BuildBySamAccountNameUpnOrNativeGuid(string identity, IAdAccessIssueStatusReporter ldapObjectSkipper);

        ActiveDirectoryUserCredentials BuildByNativeGuid(string domainName, string nativeGuid, IAdAccessIssueStatusReporter ldapObjectSkipper);
    }
}
