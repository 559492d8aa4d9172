/*
 * Declares per-object directory operations: a group RID lookup, reads of custom and default
 * password policies, and two account changes that return bool.
 */
using ValdaTec.Models;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdObjectQueryProvider
    {
        int GetGroupRid(string ldapQuery);

        WindowsDomainPasswordPolicySettings GetCustomPasswordPolicy(string policyDistinguishedName);

        /// <summary>
        /// Omitting the domain argument passes null.
        /// </summary>
        WindowsDomainPasswordPolicySettings GetDefaultPasswordPolicy(string domain = null);
                 
        bool DisableUserAccount(string ldapQuery);

        bool ForcePasswordChangeOnUserAccount(string ldapQuery);
    }
}
