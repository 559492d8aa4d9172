// Stand-in for System.DirectoryServices.AccountManagement.UserPrincipal: a user account of the domain (objectClass
// user, not computer) or of this computer; the account options are bits of AD's userAccountControl.
using System.Collections.Generic;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal : Principal
    {
        private const int AccountDisabled = 0x2;
        private const int PasswordNotRequiredBit = 0x20;
        private const int NormalAccount = 0x200;
        private const int DontExpirePassword = 0x10000;

        private int? userAccountControl;

        public UserPrincipal(PrincipalContext context) : base(context)
        {
        }

        public bool? Enabled
        {
            get => userAccountControl.HasValue ? (userAccountControl.Value & AccountDisabled) == 0 : (bool?)null;
            set => SetFlag(AccountDisabled, value.HasValue && !value.Value);
        }

        public bool PasswordNotRequired
        {
            get => ((userAccountControl ?? 0) & PasswordNotRequiredBit) != 0;
            set => SetFlag(PasswordNotRequiredBit, value);
        }

        public bool PasswordNeverExpires
        {
            get => ((userAccountControl ?? 0) & DontExpirePassword) != 0;
            set => SetFlag(DontExpirePassword, value);
        }

        internal override string ObjectClass => "user";

        internal override string CategoryName => "Person";

        internal override string TypeFilter => "(objectClass=user)(!(objectClass=computer))";

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return FindByIdentity(context, identityType, identityValue, c => new UserPrincipal(c));
        }

        internal override void Load(DirectoryObject found)
        {
            base.Load(found);
            userAccountControl = found.Integer("userAccountControl");
        }

        internal override void AddNewObjectAttributes(IDictionary<string, object> attributes)
        {
            // A new account is disabled until it is enabled, as a domain controller creates it.
            attributes["userAccountControl"] = userAccountControl ?? (NormalAccount | AccountDisabled);
            attributes["primaryGroupID"] = 513;
            attributes["pwdLastSet"] = 0;
        }

        private void SetFlag(int flag, bool on)
        {
            var value = userAccountControl ?? (NormalAccount | AccountDisabled);
            userAccountControl = on ? value | flag : value & ~flag;
            Change("userAccountControl", userAccountControl.Value);
        }
    }
}
