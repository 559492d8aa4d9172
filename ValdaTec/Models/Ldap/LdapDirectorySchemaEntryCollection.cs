/*
 * Holds schema entries sorted by attribute name and finds them by position or by name. The
 * constructor builds the sorted array first and then a case-insensitive dictionary from it, so
 * both views share the same entry objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Models.Ldap {
    public class LdapDirectorySchemaEntryCollection : IEnumerable<LdapDirectorySchemaEntry> {
        private readonly IReadOnlyDictionary<string, LdapDirectorySchemaEntry> entryDict;
        private readonly IReadOnlyList<LdapDirectorySchemaEntry> entries;

        public LdapDirectorySchemaEntryCollection(IEnumerable<LdapDirectorySchemaEntry> entries) {
            // Sorting makes positional indexing and enumeration follow attribute-name order, using
            // the default string comparison.
            this.entries = entries.OrderBy(x => x.LdapAttributeName).ToArray();

            Dictionary<string, LdapDirectorySchemaEntry> tempDict = new Dictionary<string, LdapDirectorySchemaEntry>(StringComparer.InvariantCultureIgnoreCase);
            foreach (LdapDirectorySchemaEntry e in this.entries) {
                // Add throws on duplicate keys, so names differing only in case, such as "cn" and
                // "CN", make the constructor fail.
                tempDict.Add(e.LdapAttributeName, e);
            }
            this.entryDict = tempDict;
        }

        public int Count => entries.Count;

        public LdapDirectorySchemaEntry this[int index] => entries[index];

        public LdapDirectorySchemaEntry this[string ldapAttributeName] {
            get {
                // An unknown name returns null instead of throwing; a null name makes TryGetValue
                // throw ArgumentNullException.
                if (entryDict.TryGetValue(ldapAttributeName, out LdapDirectorySchemaEntry result)) {
                    return result;
                } else return null;
            }
        }

        public IEnumerator<LdapDirectorySchemaEntry> GetEnumerator() {
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
