/*
 * Wraps one named search statistic as either a numeric or a text value, returning 0 or an empty
 * string from whichever accessor does not match IsNumeric, or when the value is null.
 */
using System;

namespace ValdaTec.Models.Ldap
{
	public class LdapSearchStatsProperty
	{
		private readonly object value;
		public LdapSearchStatsProperty(string name, object value, bool isNumeric)
		{
			Name = name;
			this.value = value;
			IsNumeric = isNumeric;
		}
		
		public string Name { get; }
		public bool IsNumeric { get; }
		public uint NumericValue => (uint)(value == null ? 0 : (IsNumeric ? (uint)value : 0));
		public string StringValue => IsNumeric ? String.Empty : value?.ToString() ?? String.Empty;

		public override string ToString()
		{
			return value?.ToString() ?? string.Empty;
		}
	}
}
