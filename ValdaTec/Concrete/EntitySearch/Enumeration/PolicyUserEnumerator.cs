/*
 * Enumerates directory user accounts and works out, for each one, which enabled monitoring policy
 * applies and whether the account sits in a privileged group. The public entry point blocks
 * concurrent runs and loads the stored monitored-user and compromise records. It then builds
 * in-memory maps from container, OU and group distinguished names (and group RIDs) to ordered
 * policy lists, plus sets of privileged group DNs and RIDs. A paged search over person objects
 * resolves each eligible user's policy from explicit assignment, parent containers, memberOf
 * groups and primary group, and hands the result to a callback. The maps are filled in a fixed
 * order because later steps read earlier maps. Between steps a 1 ms sleep throttles directory load
 * unless NoThrottle is set.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using static ValdaTec.Constants;
using ValdaTec.Extensions;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Entity;
using ValdaTec.Models.EntitySearch;
using ValdaTec.Models.EntitySearch.Enumeration;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.Ldap.Filters;
using ValdaTec.Models.Logging.Automation;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
    public class PolicyUserEnumerator : IPolicyUserEnumerator
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IActiveDirectoryUserLoader userLoader;
        private readonly ILoggerService loggerService;
        /// <summary>
        /// Each timed step asks this factory for a new stopwatch, so timings from separate steps do
        /// not share state.
        /// </summary>
        private readonly Func<IStopwatch> stopwatchFactory;

        /// <summary>
        /// When true, skips the 1 ms sleeps in ThrottleIfNeededAndCheckForCancel and the periodic
        /// sleep in AddAllGroupMembersToMap; cancellation checks still run.
        /// </summary>
        public bool NoThrottle { get; set; }

        public PolicyUserEnumerator(
            IAdDataAccessProvider adDataAccessProvider,
            IActiveDirectoryUserLoader userLoader,
            ILoggerService loggerService,
            Func<IStopwatch> stopwatchFactory)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.userLoader = userLoader;
            this.loggerService = loggerService;
            this.stopwatchFactory = stopwatchFactory;
        }

        /// <summary>
        /// Raised once per record read while loading stored compromise and monitored-user records,
        /// with a running count in the message.
        /// </summary>
        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;
        /// <summary>
        /// Raised only the first time a DN is added to groupMap or explicitPolicyUsers; adding a
        /// further policy to an already mapped DN raises nothing.
        /// </summary>
        public event EventHandler<ObjectMappedEventArgs> ObjectMapped;

        /// <summary>
        /// Guarded by syncObj; while true, a second call to DiscoverAllEligibleDomainUsers on this
        /// instance returns at once without enumerating.
        /// </summary>
        private bool isEnumerating = false;
        private readonly object syncObj = new object();
        /// <summary>
        /// Maps the DN of each user named directly in a policy to its policies in the order the
        /// policies were enumerated; this list is neither sorted nor de-duplicated.
        /// </summary>
        private readonly Dictionary<string, List<SelmeRioSharedSettingsV5.MonitoringPolicy>> explicitPolicyUsers = new Dictionary<string, List<SelmeRioSharedSettingsV5.MonitoringPolicy>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps container, OU and group DNs (case-insensitive) to policies; each list is kept
        /// sorted by ComparePolicies, so element 0 is the preferred policy for that object.
        /// </summary>
        private readonly Dictionary<string, List<SelmeRioSharedSettingsV5.MonitoringPolicy>> groupMap = new Dictionary<string, List<SelmeRioSharedSettingsV5.MonitoringPolicy>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the same list instance as groupMap for the group that first claimed a RID, so
        /// later additions to that group's list are seen here too; used for primaryGroupID lookups.
        /// </summary>
        private readonly Dictionary<int, List<SelmeRioSharedSettingsV5.MonitoringPolicy>> groupRidToPolicyMap = new Dictionary<int, List<SelmeRioSharedSettingsV5.MonitoringPolicy>>();
        /// <summary>
        /// Per policy id, the DNs of the containers, groups and users that policy names directly.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> directlyMonitoredEntitiesByPolicy = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// RIDs and DNs of privileged groups and of every object reached through their member
        /// attribute; a user counts as privileged when a memberOf DN or its primaryGroupID appears
        /// in these sets.
        /// </summary>
        private readonly HashSet<int> privilegedGroupByRidMap = new HashSet<int>();
        private readonly HashSet<string> privilegedGroupByDnMap = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// DN suffixes whose whole subtrees are never mapped to a policy; ClearState does not touch
        /// it, so it is filled once and kept for the life of the instance.
        /// </summary>
        private readonly List<string> ignoreTheseDistinguishedNamesRecursively = new List<string>();

        /// <summary>
        /// Every RID BuildPrivilegedGroupMap considers; 544 and 552 are built as builtin SIDs, the
        /// rest as domain-relative SIDs.
        /// </summary>
        private readonly int[] privilegedGroupRids = new int[] {
            544,
            517,
            512,
            516,
            519,
            527,
            526,
            521,
            552,
            518
        };

        /// <summary>
        /// RIDs skipped when the domain functional level is below 7.
        /// </summary>
        private readonly int[] privilegedGroupRidsServer2016OrNewer = new int[]
        {
            526,
            527
        };

        /// <summary>
        /// RIDs skipped when the default naming context differs from the root domain naming
        /// context.
        /// </summary>
        private readonly int[] privilegedGroupRidsTopmostDomainOnly = new int[]
        {
            518,
            519,
            527
        };


        /// <summary>
        /// Nothing is reported when no policy is enabled or another run is active. userFoundAction
        /// receives every eligible user, including those under no policy. When
        /// reportPolicyUserCountAction is given, the full user search runs twice: once to count,
        /// once to report.
        /// </summary>
        public void DiscoverAllEligibleDomainUsers(
            SelmeRioSharedSettings settings,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            CancellationToken cancelToken,
            Action<ActiveDirectoryUser> userFoundAction,
            Action<int> reportPolicyUserCountAction = null)
        {
            // The enabled policies are copied to an array once, so every later step sees the same
            // policy order.
            var policies = settings.EnabledMonitoringPolicies.ToArray();
            if (!policies.Any()) return;



            // BeginEnum is outside the try so that a refused start does not reach EndEnum and
            // clear the maps of the run already in progress.
            if (!BeginEnum()) return;
            try
            {
                var stopwatch = stopwatchFactory();
                var monitoredUserData = stopwatch.ExecuteTimed(()=> LoadMonitoredUserData(cancelToken));
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "LoadMonitoredUserData took " + stopwatch.GetElapsedText());
                // Each cancellation check returns straight away; the finally block still clears
                // all per-run state.
                if (ThrottleIfNeededAndCheckForCancel(cancelToken)) return;
                var compromisedUserData = stopwatch.ExecuteTimed(()=> LoadCompromisedUserData(cancelToken));
                loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "LoadCompromisedUserData took " + stopwatch.GetElapsedText());
                if (ThrottleIfNeededAndCheckForCancel(cancelToken)) return;
                // Must come before BuildGroupMap, because CanMapDn reads the ignore list.
                PopulateIgnoreListIfNeeded();
                BuildGroupMap(policies, ldapObjectSkipper, cancelToken);
                if (ThrottleIfNeededAndCheckForCancel(cancelToken)) return;
                BuildPrivilegedGroupMap(ldapObjectSkipper, cancelToken);
                if (ThrottleIfNeededAndCheckForCancel(cancelToken)) return;
                // Counting runs after both maps are complete, because it uses the same policy
                // resolution as the reporting pass.
                ReportCountOfPolicyUsers(settings, ldapObjectSkipper, cancelToken, reportPolicyUserCountAction, compromisedUserData);
                ProcessAllUsers(settings, ldapObjectSkipper, cancelToken, userFoundAction, monitoredUserData, compromisedUserData);
                
            }
            finally
            {
                // Runs on success, cancellation or exception, so the next run always starts from
                // empty maps.
                EndEnum();
            }
        }

        private bool BeginEnum()
        {
            // Check and set happen under one lock, so two threads cannot both see false and both
            // start.
            lock (syncObj)
            {
                if (isEnumerating)
                {
                    loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "Already enumerating users. Exiting now.");
                    return false;
                }

                isEnumerating = true;
                return true;
            }
        }

        private void EndEnum()
        {
            lock(syncObj)
            {
                // Clears the maps under the same lock BeginEnum uses, so a new run cannot start
                // until clearing is done.
                ClearState();
                isEnumerating = false;
            }
        }

        private void ClearState()
        {
            groupMap.Clear();
            groupRidToPolicyMap.Clear();
            explicitPolicyUsers.Clear();
            directlyMonitoredEntitiesByPolicy.Clear();
            privilegedGroupByRidMap.Clear();
            privilegedGroupByDnMap.Clear();
        }

        private void PopulateIgnoreListIfNeeded()
        {
            // Already filled by an earlier run; the list is never cleared, so it is filled only
            // once.
            if (ignoreTheseDistinguishedNamesRecursively.Any()) return;
            ignoreTheseDistinguishedNamesRecursively.Add(AdContainerId.Garsavia().DistinguishedName.ToString());
            ignoreTheseDistinguishedNamesRecursively.Add(AdContainerId.GarsaviaTest().DistinguishedName.ToString());

        }

        private bool CanMapDn(string dn)
        {
            // Case-insensitive suffix test, so the ignored containers themselves and everything
            // beneath them are rejected.
            return !ignoreTheseDistinguishedNamesRecursively.Any(x => dn.EndsWith(x, StringComparison.OrdinalIgnoreCase));
        }

        private void BuildGroupMap(
            IReadOnlyList<SelmeRioSharedSettingsV5.MonitoringPolicy> policies,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            CancellationToken cancelToken)
        {
            // Each policy's directly named containers/OUs, groups and users are resolved by native
            // GUID; GUIDs that no longer resolve are reported as skipped and passed over.
            foreach (var policy in policies)
            {

                // Policy ids must be unique: Dictionary.Add throws ArgumentException on a repeated
                // id.
                directlyMonitoredEntitiesByPolicy.Add(policy.Id, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
               

                foreach (var container in policy.MonitoredUsers.ContainersOUs)
                {
                    // objectSid is not requested for containers and OUs, so AddPolicyToGroup finds
                    // RID 0 and adds no groupRidToPolicyMap entry for them.
                    LdapDirectoryObject rec = adDataAccessProvider.GetObjectByNativeGuid(null, container.NativeGuid, new string[] { "objectCategory" });
                    if (rec == null)
                    {
                        ldapObjectSkipper.ReportSkippedObject(Constants.AdAttribNames.ObjectGuid, container.NativeGuid, container.DisplayName);
                        continue;
                    }
                    
                    if (CanMapDn(rec.DistinguishedName))
                    {
                        directlyMonitoredEntitiesByPolicy[policy.Id].Add(rec.DistinguishedName);
                        AddPolicyToGroup(rec, policy);
                    }
                }

                foreach (var group in policy.MonitoredUsers.Groups)
                {
                    // objectSid is requested for groups so their RID can be mapped for
                    // primary-group lookups.
                    LdapDirectoryObject rec = adDataAccessProvider.GetObjectByNativeGuid(null, group.NativeGuid, new string[] { "objectCategory", "objectSid" });
                    if (rec == null)
                    {
                        ldapObjectSkipper.ReportSkippedObject(Constants.AdAttribNames.ObjectGuid, group.NativeGuid, group.DisplayName);
                        continue;
                    }

                    if (CanMapDn(rec.DistinguishedName))
                    {
                        directlyMonitoredEntitiesByPolicy[policy.Id].Add(rec.DistinguishedName);
                        AddPolicyToGroup(rec, policy);
                    }
                }

                foreach (var user in policy.MonitoredUsers.Users)
                {
                    LdapDirectoryObject rec = adDataAccessProvider.GetObjectByNativeGuid(null, user.NativeGuid, new string[] { "objectCategory" });
                    if (rec == null)
                    {
                        ldapObjectSkipper.ReportSkippedObject(Constants.AdAttribNames.ObjectGuid, user.NativeGuid, user.DisplayName);
                        continue;
                    }
                    // Users named directly are mapped even inside ignored subtrees, since no
                    // CanMapDn test is made here.
                    directlyMonitoredEntitiesByPolicy[policy.Id].Add(rec.DistinguishedName);
                    AddPolicyToUser(rec, policy);
                }

            }


            // A return here skips inheritance and group expansion; DiscoverAllEligibleDomainUsers
            // checks the token again and stops too.
            if (ThrottleIfNeededAndCheckForCancel(cancelToken)) return;

            // Containers and OUs are processed before groups, so groups can inherit policies that
            // containers gained in this pass.
            AddContainersAndOrgUnitsToMap(cancelToken);

            if (ThrottleIfNeededAndCheckForCancel(cancelToken)) return;

            AddGroupsToMap(cancelToken);

        }

        /// <summary>
        /// For each candidate RID, decides whether the group can exist in this domain, builds its
        /// SID, reads it and walks its members. Groups that cannot be read are reported and leave
        /// the privileged sets incomplete.
        /// </summary>
        private void BuildPrivilegedGroupMap(IAdAccessIssueStatusReporter ldapObjectSkipper, CancellationToken cancelToken)
        {
            var stopwatch = stopwatchFactory();

            stopwatch.ExecuteTimed(() => {

                var currentDomainLevel = adDataAccessProvider.GetDomainAttributes(null).DomainFunctionalLevel;
                var rootDomainNamingContext = adDataAccessProvider.GetDomainNamingContexts(null).RootDomainNamingContext;
                var defaultNamingContext = adDataAccessProvider.GetDomainNamingContexts(null).DefaultNamingContext;
                // A domain whose default naming context differs (case-insensitively) from the root
                // domain naming context is treated as a subdomain.
                var isSubdomain = !string.Equals(rootDomainNamingContext, defaultNamingContext, StringComparison.OrdinalIgnoreCase);

                foreach (var groupRid in privilegedGroupRids )
                {
                    // The functional-level test is checked first, so RID 527, which is in both
                    // lists, is logged only with the functional-level reason when both apply.
                    if (privilegedGroupRidsServer2016OrNewer.Contains(groupRid) && currentDomainLevel < 7)
                    {
                        loggerService.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, $"[BuildPrivilegedGroupMap] Ignoring RID {groupRid}: Domain functional level {currentDomainLevel} indicates this group does not exist.");
                        loggerService.AutomationInfo(AutomationEventKind.PrivilegedGroupCheckRidIgnored, ( groupRid, "Domain functional level too low"));
                    } 
                    else if (privilegedGroupRidsTopmostDomainOnly.Contains( groupRid) && isSubdomain)
                    {
                        loggerService.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, $"[BuildPrivilegedGroupMap] Ignoring RID {groupRid}: Domain {defaultNamingContext} is a subdomain of {rootDomainNamingContext}, and does not have enterprise level groups.");
                        loggerService.AutomationInfo(AutomationEventKind.PrivilegedGroupCheckRidIgnored, ( groupRid, "Domain is a subdomain", defaultNamingContext, rootDomainNamingContext));
                    }
                    else
                    {

                        SecurityIdentifier sid;
                        switch (groupRid)
                        {
                            case 544:
                                // Built from the well-known builtin SID type with the domain SID
                                // supplied.
                                sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, adDataAccessProvider.GetDomainAttributes(null).DomainSid);
                                break;
                            case 552:
                                sid = new SecurityIdentifier(WellKnownSidType.BuiltinReplicatorSid, adDataAccessProvider.GetDomainAttributes(null).DomainSid);
                                break;
                            default:
                                // Other RIDs are appended to S-1-5-21 and the domain's RID text;
                                // with RID 512 the text is S-1-5-21-{DomainRid}-512.
                                var domainRid = adDataAccessProvider.GetDomainAttributes(null).DomainRid;
                                var groupSidText = $"S-1-5-21-{domainRid}-{groupRid}";
                                sid = new SecurityIdentifier(groupSidText);
                                break;
                        }
                        var rec = adDataAccessProvider.GetObjectBySid(null, sid, new string[] { "member", "objectCategory", "objectSid" });
                        if (rec != null)
                        {
                            privilegedGroupByRidMap.Add(groupRid);
                            privilegedGroupByDnMap.Add(rec.DistinguishedName);
                            // The group's own DN and RID are already recorded above; this walks
                            // its nested membership.
                            AddGroupMembersToPrivilegedGroupMap(rec, ldapObjectSkipper, cancelToken);
                        }
                        else
                        {
                            loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "Cannot read group with SID = " + sid.Value + ". Determination of whether accounts are privileged will be incomplete.");
                            ldapObjectSkipper.ReportSkippedObject(Constants.AdAttribNames.ObjectSid, sid.Value, $"Group RID = {groupRid}");
                        }

                        // The return only leaves the timed lambda, so the elapsed time below is
                        // still logged.
                        if (ThrottleIfNeededAndCheckForCancel(cancelToken)) return;

                    }
                }
            });

            loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "BuildPrivilegedGroupMap took " + stopwatch.GetElapsedText());

        }

        private void AddGroupMembersToPrivilegedGroupMap(LdapDirectoryObject rec, IAdAccessIssueStatusReporter ldapObjectSkipper, CancellationToken cancelToken, HashSet<string> recurseHistory = null)
        {
            // Depth-first walk down the member attribute. Every member object that can be read,
            // user or group, has its DN and non-zero RID added. recurseHistory is fresh for each
            // top-level group and shared down its tree to stop cycles and repeats.
            if (rec == null) return;

            if (recurseHistory == null) recurseHistory = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var members = rec.Attributes["member"]?.Values?.Select(x => x.AsString())?.ToArray() ?? new string[0];
            

            // A record marked as having partial attributes is read again by DN and its member list
            // replaced; if that read returns null, the list becomes empty and the walk ends here.
            if (rec.HasPartialAttributes)
            {
                Console.WriteLine("Re-fetching object with partial results: " + rec.DistinguishedName);
                rec = adDataAccessProvider.GetObjectByDn(rec.DistinguishedName, new string[] { "member" , "objectCategory", "objectSid"});
                members = rec?.Attributes["member"]?.Values?.Select(x => x.AsString())?.ToArray() ?? new string[0];
            }


            if (!members.Any()) return;

            foreach (var member in members)
            {
                // HashSet.Add returns false for a DN already seen in this group's walk; this stops
                // a group that nests itself from recursing forever.
                if (!recurseHistory.Add(member))
                {
                    continue;
                }

                var childRec = adDataAccessProvider.GetObjectByDn(member, new string[] { "member", "objectCategory", "objectSid" });
                // Checked straight after each directory read, so cancellation takes effect between
                // reads.
                if (cancelToken.IsCancellationRequested) return;
                if (childRec != null)
                {
                    privilegedGroupByDnMap.Add(member);
                    int childRid = 0;
                    var childSid = childRec.Attributes["objectSid"]?.Value?.AsSid();
                    if (childSid != null) childRid = childSid.ExtractRid();
                    // RID 0 means the member has no readable objectSid; it is reported as skipped
                    // but still added by DN and still recursed into.
                    if (childRid != 0) privilegedGroupByRidMap.Add(childRid);
                    else ldapObjectSkipper.ReportSkippedObject(childRec, new string[] {Constants.AdAttribNames.ObjectSid});
                    AddGroupMembersToPrivilegedGroupMap(childRec, ldapObjectSkipper, cancelToken, recurseHistory);
                }


                if (cancelToken.IsCancellationRequested) return;

            }
        }

        private int ComparePolicies(SelmeRioSharedSettingsV5.MonitoringPolicy existingPolicy, SelmeRioSharedSettingsV5.MonitoringPolicy testPolicy)
        {
            // Negative keeps existingPolicy ahead, positive puts testPolicy ahead. A null test
            // never wins, and a default policy wins over a non-default. Otherwise names are
            // compared ordinally, ignoring case: existing "Beta" against test "Alpha" gives a
            // positive result, so Alpha ranks first.
            if (testPolicy == null)
                return -1;
            else if (existingPolicy == null)
                return 1;
            else if (existingPolicy.IsDefault)
                return -1;
            else if (testPolicy.IsDefault)
                return 1;
            else
                return StringComparer.OrdinalIgnoreCase.Compare(existingPolicy.DisplayName, testPolicy.DisplayName);
        }
        private bool ShouldReplacePolicy(SelmeRioSharedSettingsV5.MonitoringPolicy existingPolicy, SelmeRioSharedSettingsV5.MonitoringPolicy testPolicy)
        {
            // Only a strictly better candidate replaces; equal display names keep the current
            // policy.
            return ComparePolicies(existingPolicy, testPolicy) > 0;
        }

// ReSharper disable once SuggestBaseTypeForParameter
        private void AddPolicyToGroup(LdapDirectoryObject rec, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {

            // The RID stays 0 when objectSid was not fetched or not readable, as for containers
            // and OUs.
            int rid = 0;
            var sid = rec.Attributes["objectSid"]?.Value?.AsSid();
            if (sid != null)
                rid = sid.ExtractRid();

            // An already mapped DN gets the policy appended and the list re-sorted, so element 0
            // stays preferred; a policy already present is ignored.
            if (groupMap.TryGetValue(rec.DistinguishedName, out List<SelmeRioSharedSettingsV5.MonitoringPolicy> groupMapPolicyList))
            {
                if (groupMapPolicyList.Contains(policy)) return;

                groupMapPolicyList.Add(policy);
                groupMapPolicyList.Sort(ComparePolicies);
            }
            else
            {
                // This single list instance is shared with groupRidToPolicyMap below.
                var policyList = new List<SelmeRioSharedSettingsV5.MonitoringPolicy>(new SelmeRioSharedSettingsV5.MonitoringPolicy[] { policy });
                groupMap.Add(rec.DistinguishedName, policyList);

                if (rid != 0)
                {

                    // The first DN to claim a RID keeps it; any later object with the same RID
                    // only causes a warning.
                    if (groupRidToPolicyMap.TryGetValue(rid, out List<SelmeRioSharedSettingsV5.MonitoringPolicy> ridMapPolicyList))
                    {
                        loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, $"Policy {policy.Name} [{policy.Id}] cannot be mapped to RID {rid} for object {rec.DistinguishedName} with SID {sid}. It is already mapped to the same RID for a different object.");
                    }
                    else
                    {
                        groupRidToPolicyMap.Add(rid, policyList);
                    }
                }
                ObjectMapped?.Invoke(this, new ObjectMappedEventArgs(rec.DistinguishedName));
            }
        }

        // ReSharper disable once SuggestBaseTypeForParameter
        private void AddPolicyToUser(LdapDirectoryObject rec, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            // Unlike groups, the list is not sorted and repeats are not checked, so FirstOrDefault
            // later yields the policy that named the user first in policy order.
            if (explicitPolicyUsers.TryGetValue(rec.DistinguishedName, out List<SelmeRioSharedSettingsV5.MonitoringPolicy> policyList))
                policyList.Add(policy);
            else {
                explicitPolicyUsers.Add(rec.DistinguishedName, new List<SelmeRioSharedSettingsV5.MonitoringPolicy>( new SelmeRioSharedSettingsV5.MonitoringPolicy[]{ policy }));
                ObjectMapped?.Invoke(this, new ObjectMappedEventArgs(rec.DistinguishedName));
            }
        }

        private void AddContainersAndOrgUnitsToMap(CancellationToken cancelToken)
        {
            // Searches the whole default naming context for containers and OUs. Each one outside
            // the ignore list inherits its nearest ancestor's policy, with isContainerOu true so
            // non-recursive policies are not passed down.
            var rootDse = adDataAccessProvider.GetDomainNamingContexts(null);
            var builder = new LdapFilterBuilder();
            builder.UsingOperator(LdapFilterExpressionOperator.Or)
                .AddCriterion(Constants.AdAttribNames.ObjectCategory
                    , LdapFilterCriterionOperator.Equal
                    , ObjectCategories.Container)
                .AddCriterion(Constants.AdAttribNames.ObjectCategory
                    , LdapFilterCriterionOperator.Equal
                    , ObjectCategories.OrganizationalUnit);

            adDataAccessProvider.PagedSearch(
                rootDse.DefaultNamingContext
                , SearchScope.Subtree
                , builder.Build()
                ,  new string[] { "objectCategory" }
                , (LdapDirectoryObject rec) =>
                {
                    if (CanMapDn(rec.DistinguishedName))
                    {
                        var policy = GetEffectivePolicyFromParentContainersAndOrgUnits(rec.DistinguishedName, true);
                        // A null result means no ancestor carries a policy that may be inherited,
                        // and the object stays unmapped.
                        if (policy != null) AddPolicyToGroup(rec, policy);
                        // The cancellation result is discarded here; only the throttling sleep
                        // takes effect.
                        ThrottleIfNeededAndCheckForCancel(cancelToken);
                    }
                }
                , cancelToken);
        }

        private void AddGroupsToMap(CancellationToken cancelToken)
        {
            // All groups are read into memory before any mapping, so nested membership can be
            // followed by DN without more directory reads.
            var rootDse = adDataAccessProvider.GetDomainNamingContexts(null);
            var builder = new LdapFilterBuilder();
            builder.AddCriterion(Constants.AdAttribNames.ObjectCategory
                                 , LdapFilterCriterionOperator.Equal
                                 , ObjectCategories.Group);

            List<LdapDirectoryObject> allGroups = new List<LdapDirectoryObject>();
            
            adDataAccessProvider.PagedSearch(
                rootDse.DefaultNamingContext
                , SearchScope.Subtree
                , builder.Build()
                , new[] { "member", Constants.AdAttribNames.ObjectCategory , Constants.AdAttribNames.ObjectSid}
                , (LdapDirectoryObject rec) => allGroups.Add(rec)
                , cancelToken);
            // ToDictionary uses the default case-sensitive comparer and throws on a repeated DN,
            // so member DNs must match the group DN's case exactly to be found.
            var groupsLookupIndex = allGroups.ToDictionary(g => g.DistinguishedName, g => g);
            long throttleCounter = 0;
            foreach (var group in allGroups)
            {
                if (CanMapDn(group.DistinguishedName))
                {
                    // isContainerOu is false here, so a non-recursive policy on the group's
                    // immediate parent container applies to the group.
                    var policy = GetEffectivePolicyFromParentContainersAndOrgUnits(group.DistinguishedName);
                    if (policy != null) AddPolicyToGroup(group, policy);
                    // Also covers groups named directly in a policy, which BuildGroupMap has
                    // already put in groupMap.
                    if (groupMap.ContainsKey(group.DistinguishedName) && groupMap[group.DistinguishedName] != null)
                    {
                        var policyList = groupMap[group.DistinguishedName];
                        for (int i = 0; i < policyList.Count; i++)
                        {
                            // Bypass expanding nested group membership when recursive checks are disabled
                            if (!policyList[i].MonitoredUsers.DisableRecursiveChecks)
                                AddAllGroupMembersToMap(cancelToken, policyList[i], group, groupsLookupIndex, ref throttleCounter);
                        }
                    }
                }
                // One throttle sleep and cancellation check per group in the outer loop.
                if (ThrottleIfNeededAndCheckForCancel(cancelToken)) return;
            }
        }

        private void AddAllGroupMembersToMap(
            CancellationToken cancelToken,
            SelmeRioSharedSettingsV5.MonitoringPolicy policy,
            LdapDirectoryObject currentEntry,
            IDictionary<string, LdapDirectoryObject> groupsLookupIndex,
            ref long throttleCounter,
            HashSet<string> recurseHistory = null)
        {
            // Copies a policy from a group down through every nested group it contains, in
            // depth-first order. Member DNs missing from groupsLookupIndex (users, objects the
            // search did not return, DNs in another case) are skipped. throttleCounter is shared
            // by ref across the whole AddGroupsToMap pass.
            if (currentEntry == null) return;

            if (recurseHistory == null) recurseHistory = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var members = currentEntry.Attributes["member"]?.Values?.Select(x => x.AsString())?.ToArray() ?? new string[0];


            // A partial record is read again by DN; a null re-read leaves members empty and the
            // method returns at the next check.
            if (currentEntry.HasPartialAttributes)
            {
                Console.WriteLine("Re-fetching object with partial results: " + currentEntry.DistinguishedName);
                currentEntry = adDataAccessProvider.GetObjectByDn(currentEntry.DistinguishedName, new string[] { "member", "objectCategory", "objectSid" });
                members = currentEntry?.Attributes["member"]?.Values?.Select(x => x.AsString())?.ToArray() ?? new string[0];
            }

            // The policy null test comes after the possible re-read, so that read is still made
            // for a null policy.
            if (!members.Any() || policy == null) return;

            foreach (var member in members)
            {
                // recurseHistory is fresh for each group/policy pair started by AddGroupsToMap, so
                // a group reached by two paths is expanded once per pair.
                if (!recurseHistory.Add(member))
                {
                    continue;
                }

                if (!groupsLookupIndex.TryGetValue(member, out LdapDirectoryObject childEntry))
                {
                    continue;
                }
                // The nested group is mapped before its own members are walked, so it keeps the
                // policy even if its subtree is cut off by cancellation.
                AddPolicyToGroup(childEntry, policy);
                AddAllGroupMembersToMap(cancelToken, policy, childEntry, groupsLookupIndex, ref throttleCounter, recurseHistory);
                if (cancelToken.IsCancellationRequested) return;
                // The counter counts nested groups over the whole pass, so the 250th, 500th and so
                // on sleep 1 ms: 249 becomes 250 and sleeps, 251 does not.
                if (++throttleCounter % 250 == 0) if (!NoThrottle) Thread.Sleep(1);
            }

        }


// ReSharper disable once SuggestBaseTypeForParameter
        private SelmeRioSharedSettingsV5.MonitoringPolicy GetEffectivePolicyFromParentContainersAndOrgUnits(string dn, bool isContainerOu=false)
        {
            // Walks ancestors upward from the immediate parent and stops at the first DN whose
            // leading component is a domain component, so DC-level entries are never checked. An
            // object directly under the domain root therefore gets null.
            DistinguishedName childDn = DistinguishedName.CreateEscaped(dn);
            DistinguishedName parentDn = childDn.GetParentDn();

            for (DistinguishedName testDn = parentDn; !testDn[0].IsDomainComponent; testDn = testDn.GetParentDn())
            {
                // The first ancestor with an acceptable policy wins; since groupMap lists are
                // sorted, it is the most preferred acceptable policy on that ancestor.
                if (groupMap.TryGetValue(testDn.ToString(), out List<SelmeRioSharedSettingsV5.MonitoringPolicy> policyList))
                {
                    foreach (var policy in policyList)
                    {
                        // A policy with recursive checks disabled applies only when the matching
                        // ancestor is the immediate parent and the caller is not the container/OU
                        // pass. For CN=u,OU=A,OU=B,DC=x, such a policy applies if it is on OU=A
                        // but not if it is on OU=B.
                        if (!policy.MonitoredUsers.DisableRecursiveChecks || (policy.MonitoredUsers.DisableRecursiveChecks && parentDn.ToString() == testDn.ToString() && !isContainerOu))
                        {
                            return policy;
                        }
                    }
                    
                }
            }

            return null;
        }

        private void ReportCountOfPolicyUsers(
            SelmeRioSharedSettings settings,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            CancellationToken cancelToken,
            Action<int> reportPolicyUserCountAction,
            IDictionary<string, CompromiseTrackingItem> compromisedUserData)
        {
            // Without a callback nothing is counted and the extra user search is not made.
            if (reportPolicyUserCountAction == null) return;

            int policyUserCount = 0;
            ProcessAllUsersForAction(settings, ldapObjectSkipper, cancelToken,
                (LdapDirectoryObject record,
                 SelmeRioSharedSettingsV5.MonitoringPolicy effectivePolicy,
                 CompromiseTrackingItem compromiseTrackingItem,
                 bool userIsAdmin) =>
                {
                    if (record == null) return;
                    if (effectivePolicy == null) return;
                    // Only eligible users whose resolved policy is non-null are counted.
                    policyUserCount++;
                }, compromisedUserData);
            reportPolicyUserCountAction?.Invoke(policyUserCount);

        }


        private void ProcessAllUsers(
            SelmeRioSharedSettings settings,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            CancellationToken cancelToken,
            Action<ActiveDirectoryUser> userFoundAction,
            IDictionary<string, GarsaviaAdMonitoredUserData> monitoredUserData,
            IDictionary<string, CompromiseTrackingItem> compromisedUserData)
        {
            // Users with no policy are still turned into items and reported;
            // CreateActiveDirectoryUserItem marks them as under no policy.
            ProcessAllUsersForAction(settings, ldapObjectSkipper, cancelToken,
                (LdapDirectoryObject record,
                 SelmeRioSharedSettingsV5.MonitoringPolicy effectivePolicy,
                 CompromiseTrackingItem compromiseTrackingItem,
                 bool userIsAdmin) =>
                {
                    if (record == null) return;
                    var item = CreateActiveDirectoryUserItem(record, effectivePolicy, settings, monitoredUserData, compromiseTrackingItem, ldapObjectSkipper);
                    if (item != null)
                    {
                        // Set after the item is built, so the privileged flag from the group maps
                        // overrides whatever the loader set.
                        item.IsPrivilegedAccount = userIsAdmin;
                        userFoundAction?.Invoke(item);
                    }
                }, compromisedUserData);
        }

        bool ThrottleIfNeededAndCheckForCancel(CancellationToken cancelToken)
        {
            // Sleeps 1 ms unless throttling is off, then reports whether cancellation was
            // requested; each caller decides whether to stop.
            if(!NoThrottle) Thread.Sleep(1);
            return cancelToken.IsCancellationRequested;
        }

        private void ProcessAllUsersForAction(
            SelmeRioSharedSettings settings,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            CancellationToken cancelToken,
            Action<LdapDirectoryObject, 
            SelmeRioSharedSettingsV5.MonitoringPolicy,
            CompromiseTrackingItem, bool> userFoundAction,
            IDictionary<string, CompromiseTrackingItem> compromisedUserData)
        {
            // Pages through every person object in the default naming context and skips records
            // without a readable objectGuid. For each user the loader accepts as eligible, it
            // resolves the effective policy and the privileged flag, then calls userFoundAction.
            var rootDse = adDataAccessProvider.GetDomainNamingContexts(null);

            var builder = new LdapFilterBuilder();
            builder.UsingOperator(LdapFilterExpressionOperator.And).AddCriterion(
                                       Constants.AdAttribNames.ObjectCategory
                                       , LdapFilterCriterionOperator.Equal
                                       , ObjectCategories.Person);

            adDataAccessProvider.PagedSearch(
                rootDse.DefaultNamingContext
                , SearchScope.Subtree
                , builder.Build()
                , Constants.AdAttribNames.AdUserRequiredAttributes
                , (LdapDirectoryObject rec) =>
                {
                    var nativeGuid = rec.Attributes[Constants.AdAttribNames.ObjectGuid]?.Value?.AsNativeGuid();
                    if (nativeGuid == null)
                    {
                        ldapObjectSkipper.ReportSkippedObject(rec, new[] { Constants.AdAttribNames.ObjectGuid });
                        return;
                    }

                    // The compromise lookup uses the native GUID against keys taken from
                    // AccountGuid; a miss leaves compromiseTrackingItem null.
                    compromisedUserData.TryGetValue(nativeGuid, out CompromiseTrackingItem compromiseTrackingItem);

                    if(userLoader.IsEligibleUser(rec, compromiseTrackingItem, ldapObjectSkipper))
                    {
                        var userIsAdmin = false;

                        SelmeRioSharedSettingsV5.MonitoringPolicy effectivePolicy = null;
                        // Only the first explicit policy is considered. Explicit assignment does
                        // not override other sources, because it competes with them through
                        // ShouldReplacePolicy.
                        if (explicitPolicyUsers.TryGetValue(rec.DistinguishedName, out List<SelmeRioSharedSettingsV5.MonitoringPolicy> policyList))
                            effectivePolicy = policyList.FirstOrDefault();

                        // Each later candidate (parent container, each memberOf group, primary
                        // group) replaces the current policy only when ComparePolicies ranks it
                        // strictly ahead. Explicit "Zeta" loses to a parent container's "Alpha",
                        // and once a default policy is current nothing replaces it.
                        var parentPolicy = GetEffectivePolicyFromParentContainersAndOrgUnits(rec.DistinguishedName);
                        if (effectivePolicy == null) effectivePolicy = parentPolicy;
                        else if (ShouldReplacePolicy(effectivePolicy, parentPolicy)) effectivePolicy = parentPolicy;

                        // memberOf lists direct groups only; nested membership is already folded
                        // into groupMap and the privileged DN set by the earlier group walks.
                        var members = rec.Attributes["memberOf"]?.Values?.Select(x => x.AsString())?.ToArray() ?? new string[0];

                        if (members.Any())
                        {
                            foreach (var member in members)
                            {
                                if (privilegedGroupByDnMap.Contains(member)) userIsAdmin = true;
                                if (!groupMap.TryGetValue(member, out List<SelmeRioSharedSettingsV5.MonitoringPolicy> pList))
                                {
                                    continue;
                                }
                                var memberPolicy = pList.FirstOrDefault();
                                if (memberPolicy == null)
                                {
                                    continue;
                                }
                                if (effectivePolicy == null) effectivePolicy = memberPolicy;
                                else if (ShouldReplacePolicy(effectivePolicy, memberPolicy)) effectivePolicy = memberPolicy;
                            }
                        }


                        // The primary group is not listed in memberOf, so it is looked up by RID
                        // in both the privileged RID set and groupRidToPolicyMap.
                        var rid = rec.Attributes["primaryGroupID"]?.Value?.AsInt32() ?? 0;
                        if (rid != 0)
                        {
                            if (privilegedGroupByRidMap.Contains(rid)) userIsAdmin = true;
                            if (groupRidToPolicyMap.TryGetValue(rid, out List<SelmeRioSharedSettingsV5.MonitoringPolicy> pList) && pList.Any())
                            {
                                var primaryGroupPolicy = pList.FirstOrDefault();
                                if (effectivePolicy == null) effectivePolicy = primaryGroupPolicy;
                                else if (ShouldReplacePolicy(effectivePolicy, primaryGroupPolicy)) effectivePolicy = primaryGroupPolicy;
                            }
                        }

                        // effectivePolicy is null when no source supplied a policy.
                        userFoundAction?.Invoke(rec, effectivePolicy, compromiseTrackingItem, userIsAdmin);
                    }
                    
                    // Runs for every returned record, eligible or not, so the user search sleeps 1
                    // ms per record; its cancellation result is discarded.
                    ThrottleIfNeededAndCheckForCancel(cancelToken);
                }
            , cancelToken);
           
        }

        /// <summary>
        ///   Gets all items from the DataService that are in the "Compromised Users" container
        ///   and returns them in a dictionary.  This excludes compromised user items in
        ///   the "Compromised Users->FREE" container that are reserved to track the potential
        ///   cap for free users.  
        /// 
        ///   Since we will potentially be interested in doing a lookup of each compromised user
        ///   within the context of each domain user unless the user is in the "Compromised Users->FREE"
        ///   container, it is more efficient to do it this way.  If we didn't, we would have
        ///   to do a separate query for each domain user with a filter for the compromised user
        ///   properties.
        /// </summary>
        private Dictionary<string, CompromiseTrackingItem> LoadCompromisedUserData(CancellationToken cancelToken)
        {
            // Keyed case-insensitively by AccountGuid, so ProcessAllUsersForAction can look each
            // user up by native GUID; a repeated AccountGuid makes Add throw.
            var compromiseItems = new Dictionary<string, CompromiseTrackingItem>(StringComparer.OrdinalIgnoreCase);
            
            var searchRoot = AdContainerId.GarsaviaCompromisedUsers().DistinguishedName.ToString();

            var builder = new LdapFilterBuilder();
            builder.UsingOperator(LdapFilterExpressionOperator.And).AddCriterion(AdAttribNames.ObjectCategory, LdapFilterCriterionOperator.Equal, ObjectCategories.Container);

            int count = 0;
            adDataAccessProvider.PagedSearch(searchRoot, SearchScope.OneLevel, builder.Build(), new string[] { "url" , AdAttribNames.ObjectGuid}, (LdapDirectoryObject rec) =>
            {
                count++;
                StatusUpdate?.Invoke(this, new StatusUpdateEventArgs($"Loading compromised user record {count} {rec.DistinguishedName}..."));
                // Every tenth record sleeps and checks cancellation; returning on cancellation
                // only leaves this record's callback.
                if (count % 10 == 0) if (ThrottleIfNeededAndCheckForCancel(cancelToken)) return;
                // Ordinal, case-sensitive substring test, made after the record has been counted
                // and its status raised.
                if (rec.DistinguishedName.Contains("FREE-")) return;

                CompromiseTrackingItem item = null;
                try
                {
                    // A payload that fails to parse is logged and handled like a missing one.
                    item = rec.ReadUrlPayload<CompromiseTrackingItem>();
                }
                catch(Exception ex)
                {
                    loggerService.Warn(LogEventCategory.EntityEnumeration, LogEventFunctionalArea.PolicyEnforcement, "Invalid CompromiseTrackingItem data in " + rec.DistinguishedName + ": " + ex.Message);
                }

                if (item == null)
                {
                    loggerService.Warn(LogEventCategory.EntityEnumeration, LogEventFunctionalArea.PolicyEnforcement, "Missing CompromiseTrackingItem data in " + rec.DistinguishedName);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(item.AccountGuid))
                    {
                        loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration,
                            "Missing [CompromisedUser.AccountGuid] from "
                            + rec.DistinguishedName + ", attempting to fill with container name. Contents of " +
                            "'url' attribute: " + Environment.NewLine +
                            rec.Attributes["url"]?.Value?.AsString() + Environment.NewLine + "Stack: " +
                            Environment.NewLine + Environment.StackTrace);
                        // A missing AccountGuid is filled from the container's own RDN value and
                        // written back; if the write fails, the record is not used.
                        var dn = DistinguishedName.Create(rec.DistinguishedName);
                        item.AccountGuid = dn.Name;
                        try
                        {
                            adDataAccessProvider.WriteUrlPayload(rec.DistinguishedName, item);
                        }
                        catch (Exception ex)
                        {
                            loggerService.Error(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, ex,
                                "Unable to update CompromisedUser record for missing AccountGuid on container: " +
                                rec.DistinguishedName + ". Skipping record.");
                            return;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(item.AccountGuid))
                    {
                        loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "Still Missing [CompromisedUser.AccountGuid] from " + rec.DistinguishedName + ". Skipping record.");
                    }
                    else
                    {
                        compromiseItems.Add(item.AccountGuid, item);
                    }
                }
            }, cancelToken);

            return compromiseItems;
        }

        /// <summary>
        ///   Gets all items from the DataService that are in the "Monitored Users" container
        ///   and returns them in a dictionary.  
        /// </summary>
        private Dictionary<string, GarsaviaAdMonitoredUserData> LoadMonitoredUserData(CancellationToken cancelToken)
        {
            // Keyed case-insensitively by NativeGuid; a repeated NativeGuid makes Add throw.
            var monitoredUserItems = new Dictionary<string, GarsaviaAdMonitoredUserData>(StringComparer.OrdinalIgnoreCase);

            var searchRoot = AdContainerId.GarsaviaMonitoredUsers().DistinguishedName.ToString();

            var builder = new LdapFilterBuilder();
            builder.UsingOperator(LdapFilterExpressionOperator.And).AddCriterion(AdAttribNames.ObjectCategory, LdapFilterCriterionOperator.Equal, ObjectCategories.Container);

            int count = 0;
            adDataAccessProvider.PagedSearch(searchRoot, SearchScope.OneLevel, builder.Build(), new string[] { "url", AdAttribNames.ObjectGuid}, (LdapDirectoryObject rec) =>
            {
                count++;
                StatusUpdate?.Invoke(this, new StatusUpdateEventArgs($"Loading monitored user record {count} {rec.DistinguishedName}..."));
                // Every tenth record sleeps and checks cancellation; returning on cancellation
                // only leaves this record's callback.
                if (count % 10 == 0) if (ThrottleIfNeededAndCheckForCancel(cancelToken)) return;

                if (rec.DistinguishedName.Contains("FREE-")) return;
                GarsaviaAdMonitoredUserData item = null;
                try
                {
                    item = rec.ReadUrlPayload<GarsaviaAdMonitoredUserData>();
                }
                catch (Exception ex)
                {
                    loggerService.Warn(LogEventCategory.EntityEnumeration, LogEventFunctionalArea.PolicyEnforcement, "Invalid GarsaviaAdMonitoredUserData data in " + rec.DistinguishedName + ": " + ex.Message);
                }
                if (item == null)
                {
                    // Unlike compromise records, a missing payload becomes a default record; its
                    // empty NativeGuid is then filled from the container name and written back
                    // below.
                    loggerService.Debug(LogEventCategory.EntityEnumeration, LogEventFunctionalArea.PolicyEnforcement, "Missing GarsaviaAdMonitoredUserData data in " + rec.DistinguishedName + " - creating record.");
                    item = new GarsaviaAdMonitoredUserData()
                    {
                        HasPassword = true,
                        HasNtlmHash = true
                    };
                }

                if (string.IsNullOrWhiteSpace(item.NativeGuid))
                {
                    loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration,
                        "Missing [MonitoredUser.NativeGuid] from " 
                        + rec.DistinguishedName 
                        + ", attempting to fill with container name. Contents of " +
                        "'url' attribute: " + Environment.NewLine +
                        rec.Attributes["url"]?.Value?.AsString() + Environment.NewLine + "Stack: " +
                        Environment.NewLine + Environment.StackTrace);
                    // The container's RDN value becomes the NativeGuid, and the record is used
                    // only if the write succeeds.
                    var dn = DistinguishedName.Create(rec.DistinguishedName);
                    item.NativeGuid = dn.Name;
                    try
                    {
                        adDataAccessProvider.WriteUrlPayload(rec.DistinguishedName, item);
                    }
                    catch(Exception ex)
                    {
                        loggerService.Error(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, ex,
                            "Unable to update MonitoredUser record for missing NativeGuid on container: " +
                            rec.DistinguishedName + ". Skipping record.");
                        return;
                    }
                }

                if(string.IsNullOrWhiteSpace(item.NativeGuid))
                {
                    loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.EntityEnumeration, "Still Missing [MonitoredUser.NativeGuid] from " + rec.DistinguishedName + ". Skipping record.");
                }
                else
                {
                    monitoredUserItems.Add(item.NativeGuid, item);
                }
            }, cancelToken);

            return monitoredUserItems;
        }



        private ActiveDirectoryUser CreateActiveDirectoryUserItem(
            LdapDirectoryObject userRecord,
            SelmeRioSharedSettingsV5.MonitoringPolicy policy,
            SelmeRioSharedSettings settings,
            IDictionary<string, GarsaviaAdMonitoredUserData> monitoredUserItems,
            CompromiseTrackingItem compromiseTrackingItem,
            IAdAccessIssueStatusReporter ldapObjectSkipper)
        {
            // A missing or blank objectGuid means no item can be keyed, so the record is reported
            // and no user item is returned.
            var nativeGuid = userRecord.Attributes[AdAttribNames.ObjectGuid]?.Value?.AsNativeGuid();
            if(string.IsNullOrWhiteSpace(nativeGuid))
            {
                ldapObjectSkipper.ReportSkippedObject(userRecord, new[] { AdAttribNames.ObjectGuid});
                return null;
            }

            // Users without a stored record get a new in-memory record with only NativeGuid and
            // sAMAccountName; it is not written back.
            if (!monitoredUserItems.TryGetValue(nativeGuid, out GarsaviaAdMonitoredUserData monitoredUserData))
            {
                monitoredUserData = new GarsaviaAdMonitoredUserData
                {
                    NativeGuid = nativeGuid,
                    AccountName = userRecord.Attributes["sAMAccountName"]?.Value?.AsString()
                };
            }
            var userItem = userLoader.CreateUserItemFromLdapObject(
                userRecord, policy?.Id, compromiseTrackingItem, monitoredUserData, settings, true, ldapObjectSkipper);
            // A null result from the loader means the user is not reported; otherwise the
            // effective policy fields are set here, with null id and name when no policy applies.
            if(userItem != null)
            {
                userItem.EffectivePolicyId = policy?.Id;
                userItem.EffectivePolicyName = policy?.Name;
                userItem.IsUnderAnyPolicy = policy != null;
                return userItem;

            }
            return null; 
        }
    }
}
