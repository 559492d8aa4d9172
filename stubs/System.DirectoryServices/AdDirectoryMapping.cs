// Stands in for the parts of Windows' System.DirectoryServices (ADSI) that Mono's copy lacks. build.sh compiles this
// class into a copy of Mono's own System.DirectoryServices.dll and points these places at it:
//   - serverless ADsPaths ("LDAP://rootDSE", "LDAP://CN=x,DC=garsavia,DC=test"), which ADSI sends to a domain
//     controller of the computer's domain, go to the AD stand-in (GARSAVIA_AD_HOST, GARSAVIA_AD_PORT), and the
//     rootDSE is read from the empty DN (Mono's own "rootDSE" works only after the entry's Name was read);
//   - values of binary (octet string) attributes such as objectGUID and objectSid come back as byte[], as ADSI gives
//     them, instead of text;
//   - DirectoryEntry.Guid and DirectoryEntry.NativeGuid answer from objectGUID (or entryUUID where there is none);
//   - DirectoryEntries.Add(name, schemaClassName) sets the new entry's objectClass (Mono dropped it), and a new entry
//     is added without the properties that have no value;
//   - values written through DirectoryEntry.CommitChanges may be numbers or booleans (ADSI takes them), not only text;
//   - DirectoryEntry.ObjectSecurity is the entry's nTSecurityDescriptor, written back by CommitChanges.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.DirectoryServices;
using Novell.Directory.Ldap;

namespace Garsavia
{
    public static class AdDirectoryMapping
    {
        private static readonly string[] BinaryAttributes =
        {
            "objectGUID", "objectSid", "nTSecurityDescriptor", "tokenGroups", "sIDHistory", "msExchMailboxGuid",
            "thumbnailPhoto", "userCertificate", "msDS-GenerationId"
        };

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        private static readonly ConditionalWeakTable<DirectoryEntry, ActiveDirectorySecurity> Security =
            new ConditionalWeakTable<DirectoryEntry, ActiveDirectorySecurity>();

        /// <summary>
        /// Gives a serverless ADsPath the stand-in domain controller as its server; any other path is kept.
        /// </summary>
        public static string ServerPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            var schemeEnd = path.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd <= 0) return path;
            var scheme = path.Substring(0, schemeEnd);
            if (!scheme.Equals("LDAP", StringComparison.OrdinalIgnoreCase) && !scheme.Equals("GC", StringComparison.OrdinalIgnoreCase)) return path;

            var rest = path.Substring(schemeEnd + 3);
            var slash = rest.IndexOf('/');
            var first = slash >= 0 ? rest.Substring(0, slash) : rest;
            var isRootDse = first.Equals("rootDSE", StringComparison.OrdinalIgnoreCase);
            var serverless = isRootDse || first.IndexOf('=') >= 0;
            var server = serverless
                ? Setting("GARSAVIA_AD_HOST", "dc01.garsavia.test") + ":" + Setting("GARSAVIA_AD_PORT", "389")
                : first;
            var dn = serverless ? rest : (slash >= 0 ? rest.Substring(slash + 1) : string.Empty);

            // Mono reads the rootDSE only from an empty distinguished name.
            if (dn.Equals("rootDSE", StringComparison.OrdinalIgnoreCase)) return "LDAP://" + server + "/";
            return serverless ? "LDAP://" + server + "/" + dn : path;
        }

        /// <summary>
        /// The values of an attribute as ADSI gives them: byte[] for binary attributes, text otherwise.
        /// </summary>
        public static object[] Values(LdapAttribute attribute)
        {
            var name = attribute.Name ?? string.Empty;
            var semicolon = name.IndexOf(';');
            var baseName = semicolon >= 0 ? name.Substring(0, semicolon) : name;
            var raw = attribute.ByteValueArray;
            var binary = Array.Exists(BinaryAttributes, a => a.Equals(baseName, StringComparison.OrdinalIgnoreCase));
            var values = new object[raw.Length];
            for (var i = 0; i < raw.Length; i++)
            {
                var bytes = new byte[raw[i].Length];
                Buffer.BlockCopy(raw[i], 0, bytes, 0, bytes.Length);
                if (!binary)
                {
                    try
                    {
                        values[i] = StrictUtf8.GetString(bytes);
                        continue;
                    }
                    catch (ArgumentException)
                    {
                    }
                }

                values[i] = bytes;
            }

            return values;
        }

        /// <summary>
        /// DirectoryEntry.Guid: the entry's objectGUID; for an entry that holds none (slapd gives objectGUID only to
        /// what was added with one) the GUID of its entryUUID, as the wldap32 stand-in reads it back.
        /// </summary>
        public static Guid EntryGuid(DirectoryEntry entry)
        {
            if (entry.Properties["objectGUID"].Value is byte[] bytes && bytes.Length == 16) return new Guid(bytes);
            entry.RefreshCache(new[] { "entryUUID" });
            return Guid.TryParse(entry.Properties["entryUUID"].Value as string, out var uuid) ? uuid : Guid.Empty;
        }

        /// <summary>DirectoryEntry.NativeGuid: the bytes of <see cref="EntryGuid" /> in hex, in storage order.</summary>
        public static string EntryNativeGuid(DirectoryEntry entry)
        {
            var guid = EntryGuid(entry);
            if (guid == Guid.Empty) return null;
            var text = new StringBuilder(32);
            foreach (var b in guid.ToByteArray()) text.Append(b.ToString("x2"));
            return text.ToString();
        }

        /// <summary>A value being written, as LDAP text (numbers in invariant form, booleans as TRUE/FALSE).</summary>
        public static string ToText(object value)
        {
            if (value == null || value is string) return (string)value;
            if (value is bool) return (bool)value ? "TRUE" : "FALSE";
            if (value is byte[]) throw new ArgumentException("Binary values cannot be written through this directory client.");
            var formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        /// <summary>A single-valued property being written: byte[] as binary, anything else as LDAP text.</summary>
        public static LdapAttribute Attribute(string name, object value)
        {
            var bytes = value as byte[];
            if (bytes == null) return new LdapAttribute(name, ToText(value));
            var signed = new sbyte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, signed, 0, bytes.Length);
            return new LdapAttribute(name, signed);
        }

        /// <summary>The values of a multi-valued property being written, as LDAP text.</summary>
        public static object[] ToTexts(object values)
        {
            var items = (object[])values;
            var texts = new string[items.Length];
            for (var i = 0; i < items.Length; i++) texts[i] = ToText(items[i]);
            return texts;
        }

        /// <summary>Gives an entry made by DirectoryEntries.Add its object class.</summary>
        public static void SetSchemaClass(DirectoryEntry entry, string schemaClassName)
        {
            if (!string.IsNullOrEmpty(schemaClassName)) entry.Properties["objectClass"].Value = schemaClassName;
        }

        /// <summary>DirectoryEntry.ObjectSecurity: the entry's security descriptor (nTSecurityDescriptor), read once.</summary>
        public static ActiveDirectorySecurity ObjectSecurity(DirectoryEntry entry)
        {
            return Security.GetValue(entry, e =>
            {
                var security = new ActiveDirectorySecurity();
                e.RefreshCache(new[] { "nTSecurityDescriptor" });
                if (e.Properties["nTSecurityDescriptor"].Value is byte[] descriptor) security.SetSecurityDescriptorBinaryForm(descriptor);
                return security;
            });
        }

        /// <summary>DirectoryEntry.CommitChanges: a security descriptor read through ObjectSecurity is written back.</summary>
        public static void CommitSecurity(DirectoryEntry entry)
        {
            if (Security.TryGetValue(entry, out var security))
                entry.Properties["nTSecurityDescriptor"].Value = security.GetSecurityDescriptorBinaryForm();
        }

        /// <summary>
        /// ActiveDirectorySecurity.RemoveAccessRule / RemoveAccess: takes the explicit entries of one identity and type out
        /// of the descriptor's DACL, all of them or (with <paramref name="rule" />) those exactly like the rule. Mono's own
        /// removal of object entries is not implemented.
        /// </summary>
        public static bool RemoveAccess(ActiveDirectorySecurity security, IdentityReference identity, AccessControlType type, ActiveDirectoryAccessRule rule)
        {
            var descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
            var sid = (SecurityIdentifier)identity.Translate(typeof(SecurityIdentifier));
            var qualifier = type == AccessControlType.Allow ? AceQualifier.AccessAllowed : AceQualifier.AccessDenied;
            var removed = false;
            for (var i = (descriptor.DiscretionaryAcl?.Count ?? 0) - 1; i >= 0; i--)
            {
                var ace = descriptor.DiscretionaryAcl[i] as QualifiedAce;
                if (ace == null || ace.IsInherited || ace.AceQualifier != qualifier || ace.SecurityIdentifier != sid) continue;
                if (rule != null && (ace.AccessMask != (int)rule.ActiveDirectoryRights || ace.InheritanceFlags != rule.InheritanceFlags ||
                                     ace.PropagationFlags != rule.PropagationFlags ||
                                     ((ace as ObjectAce)?.ObjectAceType ?? Guid.Empty) != rule.ObjectType)) continue;
                descriptor.DiscretionaryAcl.RemoveAce(i);
                removed = true;
            }

            if (removed)
            {
                var bytes = new byte[descriptor.BinaryLength];
                descriptor.GetBinaryForm(bytes, 0);
                security.SetSecurityDescriptorBinaryForm(bytes);
            }

            return removed;
        }

        /// <summary>The inheritance flags of an ActiveDirectorySecurityInheritance (Mono's rules left them out).</summary>
        public static InheritanceFlags InheritanceFlagsOf(ActiveDirectorySecurityInheritance inheritance)
        {
            return inheritance == ActiveDirectorySecurityInheritance.None ? InheritanceFlags.None : InheritanceFlags.ContainerInherit;
        }

        /// <summary>The propagation flags of an ActiveDirectorySecurityInheritance.</summary>
        public static PropagationFlags PropagationFlagsOf(ActiveDirectorySecurityInheritance inheritance)
        {
            switch (inheritance)
            {
                case ActiveDirectorySecurityInheritance.Descendents: return PropagationFlags.InheritOnly;
                case ActiveDirectorySecurityInheritance.SelfAndChildren: return PropagationFlags.NoPropagateInherit;
                case ActiveDirectorySecurityInheritance.Children: return PropagationFlags.InheritOnly | PropagationFlags.NoPropagateInherit;
                default: return PropagationFlags.None;
            }
        }

        public static bool RemoveAccessRule(ActiveDirectorySecurity security, ActiveDirectoryAccessRule rule)
        {
            return RemoveAccess(security, rule.IdentityReference, rule.AccessControlType, rule);
        }

        private static string Setting(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
