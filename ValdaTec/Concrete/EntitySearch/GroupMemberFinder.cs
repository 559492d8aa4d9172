/*
 * Decides whether a user account belongs, directly or through nested groups, to any group listed
 * in a monitoring policy. The user is found by sAMAccountName or userPrincipalName. Their primary
 * group is checked first, then each group from the search result; unless recursive checks are
 * disabled, each group's parents are also walked upward through memberOf. One set of lowercased
 * DNs is shared across all these steps so no group is checked twice and membership cycles end. A
 * group not listed in the policy is handed to the container finder when recursion is enabled, and
 * the whole lookup is timed and logged.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.EntitySearch;
using MonitoringPolicy = ValdaTec.Models.DataStorage.ActiveDirectory.Settings.SelmeRioSharedSettingsV5.MonitoringPolicy;

namespace ValdaTec.Concrete.EntitySearch
{
    public class GroupMemberFinder : IGroupMemberFinder
    {
        private readonly IActiveDirectoryServices adServices;
        private readonly ILoggerService loggerService;
        private readonly IDirectoryEntryFactory entryFactory;
        private readonly IAdSearchQueryProvider searchQueryProvider;
        /// <summary>
        /// A new stopwatch is taken from this factory on each call to IsUserMemberOfAnyGroup, so
        /// the logged elapsed time covers only that call.
        /// </summary>
        private readonly Func<IStopwatch> stopwatchFactory;
        private readonly IContainerMemberFinder containerMemberFinder;
        /// <summary>
        /// Used only when a domain name is given; otherwise adServices itself supplies the naming
        /// context, domain name and domain RID.
        /// </summary>
        private readonly Func<string, IDomainInfo> domainInfoFactory;

        public GroupMemberFinder(ILoggerService loggerService, IDirectoryEntryFactory entryFactory, IActiveDirectoryServices adServices, IAdSearchQueryProvider searchQueryProvider, Func<IStopwatch> stopwatchFactory, IContainerMemberFinder containerMemberFinder, Func<string, IDomainInfo> domainInfoFactory)
        {
            this.loggerService = loggerService;
            this.entryFactory = entryFactory;
            this.adServices = adServices;
            this.searchQueryProvider = searchQueryProvider;
            this.stopwatchFactory = stopwatchFactory;
            this.containerMemberFinder = containerMemberFinder;
            this.domainInfoFactory = domainInfoFactory;
        }

        public MemberInLogicalGroupResult IsUserMemberOfAnyGroup(string domain, string username, MonitoringPolicy policy)
        {
            var stopwatch = stopwatchFactory();
            var result = stopwatch.ExecuteTimed(() =>
            {
                // A null, empty or whitespace-only domain means the domain that adServices already
                // describes.
                IDomainInfo domainInfo = string.IsNullOrWhiteSpace(domain) ? adServices : domainInfoFactory(domain);
                return IsUserMemberOfAnyGroupInternal(domainInfo.DefaultNamingContext.Value, domainInfo.DomainName.Value, domainInfo.DomainRid.Value, username, policy);
            });
            loggerService.Debug($"{nameof(IsUserMemberOfAnyGroup)} took {stopwatch.GetElapsedText()}");
            return result;
        }

        private MemberInLogicalGroupResult IsUserMemberOfAnyGroupInternal(string domainNamingContext, string domainName, string domainRid, string userName, MonitoringPolicy policy)
        {
            loggerService.Trace("Enter " + GetType().Name + ".IsUserMemberOfAnyGroupInternal");

            // Shared with IsUpstreamGroupMonitored. DNs are stored lowercased, so Add returning
            // false means a group was already checked under any casing and is skipped.
            HashSet<string> checkedGroupDns = new HashSet<string>();

            // Stays "not found" if the callback never runs or the search reports an error, because
            // the error callback only logs.
            MemberInLogicalGroupResult result = new MemberInLogicalGroupResult();

            // Escaping keeps characters such as '*' or ')' in the name from changing the structure
            // of the filter below.
            string escapedUserName = EscapeLdapFilterValue(userName);
            adServices.FindOne(domainNamingContext, "(&(objectClass=user)(|(sAMAccountName=" + escapedUserName + ")(userPrincipalName=" + escapedUserName + ")))", SearchScope.Subtree, Utilities.GetCommonUserLdapPropNames(), (sr) =>
            {
                // The primary group is rebuilt from its numeric id because Active Directory does
                // not list it in the user's memberOf. A value of 0 or less skips straight to the
                // member groups.
                int primaryGroupId = searchQueryProvider.GetPrimaryGroupId(sr, 0);
                if (primaryGroupId > 0)
                {
                    // For example, a domainRid of "A-B-C" and a primary group id of 513 give
                    // "S-1-5-21-A-B-C-513".
                    string sid = string.Format("{0}{1}-{2}", "S-1-5-21-", domainRid, primaryGroupId);
                    string dn = GetPrimaryGroupDn(domainName, sid);
                    if (!string.IsNullOrWhiteSpace(dn))
                    {
                        if (checkedGroupDns.Add(dn.ToLower()))
                        {
                            result = IsGroupMonitored(dn, policy);
                            if (result.Found)
                            {
                                // Returning leaves only the callback, skipping the member-group
                                // loop; the outer method then returns this found result.
                                return;
                            }

                            if (!policy.MonitoredUsers.DisableRecursiveChecks)
                            {
                                result = IsUpstreamGroupMonitored(dn, policy, checkedGroupDns);
                                if (result.Found)
                                {
                                    return;
                                }
                            }
                        }
                    }
                }
                else
                {
                    loggerService.Info("Primary Group ID of account " + userName + " is 0");
                }

                // Reached when the primary group gave no match. If no group matches, result keeps
                // whatever the last check returned.
                string[] groupDns = searchQueryProvider.GetMemberGroups(sr).ToArray();
                if (groupDns.Length == 0)
                {
                    loggerService.Debug("Account " + userName + " has no member groups.");
                }

                foreach (string groupDn in groupDns)
                {
                    // The primary group and any parents already walked are in the set, so they are
                    // not checked again here.
                    if (checkedGroupDns.Add(groupDn.ToLower()))
                    {
                        result = IsGroupMonitored(groupDn, policy);
                        if (result.Found)
                        {
                            break;
                        }

                        if (!policy.MonitoredUsers.DisableRecursiveChecks)
                        {
                            result = IsUpstreamGroupMonitored(groupDn, policy, checkedGroupDns);
                            if (result.Found)
                            {
                                break;
                            }
                        }
                    }
                }
            }, (err) =>
            {
                // Search failures are only logged, so the caller gets the not-found result set
                // earlier rather than an exception.
                loggerService.Error(err, $"Unable to check for membership in a monitored groups for user '{userName}': " + err.Message);
            });

            return result;
        }

        /// <summary>
        /// Escapes the LDAP filter special characters as backslash plus two hex digits, following
        /// RFC 4515. For example, "a*(b)" becomes "a\2a\28b\29". Null or empty input is returned
        /// unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }

            return escaped.ToString();
        }

        private string GetPrimaryGroupDn(string domainName, string sid)
        {
            return adServices.GetDn(domainName, sid);
        }

        /// <summary>
        /// Depth-first walk up the memberOf chain, returning as soon as any ancestor is monitored.
        /// Recursion ends when a group has no memberOf or when all its parents are already in
        /// checkedGroupDns.
        /// </summary>
        private MemberInLogicalGroupResult IsUpstreamGroupMonitored(string groupDn, MonitoringPolicy policy, HashSet<string> checkedGroupDns)
        {
            MemberInLogicalGroupResult result = new MemberInLogicalGroupResult();

            try
            {
                // The entry is disposed when the block ends, including on early returns from
                // inside the loop.
                using (var group = entryFactory.Create(groupDn.EnsureProtocolPrefix()))
                {
                    // memberOf comes back as a single string when there is one parent and as an
                    // object array when there are several, so both forms are handled.
                    object memberOfMaybeCollection = group.Properties["memberOf"];
                    if (memberOfMaybeCollection != null)
                    {
                        if (memberOfMaybeCollection is string)
                        {
                            string parentGroupDn = memberOfMaybeCollection.ToString();
                            if (checkedGroupDns.Add(parentGroupDn.ToLower()))
                            {
                                result = IsGroupMonitored(parentGroupDn, policy);
                                if (result.Found)
                                {
                                    return result;
                                }

                                // The recursion itself does not check DisableRecursiveChecks; both
                                // callers only enter this method when recursion is enabled.
                                result = IsUpstreamGroupMonitored(parentGroupDn, policy, checkedGroupDns);
                                if (result.Found)
                                {
                                    return result;
                                }
                            }
                        }
                        else
                        {
                            // Any non-string value is assumed to be an object array; another type
                            // would throw and end up in the catch below.
                            foreach (object memberOf in (object[]) memberOfMaybeCollection)
                            {
                                string parentGroupDn = memberOf.ToString();
                                if (checkedGroupDns.Add(parentGroupDn.ToLower()))
                                {
                                    result = IsGroupMonitored(parentGroupDn, policy);
                                    if (result.Found)
                                    {
                                        return result;
                                    }

                                    result = IsUpstreamGroupMonitored(parentGroupDn, policy, checkedGroupDns);
                                    if (result.Found)
                                    {
                                        return result;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown. The method then returns the result from the
                // last parent checked, which is not-found unless a match had already returned.
                loggerService.Error(ex, $"Unable to get memberOf attributes for group '{groupDn}': {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Treats a group as monitored if its DN equals the DN of any policy group, or, with
        /// recursion enabled, if the container finder reports a match for it.
        /// </summary>
        private MemberInLogicalGroupResult IsGroupMonitored(string groupDn, MonitoringPolicy policy)
        {
            ActiveDirectoryPath existingGroup =
                policy.MonitoredUsers.Groups.FirstOrDefault(x => string.Equals(adServices.GetDn(x.NativeGuid).EnsureNoProtocolPrefix(), groupDn.EnsureNoProtocolPrefix(), StringComparison.CurrentCultureIgnoreCase));

            if (existingGroup != null)
            {
                return new MemberInLogicalGroupResult { Found = true, NativeGuid = existingGroup.NativeGuid };
            }

            // When recursive checks are disabled, an unlisted group is simply not found. Otherwise
            // the container finder decides, and its result is passed back as is.
            return policy.MonitoredUsers.DisableRecursiveChecks ? new MemberInLogicalGroupResult() : containerMemberFinder.IsUserMemberOfAnyContainer(groupDn, policy);
        }
    }
}
