/*
 * Builds a JSON-serializable map of monitoring policies and the directory containers, groups and
 * users they cover, along with an in-memory index by distinguished name. InitFromSettings fills in
 * only the policies. Objects are added to the lists and registered in the index through UpdateMap,
 * and FindObjectByDistinguishedName reads from that index. The index, NativeGuid, AccountName and
 * CreatedRid are left out of JSON, so a deserialized map has an empty index until UpdateMap runs
 * again for each object. Display names come from per-type static counters that every map in the
 * process shares.
 */
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SolraLio.Models
{
	public class OrgMap
	{
		/// <summary>
		/// Uses the default ordinal, case-sensitive comparer, so two DNs that differ only in case
		/// become separate entries.
		/// </summary>
		[JsonIgnore]
		internal Dictionary<string, OrgMapAdObject> dnLookup = new Dictionary<string, OrgMapAdObject>();

		public List<OrgMapPolicy> Policies { get; set; } = new List<OrgMapPolicy>();

		public List<OrgMapPolicyOrgUnitOrContainer> ContainersAndOrgUnits { get; set; } = new List<OrgMapPolicyOrgUnitOrContainer>();

		public List<OrgMapPolicyGroup> Groups { get; set; } = new List<OrgMapPolicyGroup>();

		public List<OrgMapPolicyUser> Users { get; set; } = new List<OrgMapPolicyUser>();

		/// <summary>
		/// Returns null when the DN is not indexed, and a null dn makes TryGetValue throw
		/// ArgumentNullException.
		/// </summary>
		public OrgMapAdObject FindObjectByDistinguishedName(string dn)
		{
			if (dnLookup.TryGetValue(dn, out var ret))
			{
				return ret;
			}

			return null;
		}

		/// <summary>
		/// Creates one policy per enabled settings policy, in settings order, while the object
		/// lists and the DN index start empty.
		/// </summary>
		public static OrgMap InitFromSettings(SelmeRioSharedSettings settings)
		{
			var ret = new OrgMap()
			{
				Policies = settings.EnabledMonitoringPolicies.Select(x => new OrgMapPolicy(x)).ToList()
			};

			return ret;
		}
	}

	public class OrgMapPolicy
	{
		public List<string> MonitoredOrgUnits { get; set; } = new List<string>();
		public List<string> MonitoredUsers { get; set; } = new List<string>();
		public List<string> MonitoredGroups { get; set; } = new List<string>();

		[JsonConstructorAttribute]
		public OrgMapPolicy()
		{
		}

		/// <summary>
		/// Keeps the whole configured policy and also copies its Id and Name into top-level
		/// properties.
		/// </summary>
		public OrgMapPolicy(SelmeRioSharedSettingsV5.MonitoringPolicy configuredPolicy)
		{
			ConfiguredPolicy = configuredPolicy;
			Id = configuredPolicy.Id;
			Name = configuredPolicy.Name;
		}

		public string Id { get; set; }
		public string Name { get; set; }
		public SelmeRioSharedSettingsV5.MonitoringPolicy ConfiguredPolicy { get; set; }
	}

	public abstract class OrgMapAdObject
	{
		protected OrgMapAdObject()
		{ }

		protected OrgMapAdObject(string parentDistinguishedName, string distinguishedName, string nativeGuid, string accountName)
		{
			ParentDistinguishedName = parentDistinguishedName;
			DistinguishedName = distinguishedName;
			NativeGuid = nativeGuid;
			AccountName = accountName;
		}

		public string DistinguishedName { get; set; }

		/// <summary>
		/// Getter-only, so only the protected constructor sets it, and JSON deserialization leaves
		/// it null.
		/// </summary>
		[JsonIgnore]
		public string NativeGuid { get; }
		[JsonIgnore]
		public string AccountName { get; }
		public string ParentDistinguishedName { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// Skips null or blank DNs. A DN that is already indexed makes Dictionary.Add throw
		/// ArgumentException, so each object can be registered only once per map.
		/// </summary>
		public void UpdateMap(OrgMap map)
		{
			if (!string.IsNullOrWhiteSpace(DistinguishedName))
			{
				map.dnLookup.Add(DistinguishedName, this);
			}
		}
	}

	public class OrgMapPolicyOrgUnitOrContainer : OrgMapAdObject
	{
		private static int lastId = 1;

		[JsonConstructorAttribute]
		public OrgMapPolicyOrgUnitOrContainer()
		{ }

		public OrgMapPolicyOrgUnitOrContainer(string parentDistinguishedName, string distinguishedName, string nativeGuid) : base(parentDistinguishedName, distinguishedName, nativeGuid, null)
		{
			// The counter starts at 1 and pads to eight digits, giving OrgUnit00000001 and then
			// OrgUnit00000002. Parameterless construction does not advance it.
			Name = $"OrgUnit{lastId++:D8}";
		}
	}

	public class OrgMapPolicyGroup : OrgMapAdObject
	{
		private static int lastId = 1;
		public int Rid { get; set; }
		[JsonIgnore]
		public int CreatedRid { get; set; }
		public List<string> MemberOf { get; set; } = new List<string>();
		public List<string> Members { get; set; } = new List<string>();

		[JsonConstructorAttribute]
		public OrgMapPolicyGroup()
		{ }

		public OrgMapPolicyGroup(int rid, string parentDistinguishedName, string distinguishedName, string nativeGuid, string accountName) : base(parentDistinguishedName, distinguishedName, nativeGuid, accountName)
		{
			Rid = rid;
			Name = $"Group{lastId++:D8}";
		}
	}

	public class OrgMapPolicyUser : OrgMapAdObject
	{
		private static int lastId = 1;
		public int PrimaryGroupId { get; set; }
		public List<string> MemberOf { get; set; } = new List<string>();

		[JsonConstructorAttribute]
		public OrgMapPolicyUser()
		{ }

		public OrgMapPolicyUser(int primaryGroupId, string parentDistinguishedName, string distinguishedName, string nativeGuid, string accountName) : base(parentDistinguishedName, distinguishedName, nativeGuid, accountName)
		{
			PrimaryGroupId = primaryGroupId;
			Name = $"User{lastId++:D8}";
		}
	}
}
