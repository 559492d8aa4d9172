using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Models;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Management
{
    /// <summary>
    /// Restricts access to the product's containers in AD: the application data containers get explicit full
    /// control for the local system, the domain's administrators and its domain controllers only, and every
    /// sub-container created below them drops its default explicit entries so it inherits just those.
    /// </summary>
    public class GarsaviaApplicationDataSecurer : IGarsaviaApplicationDataSecurer
    {
        private readonly IAdObjectSecurity adObjectSecurity;
        private readonly ILoggerService logger;

        public GarsaviaApplicationDataSecurer(IAdObjectSecurity adObjectSecurity, ILoggerService logger)
        {
            this.adObjectSecurity = adObjectSecurity;
            this.logger = logger;
        }

        public void SecureApplicationData(SecurityIdentifier domainSid, string domainObjectDn, params string[] adContainerDnsToSecure)
        {
            if (domainSid == null) throw new ArgumentNullException(nameof(domainSid));
            if (adContainerDnsToSecure == null) return;

            foreach (var dn in adContainerDnsToSecure)
            {
                if (string.IsNullOrWhiteSpace(dn)) continue;

                logger.Debug(LogEventCategory.Security, LogEventFunctionalArea.AccessControl,
                    $"Securing application data container {dn} (domain {domainObjectDn}).");

                adObjectSecurity.RemoveAllNonInheritedAccess(dn);
                adObjectSecurity.AddAccessRule(dn, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    ActiveDirectoryRights.GenericAll, AccessControlType.Allow, ActiveDirectorySecurityInheritance.All);
                adObjectSecurity.AddAccessRule(dn, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    ActiveDirectoryRights.GenericAll, AccessControlType.Allow, ActiveDirectorySecurityInheritance.All);
                adObjectSecurity.AddAccessRule(dn, new SecurityIdentifier(WellKnownSidType.EnterpriseControllersSid, null),
                    ActiveDirectoryRights.GenericAll, AccessControlType.Allow, ActiveDirectorySecurityInheritance.All);
                adObjectSecurity.AddAccessRule(dn, WellKnownSidType.AccountDomainAdminsSid, domainSid,
                    ActiveDirectoryRights.GenericAll, AccessControlType.Allow, ActiveDirectorySecurityInheritance.All);
                adObjectSecurity.AddAccessRule(dn, WellKnownSidType.AccountControllersSid, domainSid,
                    ActiveDirectoryRights.GenericAll, AccessControlType.Allow, ActiveDirectorySecurityInheritance.All);
            }
        }

        public void SecureApplicationDataSubContainers(params string[] adContainerDnsToSecure)
        {
            if (adContainerDnsToSecure == null) return;

            foreach (var dn in adContainerDnsToSecure)
            {
                if (string.IsNullOrWhiteSpace(dn)) continue;

                adObjectSecurity.RemoveAllNonInheritedAccess(dn);
            }
        }
    }
}
