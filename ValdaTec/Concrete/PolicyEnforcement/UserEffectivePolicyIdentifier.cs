/*
 * Works out which enabled monitoring policy, if any, applies to one Active Directory user.
 * GetEffectiveUserPolicy finds the user by account name or UPN. GetEffectiveUserPolicyInternal
 * then loads the user's parent container, the groups from memberOf plus the primary group
 * (following nested memberOf links when any policy allows recursion), and the parent containers of
 * those groups, all into case-insensitive dictionaries built fresh for each call.
 * EnumeratePoliciesForMatch walks the policies in order and returns the first one that names the
 * user, one of the user's groups, or a container holding the user or one of its groups. Objects
 * without a usable objectGUID are reported to the caller's IAdAccessIssueStatusReporter and left
 * out; each stage is timed and logged at debug level.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Resources;
using System.ServiceProcess;
using System.Threading;
using Autofac;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.Ldap.Filters;
using ValdaTec.Models.PolicyEnforcement;
using ValdaTec.Concrete.ActiveDirectory;

namespace ValdaTec.Concrete.PolicyEnforcement
{
	public class UserEffectivePolicyIdentifier : IUserEffectivePolicyIdentifier
	{
		//
		// Fields and constructor for UserEffectivePolicyIdentifier
		//

		private readonly IAdDataAccessProvider adDataAccessProvider;
		private readonly ILoggerService loggerService;
		/// <summary>
		/// Called to create a separate stopwatch for each timed scope, so the aggregate timing and
		/// the per-step or per-policy timings do not share one counter.
		/// </summary>
		private readonly Func<IStopwatch> stopwatchFactory;

		public UserEffectivePolicyIdentifier(IAdDataAccessProvider adDataAccessProvider, ILoggerService loggerService, Func<IStopwatch> stopwatchFactory)
		{
			this.adDataAccessProvider = adDataAccessProvider;
			this.loggerService = loggerService;
			this.stopwatchFactory = stopwatchFactory;
		}

		//
		// Methods implemented from IUserEffectivePolicyIdentifier
		//

		public GetEffectiveUserPolicyResult GetEffectiveUserPolicy(SelmeRioSharedSettings settings, string domain, string username, IAdAccessIssueStatusReporter ldapObjectSkipper)
		{
			// Materialised once so the emptiness check and the later matching see the same
			// policies in the same order; that order decides which policy wins when several match.
			var enabledPolicies = settings.EnabledMonitoringPolicies.ToArray();

			if (!enabledPolicies.Any())
			{
				this.loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"User {domain}\{username} cannot be checked because there are no enabled policies configured.");

				// An empty result carries no distinguished name or GUID, unlike the result for a
				// user who was found but is not monitored, which carries both.
				return new GetEffectiveUserPolicyResult();
			}

			var sw = this.stopwatchFactory();

			// The user's domain default naming context is the base for the subtree search in
			// LoadUserRecord, so the search covers that whole domain partition.
			var userDefaultNamingContext = this.adDataAccessProvider.GetDomainNamingContexts(domainName: domain).DefaultNamingContext;

			var userRec = sw.ExecuteTimed(() => LoadUserRecord(userDefaultNamingContext: userDefaultNamingContext, username: username));

			this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"Loading user record took {sw.GetElapsedText()}");

			if (userRec == null)
			{
				this.loggerService.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"User cannot be checked because the account {domain}\{username} was not found.");

				return new GetEffectiveUserPolicyResult();
			}

			// The user record reaching this call is non-null, and the policy array is non-empty.
			return GetEffectiveUserPolicyInternal(policies: enabledPolicies, userRec: userRec, ldapObjectSkipper: ldapObjectSkipper);
		}

		//
		// Private function to assist with population of the transient object dictionaries
		// 

		private void AddOuToDicts(IDictionary<string, LdapDirectoryObject> ousByDn, IDictionary<string, LdapDirectoryObject> ousByNativeGuid, string nativeGuid, string dn, LdapDirectoryObject ldapDirectoryObject)
		{
			// Dictionary.Add throws ArgumentException on a duplicate key (compared
			// case-insensitively here) and ArgumentNullException, a subclass, on a null key. Both
			// are logged with the two keys and rethrown, which aborts the whole policy lookup.
			try
			{
				ousByDn.Add(dn, ldapDirectoryObject);
				ousByNativeGuid.Add(nativeGuid, ldapDirectoryObject);
			}
			catch (ArgumentException argumentException)
			{
				// A null key is one of the cases that reaches this catch, so it is shown as a
				// literal placeholder in the log text.
				var ouDn = dn ?? "NULL";
				var ouNativeGuid = nativeGuid ?? "NULL";

				this.loggerService.Error(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, argumentException, $@"Failed to add OU to tracking dictionaries. DN='{ouDn}' NativeGuid='{ouNativeGuid}'");

				throw;
			}
		}

		//
		// Private methods for assisting with policy matching logic
		//

		private GetEffectiveUserPolicyResult GetEffectiveUserPolicyInternal(SelmeRioSharedSettingsV5.MonitoringPolicy[] policies, LdapDirectoryObject userRec, IAdAccessIssueStatusReporter ldapObjectSkipper)
		{
			// Make sure there is work to do

			if (!policies.Any())
				return new GetEffectiveUserPolicyResult();

			// Build the necessary dictionaries for this function

			var groupsByDn = new Dictionary<string, LdapDirectoryObject>(StringComparer.OrdinalIgnoreCase);
			// The two OU indexes hold the same objects. The DN index serves parent-container
			// lookups, and the GUID index serves lookups by the GUIDs that policies store.
			// groupsByDn caches groups fetched by DN, so nested membership walks reuse records
			// instead of querying again.
			var ousByDn = new Dictionary<string, LdapDirectoryObject>(StringComparer.OrdinalIgnoreCase);
			var ousByNativeGuid = new Dictionary<string, LdapDirectoryObject>(StringComparer.OrdinalIgnoreCase);

			// Execute main logic in a timed fashion

			var sw = this.stopwatchFactory();

			// The whole resolution runs inside one timed lambda, and each early return leaves
			// through it, so the aggregate timing covers failed cases too.
			var policyResult = sw.ExecuteTimed(() =>
			{
				string parentDn;
				string[] memberGroupDns;
				Dictionary<string, LdapDirectoryObject> directMemberGroupRecs;
				Dictionary<string, LdapDirectoryObject> memberGroupRecs;
				bool recursiveChecksEnabled;
				int primaryGroupId;
				Dictionary<string, LdapDirectoryObject> memberGroupRecsByNativeGuid;
				Dictionary<string, LdapDirectoryObject> groupParentOUs;
				HashSet<string> groupParentOuDnsChecked;
				string parentOuNativeGuid;

				var stepStopwatch = this.stopwatchFactory();

				// Validate the objectGUID

				var userNativeGuid = userRec.Attributes["objectGUID"]?.Value?.AsNativeGuid();

				// Without a GUID the user cannot be compared with the user GUIDs stored in
				// policies, so the user is reported and an empty result is returned.
				if (string.IsNullOrWhiteSpace(userNativeGuid))
				{
					ldapObjectSkipper.ReportSkippedObject(userRec, "objectGUID");

					return new GetEffectiveUserPolicyResult();
				}

				// Get the parent OU for the user

				parentDn = DistinguishedName.CreateEscaped(userRec.DistinguishedName).GetParentDnString();

				// Example: the user "CN=U1,OU=Sales,DC=example,DC=com" has the parent DN
				// "OU=Sales,DC=example,DC=com", which is loaded with its objectGUID only.
				var parentOuRec = stepStopwatch.ExecuteTimed(() => this.adDataAccessProvider.GetObjectByDn(dn: parentDn, requiredAttributes: new[] { DirectoryObjectAttributes.ObjectGuid }));

				this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"Loading user parent container/OU record took {stepStopwatch.GetElapsedText()}");

				parentOuNativeGuid = parentOuRec?.Attributes["objectGUID"]?.Value?.AsNativeGuid();

				if (string.IsNullOrWhiteSpace(parentOuNativeGuid))
				{
					// parentOuRec may be null here when the parent DN was not found. The result
					// still carries the user's DN and GUID with no policy, the same shape as an
					// unmonitored user.
					ldapObjectSkipper.ReportSkippedObject(parentOuRec, "objectGUID");

					return new GetEffectiveUserPolicyResult(distinguishedName: userRec.DistinguishedName, nativeGuid: userNativeGuid, matchedPolicy: null);
				}

				// Seeding the user's own container means a group stored in the same container
				// finds it in ousByDn later, with no second query.
				AddOuToDicts(ousByDn: ousByDn, ousByNativeGuid: ousByNativeGuid, nativeGuid: parentOuNativeGuid, dn: parentDn, ldapDirectoryObject: parentOuRec);

				// Determine recursive status

				recursiveChecksEnabled = policies.Any(x => !x.MonitoredUsers.DisableRecursiveChecks);

				// Get the user groups

				memberGroupRecs = new Dictionary<string, LdapDirectoryObject>(StringComparer.OrdinalIgnoreCase);
				// directMemberGroupRecs is keyed by native GUID and holds only groups the user
				// belongs to directly. memberGroupRecs is keyed by DN and also gains nested groups
				// when recursion is enabled. Recursion is turned on for loading when at least one
				// policy allows it; each policy's own setting picks the dictionary later.
				directMemberGroupRecs = new Dictionary<string, LdapDirectoryObject>(StringComparer.OrdinalIgnoreCase);
				groupParentOUs = new Dictionary<string, LdapDirectoryObject>(StringComparer.OrdinalIgnoreCase);
				groupParentOuDnsChecked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				memberGroupRecsByNativeGuid = new Dictionary<string, LdapDirectoryObject>(StringComparer.OrdinalIgnoreCase);

				// memberOf lists direct group DNs but, in Active Directory, does not include the
				// primary group, which is resolved separately below. A missing attribute yields an
				// empty array.
				memberGroupDns = userRec.Attributes["memberOf"]?.Values?.Select(x => x.AsString())?.ToArray() ?? new string[] { };

				stepStopwatch.ExecuteTimed(() => LoadAllMemberOfGroupsPossiblyRecursive(memberGroupDns: memberGroupDns, ldapObjectSkipper: ldapObjectSkipper, directMemberGroupRecs: directMemberGroupRecs, memberGroupRecs: memberGroupRecs, recursiveChecksEnabled: recursiveChecksEnabled, groupsByDn: groupsByDn));

				this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"Loading user memberOf groups took {stepStopwatch.GetElapsedText()}");

				// Get the primary group of the user

				primaryGroupId = userRec.Attributes["primaryGroupID"]?.Value?.AsInt32() ?? 0;

				// primaryGroupID holds a relative ID; it becomes 0 when the attribute is absent,
				// and GetGroupFromSid treats 0 as no group.
				stepStopwatch.ExecuteTimed(() => LoadPrimaryGroupAndMemberOfGroups(primaryGroupId: primaryGroupId, ldapObjectSkipper: ldapObjectSkipper, directMemberGroupRecs: directMemberGroupRecs, memberGroupRecs: memberGroupRecs, recursiveChecksEnabled: recursiveChecksEnabled, groupsByDn: groupsByDn));

				this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"Loading the user's primary group and memberOf groups took {stepStopwatch.GetElapsedText()}");

				// Determine the parent Container/OUs of each of the user's groups

				stepStopwatch.ExecuteTimed(() => LoadAllMemberGroupParentOrgUnits(memberGroupRecs: memberGroupRecs, memberGroupRecsByNativeGuid: memberGroupRecsByNativeGuid, ldapObjectSkipper: ldapObjectSkipper, groupParentOUs: groupParentOUs, ousByNativeGuid: ousByNativeGuid, ousByDn: ousByDn, groupParentOuDnsChecked: groupParentOuDnsChecked));

				this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"Loading user memberOf groups parent container/OUs took {stepStopwatch.GetElapsedText()}");

				// Enumerate the policies for a successful match

				var matchedPolicy = stepStopwatch.ExecuteTimed(() => EnumeratePoliciesForMatch(policies: policies, userNativeGuid: userNativeGuid, userRec: userRec, parentOuNativeGuid: parentOuNativeGuid, memberGroupRecsByNativeGuid: memberGroupRecsByNativeGuid, directMemberGroupRecs: directMemberGroupRecs, memberGroupRecs: memberGroupRecs, groupParentOUs: groupParentOUs, ousByNativeGuid: ousByNativeGuid, ousByDn: ousByDn, ldapObjectSkipper: ldapObjectSkipper));

				this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"Evaluating policies in aggregate took {stepStopwatch.GetElapsedText()}");

				// EnumeratePoliciesForMatch returns a result object in every case, with
				// matchedPolicy null when nothing matched.
				return matchedPolicy;
			});

			this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"Effective policy identification for user {userRec.DistinguishedName} in aggregate took {sw.GetElapsedText()}");

			return policyResult;
		}

		/// <summary>
		/// Builds the group SID from the fixed prefix, the domain value and the group RID. For
		/// example, a RID of 513 gives "S-1-5-21-" + domainRid + "-513". The SecurityIdentifier
		/// constructor throws ArgumentException if the resulting string is not a valid SID.
		/// </summary>
		private LdapDirectoryObject GetGroupFromSid(int groupRid, IAdAccessIssueStatusReporter ldapObjectSkipper)
		{
			if (groupRid == 0)
				return null;

			var domainRid = this.adDataAccessProvider.GetDomainAttributes(null).DomainRid;
			var sid = $"{"S-1-5-21-"}{domainRid}-{groupRid}";
			var groupSd = new System.Security.Principal.SecurityIdentifier(sid);

			// memberOf is requested along with the GUID and SID so the recursive walk can read the
			// group's own memberships without fetching it again.
			var groupRec = this.adDataAccessProvider.GetObjectBySid(null, groupSd, new[] { DirectoryObjectAttributes.ObjectGuid, DirectoryObjectAttributes.ObjectSid, DirectoryObjectAttributes.MemberOf });

			if (groupRec == null)
				return null;

			// A group found without a usable GUID is reported by ValidateGroup and treated as not
			// found.
			return ValidateGroup(groupDirObj: groupRec, ldapObjectSkipper: ldapObjectSkipper) ? groupRec : null;
		}

		/// <summary>
		/// Matches person entries whose sAMAccountName or userPrincipalName equals the given name,
		/// so either logon form works. When several entries match, the first one the search returns
		/// is used; when none match, the result is null.
		/// </summary>
		private LdapDirectoryObject LoadUserRecord(string userDefaultNamingContext, string username)
		{
			var queryFilter = new LdapFilterBuilder()
				.UsingOperator(LdapFilterExpressionOperator.And)
				.AddCriterion("objectCategory", LdapFilterCriterionOperator.Equal, "person")
				.AddExpression(eb => eb.UsingOperator(LdapFilterExpressionOperator.Or)
					.AddCriterion("sAMAccountName", LdapFilterCriterionOperator.Equal, username)
					.AddCriterion("userPrincipalName", LdapFilterCriterionOperator.Equal, username))
				.Build();

			return this.adDataAccessProvider.Search(searchBase: userDefaultNamingContext, scope: SearchScope.Subtree, filter: queryFilter, requiredAttributes: new[] { DirectoryObjectAttributes.ObjectClass, DirectoryObjectAttributes.ObjectGuid, DirectoryObjectAttributes.MemberOf, DirectoryObjectAttributes.PrimaryGroupId }, cancelToken: CancellationToken.None).FirstOrDefault();
		}

		/// <summary>
		/// For each direct DN, a group already loaded as a nested group of an earlier entry is only
		/// marked as direct. Any other group is fetched, validated and added to both indexes, and
		/// then its memberOf chain is walked when recursion is enabled.
		/// </summary>
		private void LoadAllMemberOfGroupsPossiblyRecursive(string[] memberGroupDns, IAdAccessIssueStatusReporter ldapObjectSkipper, IDictionary<string, LdapDirectoryObject> directMemberGroupRecs, IDictionary<string, LdapDirectoryObject> memberGroupRecs, IDictionary<string, LdapDirectoryObject> groupsByDn, bool recursiveChecksEnabled)
		{
			foreach (var groupDn in memberGroupDns)
			{
				if (memberGroupRecs.TryGetValue(groupDn, out var knownGroupRec))
				{
					// The indexer is used instead of Add so a group reached through two paths does
					// not throw. The GUID exists because only validated groups enter
					// memberGroupRecs.
					directMemberGroupRecs[knownGroupRec.Attributes[DirectoryObjectAttributes.ObjectGuid].Value.AsNativeGuid()] = knownGroupRec;
				}
				else
				{
					var groupRec = FindSingleGroup(groupDn: groupDn, ldapObjectSkipper: ldapObjectSkipper, groupsByDn: groupsByDn);

					if (groupRec != null)
					{
						directMemberGroupRecs.Add(groupRec.Attributes[DirectoryObjectAttributes.ObjectGuid].Value.AsNativeGuid(), groupRec);
						// Keyed by the record's DN, and compared case-insensitively, so the
						// recursive call below finds this group already present and only walks its
						// memberOf values.
						memberGroupRecs.Add(groupRec.DistinguishedName, groupRec);
					}

					if (recursiveChecksEnabled)
					{
						FindAllMemberOfGroupsForGroup(groupDn: groupDn, memberGroupRecs: memberGroupRecs, groupsByDn: groupsByDn, ldapObjectSkipper: ldapObjectSkipper);
					}
				}
			}
		}

		/// <summary>
		/// The primary group is treated as one more direct group. When it was already reached as a
		/// nested group, it is only marked as direct and its memberships are not walked again.
		/// </summary>
		private void LoadPrimaryGroupAndMemberOfGroups(int primaryGroupId, IAdAccessIssueStatusReporter ldapObjectSkipper, IDictionary<string, LdapDirectoryObject> directMemberGroupRecs, IDictionary<string, LdapDirectoryObject> memberGroupRecs, IDictionary<string, LdapDirectoryObject> groupsByDn, bool recursiveChecksEnabled)
		{
			var primaryGroupRec = GetGroupFromSid(groupRid: primaryGroupId, ldapObjectSkipper: ldapObjectSkipper);

			if (primaryGroupRec == null)
				return;

			if (memberGroupRecs.ContainsKey(primaryGroupRec.DistinguishedName))
			{
				// The indexer overwrites any entry, so marking a group as direct twice is
				// harmless.
				directMemberGroupRecs[primaryGroupRec.Attributes[DirectoryObjectAttributes.ObjectGuid].Value.AsNativeGuid()] = primaryGroupRec;
				return;
			}

			var primaryGroupNativeGuid = primaryGroupRec.Attributes[DirectoryObjectAttributes.ObjectGuid].Value.AsNativeGuid();

			if (primaryGroupNativeGuid == null)
			{
				ldapObjectSkipper.ReportSkippedObject(primaryGroupRec, DirectoryObjectAttributes.ObjectGuid);
			}
			else
			{
				directMemberGroupRecs.Add(primaryGroupNativeGuid, primaryGroupRec);
				memberGroupRecs.Add(primaryGroupRec.DistinguishedName, primaryGroupRec);

				if (recursiveChecksEnabled)
				{
					FindAllMemberOfGroupsForGroup(groupDn: primaryGroupRec.DistinguishedName, memberGroupRecs: memberGroupRecs, groupsByDn: groupsByDn, ldapObjectSkipper: ldapObjectSkipper);
				}
			}
		}

		/// <summary>
		/// Indexes every loaded group, direct and nested, by GUID for the recursive group check. It
		/// then resolves each distinct parent container once, reusing containers already cached,
		/// and records it in groupParentOUs keyed by the container's GUID.
		/// </summary>
		private void LoadAllMemberGroupParentOrgUnits(IDictionary<string, LdapDirectoryObject> memberGroupRecs, IDictionary<string, LdapDirectoryObject> memberGroupRecsByNativeGuid, IAdAccessIssueStatusReporter ldapObjectSkipper, IDictionary<string, LdapDirectoryObject> groupParentOUs, IDictionary<string, LdapDirectoryObject> ousByNativeGuid, IDictionary<string, LdapDirectoryObject> ousByDn, ISet<string> groupParentOuDnsChecked)
		{
			foreach (var groupRec in memberGroupRecs.Values)
			{
				memberGroupRecsByNativeGuid.Add(groupRec.Attributes[DirectoryObjectAttributes.ObjectGuid].Value.AsNativeGuid(), groupRec);

				var parentDn = DistinguishedName.CreateEscaped(groupRec.DistinguishedName).GetParentDnString();

				// HashSet.Add returns false for a parent DN already handled, so ten groups in one
				// container cost a single lookup. A parent that fails to resolve also stays in the
				// set and is not tried again.
				if (!groupParentOuDnsChecked.Add(parentDn))
					continue;

				string groupParentOuNativeGuid;

				if (!ousByDn.TryGetValue(parentDn, out var ou))
				{
					ou = this.adDataAccessProvider.GetObjectByDn(dn: parentDn, requiredAttributes: new[] { DirectoryObjectAttributes.ObjectGuid });

					groupParentOuNativeGuid = ou?.Attributes[DirectoryObjectAttributes.ObjectGuid]?.Value?.AsNativeGuid();

					if (string.IsNullOrWhiteSpace(groupParentOuNativeGuid))
					{
						ldapObjectSkipper.ReportSkippedObject(ou, DirectoryObjectAttributes.ObjectGuid);
						continue;
					}

					AddOuToDicts(ousByDn: ousByDn, ousByNativeGuid: ousByNativeGuid, nativeGuid: groupParentOuNativeGuid, dn: parentDn, ldapDirectoryObject: ou);
				}
				else
				{
					// Containers enter ousByDn only after their GUID has been checked, so this
					// read has a value.
					groupParentOuNativeGuid = ou.Attributes[DirectoryObjectAttributes.ObjectGuid].Value.AsNativeGuid();
				}

				groupParentOUs.Add(groupParentOuNativeGuid, ou);
			}
		}

		/// <summary>
		/// Policies are tried in array order. Within each policy the checks run as directly listed
		/// users, then groups, then containers, and the first hit returns. The policy's
		/// DisableRecursiveChecks flag chooses between all loaded groups and direct groups only,
		/// and between any ancestor container and the immediate parent container only.
		/// </summary>
		private GetEffectiveUserPolicyResult EnumeratePoliciesForMatch(SelmeRioSharedSettingsV5.MonitoringPolicy[] policies, string userNativeGuid, LdapDirectoryObject userRec, string parentOuNativeGuid, IDictionary<string, LdapDirectoryObject> memberGroupRecsByNativeGuid, IDictionary<string, LdapDirectoryObject> directMemberGroupRecs, IDictionary<string, LdapDirectoryObject> memberGroupRecs, IDictionary<string, LdapDirectoryObject> groupParentOUs, IDictionary<string, LdapDirectoryObject> ousByNativeGuid, IDictionary<string, LdapDirectoryObject> ousByDn, IAdAccessIssueStatusReporter ldapObjectSkipper)
		{
			var sw = this.stopwatchFactory();

			foreach (var policy in policies)
			{
				// Each policy's checks run in their own timed lambda, so the debug log reports the
				// cost of every policy that was evaluated.
				var result = sw.ExecuteTimed(() =>
				{
					foreach (var directlyMonitoredUserPath in policy.MonitoredUsers.Users)
					{
						if (String.Equals(directlyMonitoredUserPath.NativeGuid, userNativeGuid, StringComparison.OrdinalIgnoreCase))
						{
							this.loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"User {userRec.DistinguishedName} matched to policy {policy.Name} ({policy.Id}) - Directly monitored user");

							return new GetEffectiveUserPolicyResult(distinguishedName: userRec.DistinguishedName, nativeGuid: userNativeGuid, matchedPolicy: policy);
						}
					}

					foreach (var monitoredGroupPath in policy.MonitoredUsers.Groups)
					{
						// If recursive checks are not disabled it will behave like a contains check

						if (!policy.MonitoredUsers.DisableRecursiveChecks)
						{
							// memberGroupRecsByNativeGuid includes nested groups only because
							// recursion was enabled while loading, which is true whenever this
							// policy allows it.
							if (memberGroupRecsByNativeGuid.ContainsKey(monitoredGroupPath.NativeGuid))
							{
								this.loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"User {userRec.DistinguishedName} matched to policy {policy.Name} ({policy.Id}) - Monitored under the group {monitoredGroupPath.DisplayName}");

								return new GetEffectiveUserPolicyResult(distinguishedName: userRec.DistinguishedName, nativeGuid: userNativeGuid, matchedPolicy: policy);
							}
						}
						else
						{
							if (directMemberGroupRecs.ContainsKey(monitoredGroupPath.NativeGuid))
							{
								this.loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"User {userRec.DistinguishedName} matched to policy {policy.Name} ({policy.Id}) - Monitored under the group {monitoredGroupPath.DisplayName}");

								return new GetEffectiveUserPolicyResult(distinguishedName: userRec.DistinguishedName, nativeGuid: userNativeGuid, matchedPolicy: policy);
							}
						}
					}

					foreach (var monitoredOuPath in policy.MonitoredUsers.ContainersOUs)
					{
						if (!policy.MonitoredUsers.DisableRecursiveChecks)
						{
							if (!ousByNativeGuid.TryGetValue(monitoredOuPath.NativeGuid, out var ou))
							{
								// A container named by a policy but not yet cached is fetched by
								// GUID and cached, so later policies naming it skip the query.
								ou = this.adDataAccessProvider.GetObjectByNativeGuid(domainName: null, nativeGuid: monitoredOuPath.NativeGuid, requiredAttributes: new[] { DirectoryObjectAttributes.ObjectGuid });

								if (ou != null)
								{
									AddOuToDicts(ousByDn: ousByDn, ousByNativeGuid: ousByNativeGuid, nativeGuid: monitoredOuPath.NativeGuid, dn: ou.DistinguishedName, ldapDirectoryObject: ou);
								}
								else
								{
									// No directory object exists to report, so this overload
									// receives the GUID and display name from the policy instead.
									ldapObjectSkipper.ReportSkippedObject(DirectoryObjectAttributes.ObjectGuid, monitoredOuPath.NativeGuid, monitoredOuPath.DisplayName);
								}
							}

							if (ou != null)
							{
								// This is a plain suffix test. For example, the container
								// "OU=Sales,DC=example,DC=com" matches the user
								// "CN=U1,OU=East,OU=Sales,DC=example,DC=com" at any depth.
								if (userRec.DistinguishedName.EndsWith(ou.DistinguishedName, StringComparison.OrdinalIgnoreCase))
								{
									this.loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"User {userRec.DistinguishedName} matched to policy {policy.Name} ({policy.Id}) - Monitored under the Container/OU {monitoredOuPath.DisplayName}");

									return new GetEffectiveUserPolicyResult(distinguishedName: userRec.DistinguishedName, nativeGuid: userNativeGuid, matchedPolicy: policy);
								}

								// The same suffix test applies to each loaded group, so a user
								// whose group sits anywhere below the monitored container also
								// matches.
								foreach (var memberGroupRec in memberGroupRecs.Values)
								{
									if (memberGroupRec.DistinguishedName.EndsWith(ou.DistinguishedName, StringComparison.OrdinalIgnoreCase))
									{
										this.loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"User {userRec.DistinguishedName} matched to policy {policy.Name} ({policy.Id}) - Monitored under the Container/OU {monitoredOuPath.DisplayName}");

										return new GetEffectiveUserPolicyResult(distinguishedName: userRec.DistinguishedName, nativeGuid: userNativeGuid, matchedPolicy: policy);
									}
								}
							}
						}
						else
						{
							// Without recursion, a container matches only when it is the user's
							// immediate parent, which was captured by GUID earlier.
							if (String.Equals(monitoredOuPath.NativeGuid, parentOuNativeGuid, StringComparison.OrdinalIgnoreCase))
							{
								this.loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"User {userRec.DistinguishedName} matched to policy {policy.Name} ({policy.Id}) - Monitored under the Container/OU {monitoredOuPath.DisplayName}");

								return new GetEffectiveUserPolicyResult(distinguishedName: userRec.DistinguishedName, nativeGuid: userNativeGuid, matchedPolicy: policy);
							}

							// groupParentOUs covers the parents of all loaded groups and serves as
							// a quick pre-check. The Any then keeps only direct groups whose
							// immediate parent, looked up by DN in ousByDn, has the monitored
							// GUID.
							if (groupParentOUs.ContainsKey(monitoredOuPath.NativeGuid) && directMemberGroupRecs.Values.Any(g => ousByDn.TryGetValue(DistinguishedName.CreateEscaped(g.DistinguishedName).GetParentDnString(), out var directGroupOu) && String.Equals(directGroupOu.Attributes[DirectoryObjectAttributes.ObjectGuid]?.Value?.AsNativeGuid(), monitoredOuPath.NativeGuid, StringComparison.OrdinalIgnoreCase)))
							{
								this.loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"User {userRec.DistinguishedName} matched to policy {policy.Name} ({policy.Id}) - Monitored under the Container/OU {monitoredOuPath.DisplayName}");

								return new GetEffectiveUserPolicyResult(distinguishedName: userRec.DistinguishedName, nativeGuid: userNativeGuid, matchedPolicy: policy);
							}
						}
					}

					// null tells the outer loop that this policy did not match, so the loop moves
					// on to the next policy.
					return null;
				});

				this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"Evaluating policy {policy.Name} took {sw.GetElapsedText()}");

				if (result != null)
					return result;
			}

			this.loggerService.Info(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $@"User {userRec.DistinguishedName} is not monitored.");

			// A user who was found but matched no policy still gets the DN and GUID back, with a
			// null policy.
			return new GetEffectiveUserPolicyResult(distinguishedName: userRec.DistinguishedName, nativeGuid: userNativeGuid, matchedPolicy: null);
		}

		/// <summary>
		/// Returns true when objectGUID yields a non-blank native GUID. Otherwise it reports the
		/// object and returns false, and every caller then treats the group as absent.
		/// </summary>
		private bool ValidateGroup(LdapDirectoryObject groupDirObj, IAdAccessIssueStatusReporter ldapObjectSkipper)
		{
			var groupNativeGuid = groupDirObj.Attributes[DirectoryObjectAttributes.ObjectGuid]?.Value?.AsNativeGuid();

			if (string.IsNullOrWhiteSpace(groupNativeGuid))
			{
				ldapObjectSkipper.ReportSkippedObject(groupDirObj, DirectoryObjectAttributes.ObjectGuid);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Only found and valid groups are cached. A DN that was missing or invalid returns null
		/// each time and is queried again on the next request.
		/// </summary>
		private LdapDirectoryObject FindSingleGroup(string groupDn, IAdAccessIssueStatusReporter ldapObjectSkipper, IDictionary<string, LdapDirectoryObject> groupsByDn)
		{
			if (!groupsByDn.TryGetValue(groupDn, out var grpRec))
			{
				grpRec = this.adDataAccessProvider.GetObjectByDn(dn: groupDn, requiredAttributes: new[] { DirectoryObjectAttributes.ObjectSid, DirectoryObjectAttributes.ObjectGuid, DirectoryObjectAttributes.MemberOf });

				if (grpRec != null)
				{
					if (!ValidateGroup(groupDirObj: grpRec, ldapObjectSkipper: ldapObjectSkipper))
						return null;

					groupsByDn.Add(groupDn, grpRec);
				}
			}

			return grpRec;
		}

		/// <summary>
		/// Walks memberOf links depth-first, using memberGroupRecs as the visited set: a group is
		/// added before its parents are visited, and parents already present are skipped. Example:
		/// if A is a member of B and B is a member of A, visiting A adds A, then B is added, and A
		/// is skipped, so the walk ends.
		/// </summary>
		private void FindAllMemberOfGroupsForGroup(string groupDn, IDictionary<string, LdapDirectoryObject> memberGroupRecs, IDictionary<string, LdapDirectoryObject> groupsByDn, IAdAccessIssueStatusReporter ldapObjectSkipper)
		{
			if (!memberGroupRecs.TryGetValue(groupDn, out var grpRec))
			{
				grpRec = FindSingleGroup(groupDn: groupDn, ldapObjectSkipper: ldapObjectSkipper, groupsByDn: groupsByDn);

				if (grpRec != null)
					memberGroupRecs.Add(groupDn, grpRec);
			}

			if (grpRec != null)
			{
				// A group with no memberOf values ends this branch of the walk.
				var grpRecMembers = grpRec.Attributes[DirectoryObjectAttributes.MemberOf]?.Values?.Select(x => x.AsString())?.ToArray() ?? new string[] {};

				foreach (var member in grpRecMembers)
				{
					if (!memberGroupRecs.ContainsKey(member))
					{
						FindAllMemberOfGroupsForGroup(groupDn: member, memberGroupRecs: memberGroupRecs, groupsByDn: groupsByDn, ldapObjectSkipper: ldapObjectSkipper);
					}
				}
			}
		}
	}
}
