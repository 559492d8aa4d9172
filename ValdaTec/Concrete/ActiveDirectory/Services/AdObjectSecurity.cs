/*
 * Edits the access control list (DACL) of an Active Directory object located by LDAP path. It can
 * drop every rule for one principal, strip all explicit rules except those for the local system
 * account, or add one rule. Each public operation opens its own DirectoryEntry and changes
 * ObjectSecurity in memory. It then limits the write to the DACL through SecurityMasks and
 * commits, so nothing reaches the directory before CommitChanges. The three public AddAccessRule
 * overloads differ only in how the rule is built, and all funnel into the private overload that
 * performs the write.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;

using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    public class AdObjectSecurity : IAdObjectSecurity
    {
        private readonly ILoggerService loggerService;

        /// <summary>
        /// Builds a new instance of the type <see cref="AdObjectSecurity"/>.
        /// </summary>
        /// <param name="loggerService">
        /// Contextual logger service for the instance.
        /// </param>
        public AdObjectSecurity(ILoggerService loggerService)
        {
            this.loggerService = loggerService;
        }


        /// <summary>
        /// Removes every deny rule and then every allow rule tied to the given SID. Rules for other
        /// principals stay untouched.
        /// </summary>
        public void RemoveAccessRulesForPrincipal(string ldapPath, SecurityIdentifier subjectSid)
        {
            loggerService.Debug(Models.LogEventCategory.Security, Models.LogEventFunctionalArea.AccessControl,
                $"Enter {this.GetType().Name}.RemoveAccessRulesForPrincipal under {ldapPath} for SID {subjectSid.Value}");

            //https://msdn.microsoft.com/en-us/library/system.directoryservices.security(v=vs.110).aspx
            using (DirectoryEntry directoryEntry = new DirectoryEntry(DistinguishedName.Create(ldapPath).ToAdsiString()))
            {
                directoryEntry.ObjectSecurity.RemoveAccess(subjectSid, AccessControlType.Deny);
                directoryEntry.ObjectSecurity.RemoveAccess(subjectSid, AccessControlType.Allow);

                // Setting the mask before CommitChanges makes only the DACL part of the security
                // descriptor get written, so owner, group and SACL are not sent back.
                directoryEntry.Options.SecurityMasks = SecurityMasks.Dacl;
                directoryEntry.CommitChanges();
            }
        }


        public void RemoveAllNonInheritedAccess(string ldapPath)
        {
            loggerService.Debug(Models.LogEventCategory.Security, Models.LogEventFunctionalArea.AccessControl,
                $"Enter {this.GetType().Name}.RemoveAllNonInheritedAccess under {ldapPath}");

            //Explicit ACEs for the local system account are kept
            SecurityIdentifier localSystemAccess = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

            //https://msdn.microsoft.com/en-us/library/system.directoryservices.security(v=vs.110).aspx
            using (DirectoryEntry directoryEntry = new DirectoryEntry(DistinguishedName.Create(ldapPath).ToAdsiString()))
            {
                //Explicit rules only, inherited rules are left out (includeExplicit, includeInherited, targetType)
                foreach (ActiveDirectoryAccessRule rule in directoryEntry.ObjectSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                {
                    // Comparing SID string values works because GetAccessRules was asked for
                    // SecurityIdentifier identities; an account-name form would never match here.
                    if (rule.IdentityReference.Value != localSystemAccess.Value)
                    {
                        loggerService.Info(Models.LogEventCategory.Security, Models.LogEventFunctionalArea.AccessControl,
                            $"Removing explicit ACE for {rule.IdentityReference.Value}");

                        // This edits only the in-memory descriptor; the directory is unchanged
                        // until CommitChanges below.
                        directoryEntry.ObjectSecurity.RemoveAccessRule(rule);
                    }
                }

                directoryEntry.Options.SecurityMasks = SecurityMasks.Dacl;
                directoryEntry.CommitChanges();
            }
        }


        /// <summary>
        /// For built-in well-known types the domain SID plays no part. Domain-relative types need
        /// it to form the full SID.
        /// </summary>
        public void AddAccessRule(string ldapPath, WellKnownSidType subjectSid, SecurityIdentifier domainSid, ActiveDirectoryRights rights, AccessControlType accessType, ActiveDirectorySecurityInheritance inheritance)
        {
            AddAccessRule(ldapPath, new SecurityIdentifier(subjectSid, domainSid), rights, accessType, inheritance);
        }

        public void AddAccessRule(string ldapPath, SecurityIdentifier subjectSid, ActiveDirectoryRights rights, AccessControlType accessType, ActiveDirectorySecurityInheritance inheritance)
        {
            AddAccessRule(ldapPath, new ActiveDirectoryAccessRule(subjectSid, rights, accessType, inheritance));
        }

        /// <summary>
        /// The GUID narrows the rule to one object type, such as a property, property set, extended
        /// right or child class.
        /// </summary>
        public void AddAccessRule(string ldapPath, SecurityIdentifier subjectSid, ActiveDirectoryRights rights, AccessControlType accessType, Guid objectType, ActiveDirectorySecurityInheritance inheritance)
        {
            AddAccessRule(ldapPath, new ActiveDirectoryAccessRule(subjectSid, rights, accessType, objectType, inheritance));
        }

        private void AddAccessRule(string ldapPath, ActiveDirectoryAccessRule rule)
        {
            loggerService.Debug(Models.LogEventCategory.Security, Models.LogEventFunctionalArea.AccessControl,
                $"Enter {this.GetType().Name}.AddAccessRule for {ldapPath}");

            //https://msdn.microsoft.com/en-us/library/system.directoryservices.security(v=vs.110).aspx

            using (DirectoryEntry directoryEntry = new DirectoryEntry(DistinguishedName.Create(ldapPath).ToAdsiString()))
            {
                directoryEntry.ObjectSecurity.AddAccessRule(rule);

                //This guarantees we only write the DACL settings
                directoryEntry.Options.SecurityMasks = SecurityMasks.Dacl;

                // If the bind or the commit throws, the exception reaches the caller. The using
                // block still disposes the entry.
                directoryEntry.CommitChanges();
            }
        }


    }
}
