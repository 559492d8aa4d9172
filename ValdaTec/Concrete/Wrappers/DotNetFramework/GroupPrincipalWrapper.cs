using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class GroupPrincipalWrapper : IGroupPrincipal
    {
        private readonly GroupPrincipal innerGroup;
        private readonly PrincipalContext context;

        /// <summary>
        /// Wraps <paramref name="innerGroup" />; <paramref name="context" /> (may be null) is disposed with it.
        /// </summary>
        public GroupPrincipalWrapper(GroupPrincipal innerGroup, PrincipalContext context)
        {
            this.innerGroup = innerGroup ?? throw new ArgumentNullException(nameof(innerGroup));
            this.context = context;
        }

        public GroupScope? GroupScope
        {
            get => innerGroup.GroupScope;
            set => innerGroup.GroupScope = value;
        }

        public bool? IsSecurityGroup
        {
            get => innerGroup.IsSecurityGroup;
            set => innerGroup.IsSecurityGroup = value;
        }

        public string SamAccountName
        {
            get => innerGroup.SamAccountName;
            set => innerGroup.SamAccountName = value;
        }

        public string DisplayName
        {
            get => innerGroup.DisplayName;
            set => innerGroup.DisplayName = value;
        }

        public string Description
        {
            get => innerGroup.Description;
            set => innerGroup.Description = value;
        }

        public SecurityIdentifier Sid => innerGroup.Sid;

        public string DistinguishedName => innerGroup.DistinguishedName;

        public void Save()
        {
            innerGroup.Save();
        }

        public void Dispose()
        {
            innerGroup.Dispose();
            context?.Dispose();
        }
    }
}
