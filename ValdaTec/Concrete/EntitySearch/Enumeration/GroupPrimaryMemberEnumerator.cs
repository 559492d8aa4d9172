/*
 * Finds objects whose primaryGroupID equals the given group RID with a subtree search and returns
 * the path of each result whose kind is recognised. Only objectGUID and objectClass are requested
 * for each result. Errors are logged unless the reason is DoesNotExist, and the paths gathered so
 * far are returned either way.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    public class GroupPrimaryMemberEnumerator : IGroupPrimaryMemberEnumerator
    {
        private readonly IActiveDirectoryServices adServices;
        private readonly ILoggerService loggerService;
        private readonly IAdSearchQueryProvider searchQueryProvider;

        public GroupPrimaryMemberEnumerator(IActiveDirectoryServices adServices, ILoggerService loggerService, IAdSearchQueryProvider searchQueryProvider)
        {
            this.adServices = adServices;
            this.loggerService = loggerService;
            this.searchQueryProvider = searchQueryProvider;
        }

        public IEnumerable<string> GetPrimaryGroupMembers(int groupRid, IManualResetEvent cancelEvent, System.TimeSpan throttle)
        {
            List<string> results = new List<string>();

            // No search base is passed; the root comes from this overload of FindAll.
            adServices.FindAll($"(primaryGroupID={groupRid})", SearchScope.Subtree, new[] { "objectGUID", "objectClass" }, cancelEvent, throttle, (sr) =>
            {
                ObjectKind kind = searchQueryProvider.GetObjectKind(sr);
                // Results that GetObjectKind cannot classify are left out.
                if (kind != ObjectKind.Unknown)
                {
                    results.Add(sr.Path);
                }
            }, (err) =>
            {
                // A DoesNotExist reason is treated as an empty result and not logged.
                if (err.GetAdAccessErrorReason() != AdObjectAccessErrorReason.DoesNotExist)
                {
                    loggerService.Error(err, $"Error getting group members for {groupRid} : {err.Message}");
                }
            });

            return results;
        }
    }
}
