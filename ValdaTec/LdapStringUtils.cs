using System;

namespace ValdaTec
{
    /// <summary>
    /// Normalizes distinguished names and ADsPaths (LDAP://[server/]dn).
    /// </summary>
    public static class LdapStringUtils
    {
        private const string LdapProtocolPrefix = "LDAP://";
        private const string GlobalCatalogProtocolPrefix = "GC://";

        /// <summary>
        /// Removes the 'LDAP://' (or 'GC://') prefix and any server part ('LDAP://server/') from an ADsPath, leaving the
        /// plain distinguished name.
        /// </summary>
        public static string EnsureDnDoesNotHaveProtocol(this string dn)
        {
            if (string.IsNullOrEmpty(dn))
            {
                return dn;
            }

            string result = dn.Trim();
            string prefix = null;
            if (result.StartsWith(LdapProtocolPrefix, StringComparison.OrdinalIgnoreCase)) prefix = LdapProtocolPrefix;
            else if (result.StartsWith(GlobalCatalogProtocolPrefix, StringComparison.OrdinalIgnoreCase)) prefix = GlobalCatalogProtocolPrefix;

            if (prefix == null)
            {
                return result;
            }

            result = result.Substring(prefix.Length);

            // A server part ends with '/' before the first '=' of the distinguished name.
            int slashIndex = result.IndexOf('/');
            int equalsIndex = result.IndexOf('=');
            if (slashIndex >= 0 && (equalsIndex < 0 || slashIndex < equalsIndex))
            {
                result = result.Substring(slashIndex + 1);
            }

            return result;
        }

        /// <summary>
        /// Prefixes a distinguished name with 'LDAP://' unless it already has a protocol.
        /// </summary>
        public static string EnsureDnHasLdapProtocol(this string dn)
        {
            if (dn == null)
            {
                return LdapProtocolPrefix;
            }

            string trimmed = dn.Trim();
            if (trimmed.StartsWith(LdapProtocolPrefix, StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith(GlobalCatalogProtocolPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }

            return LdapProtocolPrefix + trimmed;
        }

        /// <summary>
        /// Prefixes a relative distinguished name with the given name type (e.g. 'DC', 'CN', 'OU') unless it already
        /// starts with a name type: 'contoso' becomes 'DC=contoso', 'OU=Sales' is kept.
        /// </summary>
        public static string EnsureRdnHasNameType(this string rdn, string nameType)
        {
            if (rdn == null)
            {
                return null;
            }

            return HasNameType(rdn) ? rdn : nameType + "=" + rdn;
        }

        internal static bool HasNameType(string rdn)
        {
            int equalsIndex = rdn.IndexOf('=');
            if (equalsIndex <= 0)
            {
                return false;
            }

            string type = rdn.Substring(0, equalsIndex).Trim();
            if (type.Length == 0)
            {
                return false;
            }

            // An attribute type is a name (letter, then letters, digits or hyphens) or an OID (digits and dots).
            if (char.IsLetter(type[0]))
            {
                foreach (char c in type)
                {
                    if (!char.IsLetterOrDigit(c) && c != '-') return false;
                }

                return true;
            }

            foreach (char c in type)
            {
                if (!char.IsDigit(c) && c != '.') return false;
            }

            return true;
        }
    }
}
