/*
 * Reads every value of a group's member attribute in ranges of 999 values per query, following
 * LDAP ranged retrieval. Each pass runs a Base-scope search on the group object itself that asks
 * for "member;range=index-end". It collects string values from any returned property whose name
 * starts with "member;". The loop stops when a pass adds nothing or the error callback runs; an
 * end-of-data error is expected and not logged.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models.ActiveDirectory;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    public class GroupExplicitMemberEnumerator : IGroupExplicitMemberEnumerator
    {
        private readonly IActiveDirectoryServices adServices;
        private readonly ILoggerService loggerService;

        public GroupExplicitMemberEnumerator(IActiveDirectoryServices adServices, ILoggerService loggerService)
        {
            this.adServices = adServices;
            this.loggerService = loggerService;
        }

        public IEnumerable<string> GetExplicitGroupMembers(string groupDn, IManualResetEvent cancelEvent, TimeSpan throttle)
        {
            // The search uses the DN without a protocol prefix, while the log message keeps the DN
            // as passed in.
            string bareGroupDn = groupDn.EnsureNoProtocolPrefix();
            List<string> members = new List<string>();
            int index = 0;
            bool done = false;
            while (!done)
            {
                // index 0 gives end 998, so the first request is "member;range=0-998" (999
                // values); the next pass asks for 999-1997.
                int end = index + 999 - 1;
                int originalCount = members.Count;
                adServices.FindAll(bareGroupDn, "(objectClass=*)", SearchScope.Base, new[] { $"member;range={index}-{end}" }, cancelEvent, throttle, (sr) =>
                {
                    // The server names the returned property after the range it actually served,
                    // e.g. with a "-*" end on the last chunk, so the match is by prefix rather
                    // than by the requested name.
                    var memberProps = sr.GetPropertyNames().Where(x => x.StartsWith("member;"));
                    foreach (string memberProp in memberProps)
                    {
                        IResultPropertyValueCollection rpvc = sr.GetPropertyValues(memberProp);
                        for (int i = 0; i < rpvc.Count; i++)
                        {
                            // Values that are not strings are skipped.
                            if (rpvc[i] is string dn)
                            {
                                members.Add(dn);
                            }
                        }
                    }
                }, (ex) =>
                {
                    if (ex.GetAdAccessErrorReason() != AdObjectAccessErrorReason.EndOfDataReached)
                    {
                        loggerService.Error(ex, $"Error getting group users for {groupDn} : {ex.Message}");
                    }
                    done = true;
                });
                index += 999; // Documentation says to exclude the extra element and then add one to the upper bound to get the actual exclusive value.
                // Comparing with the count before the pass stops the loop for an empty group and
                // on the pass after the last chunk.
                done = done || originalCount == members.Count;
            }

            return members;
        }
    }
}
