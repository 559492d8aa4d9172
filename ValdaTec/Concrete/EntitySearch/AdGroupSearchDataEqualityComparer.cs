/*
 * Compares AdGroupSearchData items by distinguished name alone, ignoring case under the current
 * culture, so items that differ only in RID count as duplicates in hash sets.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Concrete.EntitySearch
{
	public class AdGroupSearchDataEqualityComparer : IEqualityComparer<AdGroupSearchData>
	{
		public bool Equals(AdGroupSearchData x, AdGroupSearchData y)
		{
			return string.Equals(x?.DistinguishedName, y?.DistinguishedName, StringComparison.CurrentCultureIgnoreCase);
		}

		public int GetHashCode(AdGroupSearchData obj)
		{
			return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.DistinguishedName);
		}
	}
}
