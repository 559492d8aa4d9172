/*
 * Describes one attribute of a directory entry: a display name, its LDAP attribute name, optional
 * range bounds for a partial read, a final-range flag, and its values. The short constructor
 * serves unranged attributes, and Value and IsPartial are computed from the stored fields.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Models.Ldap
{
	public class LdapDirectoryObjectAttribute
	{
		public LdapDirectoryObjectAttribute(
			string                                    name,
			string                                    ldapAttributeName,
			int?                                      rangeBegin,
			int?                                      rangeEnd,
			bool                                      finalRange,
			IEnumerable<ILdapDirectoryObjectAttributeValue> values)
		{
			Name             = name;
			LdapAttributeName = ldapAttributeName;
			RangeBegin        = rangeBegin;
			RangeEnd          = rangeEnd;
			FinalRange        = finalRange;
			Values            = new LdapDirectoryObjectValueCollection(values);
		}

		/// <summary>
		/// Uses the LDAP name as Name too, leaves both bounds null and FinalRange false, so
		/// IsPartial is false.
		/// </summary>
		public LdapDirectoryObjectAttribute(
			string ldapAttributeName,
			IEnumerable<ILdapDirectoryObjectAttributeValue> values)
			: this(ldapAttributeName, ldapAttributeName, null, null, false, values)
		{
		}

		public string                                 Name              { get; }
		public string                                 LdapAttributeName { get; }
		public int?                                   RangeBegin        { get; }
		public int?                                   RangeEnd          { get; }
		public bool                                   FinalRange        { get; }
		public LdapDirectoryObjectValueCollection      Values            { get; }
		/// <summary>
		/// First value, or null when the collection is empty.
		/// </summary>
		public ILdapDirectoryObjectAttributeValue      Value             => Values.FirstOrDefault();
		/// <summary>
		/// Needs both bounds; one bound alone, or FinalRange by itself, does not make the attribute
		/// partial.
		/// </summary>
		public bool                                   IsPartial         => RangeBegin.HasValue && RangeEnd.HasValue;
	}
}
