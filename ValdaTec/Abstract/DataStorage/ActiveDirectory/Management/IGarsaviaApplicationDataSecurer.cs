/*
 * Both calls take any number of container DNs through params; the first also takes a domain SID
 * and a domain object DN.
 */
using System.Security.Principal;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Management
{
    public interface IGarsaviaApplicationDataSecurer
    {
        void SecureApplicationData(SecurityIdentifier domainSid, string domainObjectDn, params string[] adContainerDnsToSecure);
        void SecureApplicationDataSubContainers(params string[] adContainerDnsToSecure);
    }
}
