using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Models.Ldap
{
    /// <summary>
    /// The attributes of a directory object, looked up by LDAP attribute name (case-insensitive).
    /// </summary>
    public class LdapDirectoryObjectAttributeCollection : IEnumerable<LdapDirectoryObjectAttribute>
    {
        private readonly IReadOnlyList<LdapDirectoryObjectAttribute> attributes;
        private readonly Dictionary<string, LdapDirectoryObjectAttribute> attributesByName;

        public LdapDirectoryObjectAttributeCollection(IEnumerable<LdapDirectoryObjectAttribute> attributes)
        {
            this.attributes = (attributes ?? Enumerable.Empty<LdapDirectoryObjectAttribute>()).ToArray();

            attributesByName = new Dictionary<string, LdapDirectoryObjectAttribute>(StringComparer.OrdinalIgnoreCase);
            foreach (LdapDirectoryObjectAttribute attribute in this.attributes)
            {
                if (!attributesByName.ContainsKey(attribute.LdapAttributeName))
                {
                    attributesByName.Add(attribute.LdapAttributeName, attribute);
                }
            }
        }

        public int Count => attributes.Count;

        public LdapDirectoryObjectAttribute this[int index] => attributes[index];

        /// <summary>
        /// Returns the attribute with the given LDAP name, or null when the object does not have it.
        /// </summary>
        public LdapDirectoryObjectAttribute this[string ldapAttributeName]
        {
            get
            {
                if (ldapAttributeName != null && attributesByName.TryGetValue(ldapAttributeName, out LdapDirectoryObjectAttribute attribute))
                {
                    return attribute;
                }

                return null;
            }
        }

        /// <summary>
        /// True when at least one attribute holds only a range of its values (ranged retrieval).
        /// </summary>
        public bool HasPartialAttributes => attributes.Any(x => x.IsPartial);

        /// <summary>
        /// Joins the ranges of ranged attributes (e.g. 'member;range=0-1499' and 'member;range=1500-*') into single
        /// attributes holding all values. Attributes without ranges are kept as they are.
        /// </summary>
        public static IEnumerable<LdapDirectoryObjectAttribute> JoinRangedAttributes(IEnumerable<LdapDirectoryObjectAttribute> attributes)
        {
            List<LdapDirectoryObjectAttribute> result = new List<LdapDirectoryObjectAttribute>();

            foreach (IGrouping<string, LdapDirectoryObjectAttribute> group in attributes.GroupBy(x => x.LdapAttributeName, StringComparer.OrdinalIgnoreCase))
            {
                LdapDirectoryObjectAttribute[] ranges = group.Where(x => x.RangeBegin.HasValue).OrderBy(x => x.RangeBegin.Value).ToArray();

                if (ranges.Length == 0)
                {
                    result.Add(group.First());
                    continue;
                }

                IEnumerable<ILdapDirectoryObjectAttributeValue> values = group
                    .Where(x => !x.RangeBegin.HasValue)
                    .Concat(ranges)
                    .SelectMany(x => x.Values);

                result.Add(new LdapDirectoryObjectAttribute(group.Key, values));
            }

            return result;
        }

        public IEnumerator<LdapDirectoryObjectAttribute> GetEnumerator()
        {
            return attributes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
