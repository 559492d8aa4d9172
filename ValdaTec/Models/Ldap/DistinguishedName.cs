using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValdaTec.Models.Ldap
{
    /// <summary>
    /// Represents a distinguished name (DN) as an ordered list of relative distinguished names, leaf first.
    /// </summary>
    public class DistinguishedName : IReadOnlyList<RelativeDistinguishedName>
    {
        private readonly List<RelativeDistinguishedName> rdns;

        private DistinguishedName(IEnumerable<RelativeDistinguishedName> rdns)
        {
            this.rdns = rdns.ToList();
        }

        /// <param name="dn">Distinguished name, optionally prefixed with LDAP://[server/]. Values that need escaping are escaped.</param>
        public static DistinguishedName Create(string dn)
        {
            return new DistinguishedName(SplitDn(dn).Select(RelativeDistinguishedName.Create));
        }

        /// <param name="dn">Already escaped distinguished name, optionally prefixed with LDAP://[server/].</param>
        public static DistinguishedName CreateEscaped(string dn)
        {
            return new DistinguishedName(SplitDn(dn).Select(x => RelativeDistinguishedName.CreateEscaped(x)));
        }

        public static DistinguishedName CreateFromParentAndNewChild(DistinguishedName parent, RelativeDistinguishedName child)
        {
            return new DistinguishedName(new[] { child }.Concat(parent));
        }

        public RelativeDistinguishedName this[int index] => rdns[index];

        public int Count => rdns.Count;

        /// <summary>
        /// Gets the value of the leaf RDN (e.g. "Garsavia" for CN=Garsavia,CN=System,DC=corp,DC=com).
        /// </summary>
        public string Name => rdns.Count > 0 ? rdns[0].Value : string.Empty;

        /// <summary>
        /// Returns a new DN for a child of this DN.
        /// </summary>
        public DistinguishedName Append(string childRdn)
        {
            return Append(RelativeDistinguishedName.Create(childRdn));
        }

        public DistinguishedName Append(RelativeDistinguishedName childRdn)
        {
            return CreateFromParentAndNewChild(this, childRdn);
        }

        public DistinguishedName GetParentDn()
        {
            return new DistinguishedName(rdns.Skip(1));
        }

        public string GetParentDnString()
        {
            return GetParentDn().ToString();
        }

        /// <summary>
        /// Gets the trailing domain component RDNs (DC=...) of this DN.
        /// </summary>
        public IReadOnlyList<RelativeDistinguishedName> GetNamingContext()
        {
            var result = new List<RelativeDistinguishedName>();

            for (var i = rdns.Count - 1; i >= 0 && rdns[i].IsDomainComponent; i--)
            {
                result.Insert(0, rdns[i]);
            }

            return result;
        }

        /// <summary>
        /// Gets this DN without its naming context (the trailing DC components).
        /// </summary>
        public DistinguishedName GetDnRelativeToNamingContext()
        {
            return new DistinguishedName(rdns.Take(rdns.Count - GetNamingContext().Count));
        }

        public static implicit operator string(DistinguishedName dn)
        {
            return dn?.ToString();
        }

        public string ToAdsiString()
        {
            return "LDAP://" + ToString();
        }

        public override string ToString()
        {
            return string.Join(",", rdns.Select(x => x.ToString()));
        }

        public string ToDisplayString()
        {
            return string.Join(",", rdns.Select(x => RelativeDistinguishedName.UnEscapeRelativeDistinguishedNameForDisplayOnly(x.ToString())));
        }

        public override bool Equals(object obj)
        {
            return obj is DistinguishedName other && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return ToString().ToUpperInvariant().GetHashCode();
        }

        public IEnumerator<RelativeDistinguishedName> GetEnumerator()
        {
            return rdns.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static string TrimUnescaped(string rdn)
        {
            var text = rdn.TrimStart();
            var end = text.Length;
            while (end > 0 && text[end - 1] == ' ' && !(end > 1 && text[end - 2] == '\\'))
            {
                end--;
            }

            return text.Substring(0, end);
        }

        private static IEnumerable<string> SplitDn(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn))
            {
                yield break;
            }

            var text = dn.Trim();

            if (text.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring("LDAP://".Length);

                // Strip an optional server part: LDAP://server/CN=...
                var slash = text.IndexOf('/');
                var equals = text.IndexOf('=');
                if (slash >= 0 && (equals < 0 || slash < equals))
                {
                    text = text.Substring(slash + 1);
                }
            }

            var current = new StringBuilder();
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];

                if (c == '\\' && i + 1 < text.Length)
                {
                    current.Append(c);
                    current.Append(text[++i]);
                    continue;
                }

                if (c == ',' || c == ';')
                {
                    var part = TrimUnescaped(current.ToString());
                    if (part.Length > 0)
                    {
                        yield return part;
                    }

                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            var last = TrimUnescaped(current.ToString());
            if (last.Length > 0)
            {
                yield return last;
            }
        }
    }
}
