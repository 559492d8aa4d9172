// Stand-in for System.DirectoryServices.AccountManagement.GroupPrincipal: a group of the domain (objectClass group);
// scope and security are the bits of AD's groupType.
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public class GroupPrincipal : Principal
    {
        private const int GlobalScopeBit = 0x2;
        private const int DomainLocalScopeBit = 0x4;
        private const int UniversalScopeBit = 0x8;
        private const int SecurityBit = unchecked((int)0x80000000);

        private GroupScope? groupScope;
        private bool? isSecurityGroup;

        public GroupPrincipal(PrincipalContext context) : base(context)
        {
            Members = new PrincipalCollection();
        }

        public GroupPrincipal(PrincipalContext context, string samAccountName) : this(context)
        {
            SamAccountName = samAccountName;
        }

        public GroupScope? GroupScope
        {
            get => groupScope;
            set
            {
                groupScope = value;
                Change("groupType", GroupType());
            }
        }

        public bool? IsSecurityGroup
        {
            get => isSecurityGroup;
            set
            {
                isSecurityGroup = value;
                Change("groupType", GroupType());
            }
        }

        public PrincipalCollection Members { get; }

        internal override string ObjectClass => "group";

        internal override string CategoryName => "Group";

        internal override string TypeFilter => "(objectClass=group)";

        internal override bool HasPending => Members.Added.Count > 0;

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return FindByIdentity(context, identityType, identityValue, c => new GroupPrincipal(c));
        }

        internal override void Load(DirectoryObject found)
        {
            base.Load(found);
            var type = found.Integer("groupType");
            if (type.HasValue)
            {
                isSecurityGroup = (type.Value & SecurityBit) != 0;
                groupScope = (type.Value & UniversalScopeBit) != 0 ? AccountManagement.GroupScope.Universal
                    : (type.Value & DomainLocalScopeBit) != 0 ? AccountManagement.GroupScope.Local
                    : AccountManagement.GroupScope.Global;
            }
        }

        internal override void AddNewObjectAttributes(IDictionary<string, object> attributes)
        {
            attributes["groupType"] = GroupType();
        }

        internal override void WritePending(DirectoryEntry entry)
        {
            if (Members.Added.Count == 0) return;
            var member = entry.Properties["member"];
            var existing = member.Cast<object>().Select(v => v.ToString()).ToList();
            foreach (var dn in Members.Added)
            {
                if (existing.Any(e => string.Equals(e, dn, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("The principal " + dn + " is already a member of the group.");
                }

                member.Add(dn);
            }

            Members.Clear();
        }

        private int GroupType()
        {
            var scope = groupScope ?? AccountManagement.GroupScope.Global;
            var bits = scope == AccountManagement.GroupScope.Universal ? UniversalScopeBit
                : scope == AccountManagement.GroupScope.Local ? DomainLocalScopeBit
                : GlobalScopeBit;
            return (isSecurityGroup ?? true) ? bits | SecurityBit : bits;
        }
    }
}
