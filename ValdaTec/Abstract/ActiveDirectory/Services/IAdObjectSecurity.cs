/*
 * Declares edits to the access control of a directory object named by an LDAP path. An edit
 * removes one SID's rules, removes all non-inherited access, or adds an allow or deny rule with
 * rights and inheritance.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdObjectSecurity
    {
        void RemoveAccessRulesForPrincipal(string ldapPath, SecurityIdentifier subjectSid);

        void RemoveAllNonInheritedAccess(string ldapPath);

        /// <summary>
        /// This overload takes a WellKnownSidType plus a domain SID instead of a concrete SID. That
        /// pair matches what the SecurityIdentifier(WellKnownSidType, SecurityIdentifier)
        /// constructor accepts for domain-relative well-known accounts.
        /// </summary>
        void AddAccessRule(string ldapPath, WellKnownSidType subjectSid, SecurityIdentifier domainSid, ActiveDirectoryRights rights, AccessControlType accessType, ActiveDirectorySecurityInheritance inheritance);

        void AddAccessRule(string ldapPath, SecurityIdentifier subjectSid, ActiveDirectoryRights rights, AccessControlType accessType, ActiveDirectorySecurityInheritance inheritance);
        /// <summary>
        /// The extra Guid matches the objectType argument of the ActiveDirectoryAccessRule
        /// constructors, which limits a rule to one object class or property.
        /// </summary>
        void AddAccessRule(string ldapPath, SecurityIdentifier subjectSid, ActiveDirectoryRights rights, AccessControlType accessType, Guid objectType, ActiveDirectorySecurityInheritance inheritance);
    }
}
