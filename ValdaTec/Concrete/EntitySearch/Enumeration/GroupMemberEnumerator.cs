/*
 * Collects a group's full membership by running the explicit-member and primary-group lookups on
 * two parallel tasks, waiting for both, and returning the combined list with case-insensitive
 * duplicates removed. Both tasks append to one shared list under a lock on that list.
 */
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    public class GroupMemberEnumerator : IGroupMemberEnumerator
    {
        private readonly IGroupExplicitMemberEnumerator explicitMemberEnumerator;
        private readonly IGroupPrimaryMemberEnumerator primaryMemberEnumerator;
        private readonly IActiveDirectoryServices adServices;
        private readonly ITaskFactory taskFactory;

        public GroupMemberEnumerator(IGroupExplicitMemberEnumerator explicitMemberEnumerator, IGroupPrimaryMemberEnumerator primaryMemberEnumerator, IActiveDirectoryServices adServices, ITaskFactory taskFactory)
        {
            this.explicitMemberEnumerator = explicitMemberEnumerator;
            this.primaryMemberEnumerator = primaryMemberEnumerator;
            this.adServices = adServices;
            this.taskFactory = taskFactory;
        }

        public IEnumerable<string> GetGroupMembers(string groupDn, IManualResetEvent cancelEvent, System.TimeSpan throttle)
        {
            List<string> results = new List<string>();

            var explicitTask = taskFactory.Run(() =>
            {
                var explicitResults = explicitMemberEnumerator.GetExplicitGroupMembers(groupDn, cancelEvent, throttle);
                lock (results)
                {
                    results.AddRange(explicitResults);
                }
            });

            var primaryTask = taskFactory.Run(() =>
            {
                // Objects whose primary group is this one are matched through primaryGroupID and
                // not through the member attribute, so the group's RID is looked up first.
                int groupRid = adServices.GetGroupRid(groupDn.EnsureNoProtocolPrefix());
                var primaryResults = primaryMemberEnumerator.GetPrimaryGroupMembers(groupRid, cancelEvent, throttle);
                lock (results)
                {
                    results.AddRange(primaryResults);
                }
            });

            // Both tasks write into results, so the list is read only after this wait.
            TaskHelpers.WhenAllTasksComplete(cancelEvent, new ITask[] { explicitTask, primaryTask });

            // Distinct with CurrentCultureIgnoreCase keeps the first of "CN=A,DC=x" and
            // "cn=a,dc=x"; the sequence is evaluated lazily when the caller enumerates it.
            return results.Distinct(System.StringComparer.CurrentCultureIgnoreCase);
        }
    }
}
