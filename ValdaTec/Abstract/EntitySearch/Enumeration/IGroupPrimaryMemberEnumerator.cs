/*
 * Yields the members whose primary group has the given RID, with a cancel event and a throttle
 * TimeSpan.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    public interface IGroupPrimaryMemberEnumerator
    {
        IEnumerable<string> GetPrimaryGroupMembers(int groupRid, IManualResetEvent cancelEvent, TimeSpan throttle);
    }
}
