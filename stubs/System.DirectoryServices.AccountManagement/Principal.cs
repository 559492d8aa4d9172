// Stand-in for System.DirectoryServices.AccountManagement.Principal: an account (user or group) of a
// PrincipalContext. Saving a new principal in a domain adds the object under the context's container with what a
// domain controller gives a new account (objectSid from the domain's next RID, objectGUID, objectCategory,
// whenCreated); saving a found one writes the properties that were changed.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace System.DirectoryServices.AccountManagement
{
    public abstract class Principal : IDisposable
    {
        private readonly Dictionary<string, object> changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private string name;
        private string samAccountName;
        private string displayName;
        private string description;

        internal Principal(PrincipalContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public PrincipalContext Context { get; }

        public string Name
        {
            get => name;
            set => Change("cn", name = value, false);
        }

        public string SamAccountName
        {
            get => samAccountName;
            set => Change("sAMAccountName", samAccountName = value);
        }

        public string DisplayName
        {
            get => displayName;
            set => Change("displayName", displayName = value);
        }

        public string Description
        {
            get => description;
            set => Change("description", description = value);
        }

        public SecurityIdentifier Sid { get; private set; }

        public string DistinguishedName { get; private set; }

        internal bool IsNew => DistinguishedName == null;

        /// <summary>Attributes read when a principal is found.</summary>
        internal static readonly string[] LoadedAttributes =
        {
            "cn", "sAMAccountName", "displayName", "description", "objectSid", "groupType", "userAccountControl"
        };

        /// <summary>AD object class of the principal ("user", "group").</summary>
        internal abstract string ObjectClass { get; }

        /// <summary>Name of the schema class that is the objectCategory of new objects ("Person", "Group").</summary>
        internal abstract string CategoryName { get; }

        /// <summary>Filter part that selects objects of this principal type.</summary>
        internal abstract string TypeFilter { get; }

        public void Save()
        {
            Context.CheckNotDisposed();
            if (Context.ContextType != ContextType.Domain)
            {
                throw new InvalidOperationException("Principals can only be saved to a domain.");
            }

            if (IsNew)
            {
                Insert();
            }
            else
            {
                Update();
            }

            changes.Clear();
        }

        public void Dispose()
        {
        }

        public override string ToString() => Name ?? SamAccountName;

        internal virtual void Load(DirectoryObject found)
        {
            DistinguishedName = found.DistinguishedName;
            name = found.First("cn") as string;
            samAccountName = found.First("sAMAccountName") as string;
            displayName = found.First("displayName") as string;
            description = found.First("description") as string;
            Sid = found.First("objectSid") is byte[] sid ? new SecurityIdentifier(sid, 0) : null;
        }

        internal void LoadLocal(string accountName)
        {
            name = accountName;
            samAccountName = accountName;
        }

        internal void Change(string attribute, object value, bool write = true)
        {
            if (write || !IsNew) changes[attribute] = value;
        }

        /// <summary>Attributes a new object gets beyond the changed properties.</summary>
        internal virtual void AddNewObjectAttributes(IDictionary<string, object> attributes)
        {
        }

        /// <summary>Writes pending changes that are not plain attribute values (e.g. group members).</summary>
        internal virtual void WritePending(DirectoryEntry entry)
        {
        }

        internal static T FindByIdentity<T>(PrincipalContext context, IdentityType identityType, string identityValue, Func<PrincipalContext, T> create)
            where T : Principal
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (identityValue == null) throw new ArgumentNullException(nameof(identityValue));

            var principal = create(context);
            if (context.ContextType == ContextType.Machine)
            {
                var accountName = StripDomain(identityValue);
                if (principal is UserPrincipal && (identityType == IdentityType.SamAccountName || identityType == IdentityType.Name)
                    && context.LocalAccountExists(accountName))
                {
                    principal.LoadLocal(accountName);
                    return principal;
                }

                return null;
            }

            var found = context.Search("(&" + principal.TypeFilter + IdentityFilter(identityType, identityValue) + ")", LoadedAttributes);
            if (found.Count == 0) return null;
            if (found.Count > 1)
            {
                throw new InvalidOperationException("More than one principal matches " + identityType + " '" + identityValue + "'.");
            }

            principal.Load(found[0]);
            return principal;
        }

        private static string IdentityFilter(IdentityType identityType, string value)
        {
            switch (identityType)
            {
                case IdentityType.SamAccountName:
                    return "(sAMAccountName=" + EscapeFilter(StripDomain(value)) + ")";
                case IdentityType.Name:
                    return "(cn=" + EscapeFilter(value) + ")";
                case IdentityType.UserPrincipalName:
                    return "(userPrincipalName=" + EscapeFilter(value) + ")";
                case IdentityType.DistinguishedName:
                    return "(entryDN=" + EscapeFilter(value) + ")";
                case IdentityType.Sid:
                    var sid = new SecurityIdentifier(value);
                    var sidBytes = new byte[sid.BinaryLength];
                    sid.GetBinaryForm(sidBytes, 0);
                    return "(objectSid=" + EscapeBinary(sidBytes) + ")";
                case IdentityType.Guid:
                    return "(objectGUID=" + EscapeBinary(new Guid(value).ToByteArray()) + ")";
                default:
                    throw new ArgumentOutOfRangeException(nameof(identityType));
            }
        }

        private void Insert()
        {
            var cn = Name ?? SamAccountName ?? throw new InvalidOperationException("A new principal needs a Name or SamAccountName.");
            var parentDn = Context.CreationContainer;
            var sid = Context.AllocateSid();
            var sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);
            var configurationDn = "CN=Configuration," + DomainOf(parentDn);
            var now = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".0Z";

            var attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["cn"] = cn,
                ["objectSid"] = sidBytes,
                ["objectGUID"] = Guid.NewGuid().ToByteArray(),
                ["objectCategory"] = "CN=" + CategoryName + ",CN=Schema," + configurationDn,
                ["whenCreated"] = now,
                ["whenChanged"] = now
            };
            foreach (var change in changes.Where(c => c.Value != null)) attributes[change.Key] = change.Value;
            AddNewObjectAttributes(attributes);

            var rdn = "CN=" + EscapeRdn(cn);
            using (var parent = new DirectoryEntry(Context.Path(parentDn)))
            using (var entry = parent.Children.Add(rdn, ObjectClass))
            {
                foreach (var attribute in attributes)
                {
                    entry.Properties[attribute.Key].Value = attribute.Value;
                }

                entry.CommitChanges();
            }

            DistinguishedName = rdn + "," + parentDn;
            name = cn;
            Sid = sid;
            if (changes.Count > 0 || HasPending)
            {
                changes.Clear();
                Update();
            }
        }

        internal virtual bool HasPending => false;

        private void Update()
        {
            changes.Remove("cn");
            if (changes.Count == 0 && !HasPending) return;

            using (var entry = new DirectoryEntry(Context.Path(DistinguishedName)))
            {
                foreach (var change in changes)
                {
                    if (change.Value == null) entry.Properties[change.Key].Clear();
                    else entry.Properties[change.Key].Value = change.Value;
                }

                WritePending(entry);
                entry.Properties["whenChanged"].Value = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".0Z";
                entry.CommitChanges();
            }
        }

        private static string DomainOf(string dn)
        {
            var index = dn.IndexOf("DC=", StringComparison.OrdinalIgnoreCase);
            return index >= 0 ? dn.Substring(index) : dn;
        }

        private static string StripDomain(string accountName)
        {
            var backslash = accountName.IndexOf('\\');
            return backslash >= 0 ? accountName.Substring(backslash + 1) : accountName;
        }

        private static string EscapeFilter(string value)
        {
            var text = new StringBuilder();
            foreach (var c in value)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0') text.Append('\\').Append(((int)c).ToString("x2"));
                else text.Append(c);
            }

            return text.ToString();
        }

        private static string EscapeBinary(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => "\\" + b.ToString("x2")));
        }

        private static string EscapeRdn(string value)
        {
            var text = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (",+\"\\<>;=".IndexOf(c) >= 0 || (i == 0 && (c == '#' || c == ' ')) || (i == value.Length - 1 && c == ' '))
                {
                    text.Append('\\');
                }

                text.Append(c);
            }

            return text.ToString();
        }
    }
}
