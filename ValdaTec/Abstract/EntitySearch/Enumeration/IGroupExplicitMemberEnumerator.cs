/*
 * Yields the explicit members of a group, given its DN, with a cancel event and a throttle
 * TimeSpan.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Abstract.EntitySearch.Enumeration
{
    public interface IGroupExplicitMemberEnumerator
    {
        IEnumerable<string> GetExplicitGroupMembers(string groupDn, IManualResetEvent cancelEvent, TimeSpan throttle);
    }
}
