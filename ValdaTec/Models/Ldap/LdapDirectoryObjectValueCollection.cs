/*
 * Takes a snapshot of attribute values and offers count, positional access, enumeration and a
 * membership test. The test turns the searched object into bytes with Utilities.ObjectToBytes and
 * compares them with each value's raw bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Models.Ldap {
    public class LdapDirectoryObjectValueCollection : IEnumerable<ILdapDirectoryObjectAttributeValue> {
        private readonly IReadOnlyList<ILdapDirectoryObjectAttributeValue> values;

        public LdapDirectoryObjectValueCollection(IEnumerable<ILdapDirectoryObjectAttributeValue> values) {
            // ToArray enumerates the source once into a new array, so later changes to the source
            // sequence do not show up here.
            this.values = values.ToArray();
        }

        public int Count => values.Count;

        public ILdapDirectoryObjectAttributeValue this[int index] => values[index];

        public bool ContainsValue(object value) {
            byte[] searchForBytes = Utilities.ObjectToBytes(value);

            // Matches need identical byte sequences of equal length; an empty collection returns
            // false.
            return values.Any(x => x.RawValueBytes.SequenceEqual(searchForBytes));
        }

        public IEnumerator<ILdapDirectoryObjectAttributeValue> GetEnumerator() {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
