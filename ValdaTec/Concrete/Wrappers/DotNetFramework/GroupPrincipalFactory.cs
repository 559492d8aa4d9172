using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class GroupPrincipalFactory : IGroupPrincipalFactory
    {
        /// <summary>
        /// sAMAccountName of the group whose members administer Garsavia.
        /// </summary>
        public const string GarsaviaAdminsGroupName = "Garsavia Admins";

        /// <summary>
        /// Gets the Garsavia admins group of the current domain. If the group does not exist yet, a new group of that
        /// name is returned; it is created in the domain when <see cref="IGroupPrincipal.Save" /> is called.
        /// </summary>
        public IGroupPrincipal GetGarsaviaAdminsGroup()
        {
            var context = new PrincipalContext(ContextType.Domain);
            var group = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, GarsaviaAdminsGroupName);
            if (group == null)
            {
                group = new GroupPrincipal(context, GarsaviaAdminsGroupName)
                {
                    GroupScope = GroupScope.Global,
                    IsSecurityGroup = true
                };
            }

            return new GroupPrincipalWrapper(group, context);
        }

        /// <summary>
        /// Gets the "Domain Admins" group (RID 512) of the current domain, or null if it cannot be found.
        /// </summary>
        public IGroupPrincipal GetDomainAdminsGroup()
        {
            var domainAdminsSid = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, GetCurrentDomainSid());
            var context = new PrincipalContext(ContextType.Domain);
            var group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, domainAdminsSid.Value);
            if (group == null)
            {
                context.Dispose();
                return null;
            }

            return new GroupPrincipalWrapper(group, context);
        }

        private static SecurityIdentifier GetCurrentDomainSid()
        {
            using (var rootDse = new DirectoryEntry("LDAP://RootDSE"))
            {
                var namingContext = (string)rootDse.Properties["defaultNamingContext"].Value;
                using (var domainEntry = new DirectoryEntry("LDAP://" + namingContext))
                {
                    return new SecurityIdentifier((byte[])domainEntry.Properties["objectSid"].Value, 0);
                }
            }
        }
    }
}
