/*
 * Treats two ActiveDirectoryUser objects as equal when their NativeGuid strings match under
 * ordinal comparison, and hashes that same string so hashed collections agree.
 */
using ValdaTec.Models.EntitySearch;
using System;
using System.Collections.Generic;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    public class ActiveDirectoryUserEqualityComparer : IEqualityComparer<ActiveDirectoryUser>
    {
        public bool Equals(ActiveDirectoryUser x, ActiveDirectoryUser y)
        {
            return String.Equals(x.NativeGuid, y.NativeGuid);
        }

        public int GetHashCode(ActiveDirectoryUser obj)
        {
            return obj.NativeGuid.GetHashCode();
        }
    }
}
