/*
 * Builds an anonymized organisation map of the domain's users, groups and their parent containers,
 * and writes it as indented JSON to OrgMap.json in the app data folder. Build runs the steps in a
 * fixed order: it maps users, then groups, while the access-issue reporter is active, then
 * resolves each policy's monitored paths to distinguished names, then rewrites every naming
 * context, and only then serializes. Records lacking a required attribute are reported to the
 * reporter and skipped rather than failing the run. The map object is the shared state that each
 * private step reads and changes in turn.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using SolraLio.Abstract;
using SolraLio.Models;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using static ValdaTec.Constants;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.Ldap.Filters;
using Newtonsoft.Json;

namespace SolraLio.Concrete
{
	public class OrgMapBuilder : IOrgMapBuilder
	{
		private readonly IFileOperations fileOperations;
		private readonly IAdDataAccessProvider adDataAccessProvider;
		/// <summary>
		/// Collects directory objects that could not be read fully; Build brackets the directory
		/// scans with its Begin and End and prints its skipped objects at the end.
		/// </summary>
		private readonly IAdAccessIssueStatusReporter skipper;

		public OrgMapBuilder(IFileOperations fileOperations,
		                     IAdDataAccessProvider adDataAccessProvider,
		                     IAdAccessIssueStatusReporter skipper)
		{
			this.fileOperations = fileOperations;
			this.adDataAccessProvider = adDataAccessProvider;
			this.skipper = skipper;
		}

		/// <summary>
		/// The order matters: policy mapping must come after the scans and before anonymizing,
		/// because the DNs it adds to each policy are rewritten by AnonymizeDistinguishedNames. The
		/// try/finally ensures the reporter's End is called even if a scan throws.
		/// </summary>
		public void Build(SelmeRioSharedSettings settings)
		{
			OrgMap map = OrgMap.InitFromSettings(settings);
			string defaultNamingContext = adDataAccessProvider.GetDomainNamingContexts().DefaultNamingContext;
			skipper.Begin(AdAccessSource.OrgMap);
			try
			{
				MapAllDomainUsers(map, defaultNamingContext);
				MapAllDomainGroups(map, defaultNamingContext);
			}
			finally
			{
				skipper.End();
			}

			UpdatePolicyMappings(map);

			AnonymizeDistinguishedNames(map, defaultNamingContext);
			
			string mapFile = Path.Combine(LocalStorage.CurrentAppDataFolder, "OrgMap.json");
			Console.WriteLine("Creating org map in file " + mapFile);
			WriteMapToFile(map, mapFile);

			Console.WriteLine($"Mapped {map.Users.Count} user(s), {map.Groups.Count} group(s), and {map.ContainersAndOrgUnits.Count} org unit(s).");

			// Each entry pairs a skipped object's DN with the attribute names that were missing
			// for it.
			var objectsThatWereSkipped = skipper.GetSkippedObjects();
			if (objectsThatWereSkipped.Any())
			{
				Console.WriteLine($"{objectsThatWereSkipped.Count} AD object(s) could not be accessed:");
				foreach (KeyValuePair<string, IEnumerable<string>> kvp in objectsThatWereSkipped)
				{
					Console.WriteLine("DN: " + kvp.Key + " - Missing Attribute(s): (" + string.Join(", ", kvp.Value) + ")");
				}
			}
			
			Console.WriteLine("Done.");
		}

		private void WriteMapToFile(OrgMap map, string filename)
		{
			// FileMode.Create overwrites any earlier map, and FileShare.Read lets other readers
			// open the file while it is written.
			using (Stream s = fileOperations.OpenFile(filename, FileMode.Create, FileAccess.Write, FileShare.Read))
			using (StreamWriter writer = new StreamWriter(s, Encoding.UTF8))
			{
				// Null properties are left out of the JSON instead of being written as null.
				JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
				                                                  {
					                                                  Formatting = Formatting.Indented,
					                                                  NullValueHandling = NullValueHandling.Ignore
				                                                  });
				serializer.Serialize(writer, map);
			}
		}

		/// <summary>
		/// Takes the text after the last dash of the SID string, e.g. "S-1-5-21-1-2-3-513" gives
		/// 513. Returns 0 for a null or blank SID or an unparsable tail, and the group scan treats
		/// 0 as failure.
		/// </summary>
		private int GetGroupRid(SecurityIdentifier sid)
		{
			string val = sid?.Value;
			if (!string.IsNullOrWhiteSpace(val))
			{
				string baseRidStr = val.Substring(val.LastIndexOf('-') + 1);
				if (int.TryParse(baseRidStr, out int baseRid))
					return baseRid;
			}

			return 0;
		}

		/// <summary>
		/// The And operator makes the filter match only entries that are both of class user and of
		/// category person.
		/// </summary>
		private void MapAllDomainUsers(OrgMap map, string defaultNamingContext)
		{
			LdapFilterBuilder builder = new LdapFilterBuilder();
			builder.UsingOperator(LdapFilterExpressionOperator.And)
			       .AddCriterion("objectClass", LdapFilterCriterionOperator.EqualTo, "user")
			       .AddCriterion("objectCategory", LdapFilterCriterionOperator.EqualTo, "person");

			// The paged search streams each record to the callback; all records are gathered first
			// and processed afterwards, and the token means the search cannot be cancelled.
			List<LdapDirectoryObject> userRecords = new List<LdapDirectoryObject>();
			adDataAccessProvider.PagedSearch(defaultNamingContext,
			                                 SearchScope.Subtree,
			                                 builder.Build(),
			                                 new string[]
			                                 {
				                                 "objectClass",
				                                 "objectGUID",
				                                 "sAMAccountName",
				                                 "primaryGroupID",
				                                 "memberOf"
			                                 },
			                                 rec => { userRecords.Add(rec); },
			                                 CancellationToken.None);

			// The required attributes are checked in this order, and only the first missing one is
			// reported for a record before it is skipped.
			foreach (LdapDirectoryObject rec in userRecords)
			{
				string nativeGuid = rec.Attributes["objectGUID"]?.Value?.AsNativeGuid();
				if (nativeGuid == null)
				{
					skipper.ReportSkippedObject(rec, new[] { "objectGUID" });
					continue;
				}

				string[] objectClass = rec.Attributes["objectClass"]?.Values?.Select(x => x.AsString()).ToArray();
				if (objectClass == null)
				{
					skipper.ReportSkippedObject(rec, new[]
					                                 {
						                                 "objectClass"
					                                 });
					continue;
				}

				string accountName = rec.Attributes["sAMAccountName"]?.Value?.AsString();
				if (accountName == null)
				{
					skipper.ReportSkippedObject(rec, new[] { "sAMAccountName" });
					continue;
				}

				int? primaryGroupId = rec.Attributes["primaryGroupID"]?.Value?.AsInt32();
				if (primaryGroupId == null)
				{
					skipper.ReportSkippedObject(rec, new[]
					                                 {
						                                 "primaryGroupID"
					                                 });
					continue;
				}

				// memberOf is optional: a user with no group memberships gets an empty list
				// instead of being skipped.
				string[] memberOf = rec.Attributes["memberOf"]?.Values?.Select(x => x.AsString())?.ToArray() ?? new string[0];

				// When the parent container is not yet in the map, it is read from the directory
				// by its DN and added, so each mapped user has its parent container in
				// ContainersAndOrgUnits.
				string parentDn = DistinguishedName.Create(rec.DistinguishedName).GetParentDnString();
				OrgMapPolicyOrgUnitOrContainer parent = (OrgMapPolicyOrgUnitOrContainer)map.FindObjectByDistinguishedName(parentDn);
				
				if (map.FindObjectByDistinguishedName(parentDn) == null)
				{
					LdapDirectoryObject parentRecord = adDataAccessProvider.GetObjectByDn(parentDn, new[]{"objectGUID"});
					string parentNativeGuid = parentRecord.Attributes["objectGUID"]?.Value?.AsNativeGuid();
					parent = new OrgMapPolicyOrgUnitOrContainer(null, parentRecord.DistinguishedName, parentNativeGuid);
					parent.UpdateMap(map);
					map.ContainersAndOrgUnits.Add(parent);
				}
				
				// primaryGroupId is known to be non-null here, so GetValueOrDefault returns the
				// real value.
				OrgMapPolicyUser user = new OrgMapPolicyUser(primaryGroupId.GetValueOrDefault(), parentDn, rec.DistinguishedName, nativeGuid, accountName);
				user.MemberOf = memberOf.ToList();
				user.UpdateMap(map);
				Console.WriteLine("Found User: " + user.AccountName + " at " + user.DistinguishedName);
				map.Users.Add(user);
			}
		}

		/// <summary>
		/// Same flow as the user scan, but also reads objectSid, member and memberOf, and uses the
		/// group's RID as its identifier.
		/// </summary>
		private void MapAllDomainGroups(OrgMap map, string defaultNamingContext)
		{
			LdapFilterBuilder builder = new LdapFilterBuilder();
			builder.UsingOperator(LdapFilterExpressionOperator.And)
			       .AddCriterion("objectClass", LdapFilterCriterionOperator.EqualTo, "group");

			List<LdapDirectoryObject> groupRecords = new List<LdapDirectoryObject>();
			adDataAccessProvider.PagedSearch(defaultNamingContext,
			                                 SearchScope.Subtree,
			                                 builder.Build(),
			                                 new string[]
			                                 {
				                                 "objectClass",
				                                 "objectSid",
				                                 "objectGUID",
				                                 "sAMAccountName",
				                                 "member",
				                                 "memberOf"
			                                 },
			                                 rec => { groupRecords.Add(rec); },
			                                 CancellationToken.None);

			foreach (LdapDirectoryObject rec in groupRecords)
			{
				string nativeGuid = rec.Attributes["objectGUID"]?.Value?.AsNativeGuid();
				if (nativeGuid == null)
				{
					skipper.ReportSkippedObject(rec, new[] { "objectGUID" });
					continue;
				}

				string[] objectClass = rec.Attributes["objectClass"]?.Values?.Select(x => x.AsString()).ToArray();
				if (objectClass == null)
				{
					skipper.ReportSkippedObject(rec, new[]
					                                 {
						                                 "objectClass"
					                                 });
					continue;
				}

				string accountName = rec.Attributes["sAMAccountName"]?.Value?.AsString();
				if (accountName == null)
				{
					skipper.ReportSkippedObject(rec, new[] { "sAMAccountName" });
					continue;
				}
				
				// A missing SID, or one whose last part does not parse, gives RID 0, so the group
				// is reported under objectSid and skipped.
				SecurityIdentifier sid = rec.Attributes["objectSid"]?.Value?.AsSid();
				int groupRid = GetGroupRid(sid);
				if (groupRid == 0)
				{
					skipper.ReportSkippedObject(rec, new[] { "objectSid" });
					continue;
				}

				string[] memberOf = rec.Attributes["memberOf"]?.Values?.Select(x => x.AsString())?.ToArray() ?? new string[0];
				// A group with no member values gets an empty Members list.
				string[] members = rec.Attributes["member"]?.Values?.Select(x => x.AsString())?.ToArray() ?? new string[0];

				string parentDn = DistinguishedName.Create(rec.DistinguishedName).GetParentDnString();
				OrgMapPolicyOrgUnitOrContainer parent = (OrgMapPolicyOrgUnitOrContainer)map.FindObjectByDistinguishedName(parentDn);
				
				if (map.FindObjectByDistinguishedName(parentDn) == null)
				{
					LdapDirectoryObject parentRecord = adDataAccessProvider.GetObjectByDn(parentDn, new[]{"objectGUID"});
					string parentNativeGuid = parentRecord.Attributes["objectGUID"]?.Value?.AsNativeGuid();
					parent = new OrgMapPolicyOrgUnitOrContainer(null, parentRecord.DistinguishedName, parentNativeGuid);
					parent.UpdateMap(map);
					map.ContainersAndOrgUnits.Add(parent);
				}
				
				OrgMapPolicyGroup group = new OrgMapPolicyGroup(groupRid, parentDn, rec.DistinguishedName, nativeGuid, accountName);
				group.MemberOf = memberOf.ToList();
				group.Members = members.ToList();
				group.UpdateMap(map);
				Console.WriteLine("Found Group: " + group.AccountName + " at " + group.DistinguishedName);
				map.Groups.Add(group);
			}
		}

		private void UpdatePolicyMappings(OrgMap map)
		{
			// Looks up an object by native GUID with a null search base and returns its current
			// DN, or null when nothing is found.
			string GetDn(string nativeGuid)
			{
				LdapDirectoryObject ldo = adDataAccessProvider.GetObjectByNativeGuid(null, nativeGuid, new[]{"objectGUID"});
				return ldo?.DistinguishedName;
			}
			// Each policy's configured container, group and user paths are resolved to DNs; paths
			// whose DN comes back null or blank are dropped without a report.
			foreach (OrgMapPolicy policy in map.Policies)
			{
				foreach (ActiveDirectoryPath msPath in policy.ConfiguredPolicy.MonitoredUsers.ContainersOUs)
				{
					// The cast assumes every configured path is an ActiveDirectoryPathV5; any
					// other path type throws here.
					string dn = GetDn(((ActiveDirectoryPathV5)msPath).NativeGuid);
					if (!string.IsNullOrWhiteSpace(dn))
						policy.MonitoredOrgUnits.Add(dn);
				}
				
				foreach (ActiveDirectoryPath msPath in policy.ConfiguredPolicy.MonitoredUsers.Groups)
				{
					string dn = GetDn(((ActiveDirectoryPathV5)msPath).NativeGuid);
					if (!string.IsNullOrWhiteSpace(dn))
						policy.MonitoredGroups.Add(dn);
				}
				
				foreach (ActiveDirectoryPath msPath in policy.ConfiguredPolicy.MonitoredUsers.Users)
				{
					string dn = GetDn(((ActiveDirectoryPathV5)msPath).NativeGuid);
					if (!string.IsNullOrWhiteSpace(dn))
						policy.MonitoredUsers.Add(dn);
				}

				// Once resolved to DNs, the configured monitored users are replaced with a freshly
				// constructed control, so the written map describes them only through the DN
				// lists.
				policy.ConfiguredPolicy.MonitoredUsers = new SelmeRioSharedSettingsV5.MonitoredUsersControl();
			}
		}

		/// <summary>
		/// Rewrites the domain's naming context to DC=domain,DC=test in every DN the map holds.
		/// string.Replace matches case-sensitively, so a DN whose naming context differs in letter
		/// case keeps it.
		/// </summary>
		private void AnonymizeDistinguishedNames(OrgMap map, string defaultNamingContext)
		{
			Console.WriteLine("Anonymize: Replacing naming contexts in map...");
			// Maps each user's original DN to its rewritten DN, matched case-insensitively; it
			// must be filled before policies and groups are processed, as both look users up here.
			Dictionary<string, string> userDnMap = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
			string GetNewUserDn(OrgMapPolicyUser user)
			{
				// The user's DN is rebuilt from the rewritten parent DN plus an RDN made from
				// user.Name, not by text replacement. E.g. parent "OU=Staff,DC=corp,DC=example"
				// with naming context "DC=corp,DC=example" becomes "OU=Staff,DC=domain,DC=test",
				// and the user's RDN is appended to it.
				string dn = DistinguishedName.CreateFromParentAndNewChild(
					DistinguishedName.Create(user.ParentDistinguishedName.Replace(defaultNamingContext, "DC=domain,DC=test")),
					RelativeDistinguishedName.Create(user.Name)).ToString();
				// Dictionary.Add throws if two users share an original DN.
				userDnMap.Add(user.DistinguishedName, dn);
				return dn;
			}

			foreach (OrgMapPolicyUser user in map.Users)
			{
				// The parent is rewritten first, then GetNewUserDn runs while
				// user.DistinguishedName still holds the original DN, which is the key it records.
				user.ParentDistinguishedName = user.ParentDistinguishedName.Replace(defaultNamingContext, "DC=domain,DC=test");
				user.DistinguishedName = GetNewUserDn(user);
				user.MemberOf = user.MemberOf.Select(x => x.Replace(defaultNamingContext, "DC=domain,DC=test")).ToList();
			}

			foreach (OrgMapPolicy policy in map.Policies)
			{
				policy.MonitoredOrgUnits = policy.MonitoredOrgUnits
				                                 .Select(x => x.Replace(defaultNamingContext, "DC=domain,DC=test"))
				                                 .ToList();
				policy.MonitoredGroups = policy.MonitoredGroups
				                               .Select(x => x.Replace(defaultNamingContext, "DC=domain,DC=test"))
				                               .ToList();
				// A monitored user DN that matches a mapped user takes that user's rebuilt DN; any
				// other entry only has its naming context replaced.
				policy.MonitoredUsers = policy.MonitoredUsers
				                              .Select(x => userDnMap.TryGetValue(x, out string userDn)
					                                           ? userDn
					                                           : x.Replace(defaultNamingContext, "DC=domain,DC=test"))
				                              .ToList();
			}

			foreach (OrgMapPolicyGroup group in map.Groups)
			{
				group.DistinguishedName = group.DistinguishedName.Replace(defaultNamingContext, "DC=domain,DC=test");
				group.ParentDistinguishedName = group.ParentDistinguishedName.Replace(defaultNamingContext, "DC=domain,DC=test");
				// Members may be users or other objects, so a known user DN is swapped for its
				// rebuilt form and anything else gets only the naming-context replacement.
				group.Members = group.Members
				                     .Select(x => userDnMap.TryGetValue(x, out string userDn)
					                                  ? userDn
					                                  : x.Replace(defaultNamingContext, "DC=domain,DC=test"))
				                     .ToList();
				group.MemberOf = group.MemberOf.Select(x => x.Replace(defaultNamingContext, "DC=domain,DC=test")).ToList();
			}

			// Containers and org units, including parents added during the scans, only have their
			// naming context replaced.
			foreach (OrgMapPolicyOrgUnitOrContainer ouOrContainer in map.ContainersAndOrgUnits)
			{
				ouOrContainer.DistinguishedName = ouOrContainer.DistinguishedName
				                                               .Replace(defaultNamingContext, "DC=domain,DC=test");
			}
		}
	}
}
