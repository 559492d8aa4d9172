/*
 * Declares machine queries: domain users with local profiles for a domain SID, an application's
 * install date as a string, domain membership and name, domain controller status, and total
 * physical memory as a ulong. takeCount defaults to -1.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace ValdaTec.Abstract
{
    public interface IWmiQueryProvider
    {
        IReadOnlyList<SecurityIdentifier> GetDomainUsersWithLocalProfiles(SecurityIdentifier domainSid, int takeCount = -1);

        string GetApplicationInstallDate(string applicationName);

        bool IsDomainJoined();
        string GetJoinedDomainName();

        bool IsDomainController();

        ulong TotalPhysicalMemory();
    }
}
