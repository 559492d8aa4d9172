using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garsavia.Tests.SolraLioTool
{
    /// <summary>Each switch of SolraLio.exe, run through its Main on input made for it, against the stand-in domain.</summary>
    [Collection("Registry")]
    public class SolraLioSwitchTests : IClassFixture<ProductDomain>, IDisposable
    {
        private readonly ProductDomain domain;
        private readonly string folder = ProductDomain.TempFolder();

        public SolraLioSwitchTests(ProductDomain domain)
        {
            this.domain = domain;
            domain.ImportStaffSettings();
        }

        public void Dispose() => Directory.Delete(folder, true);

        private string Write(string name, string text)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ImportConfigStoresTheSettingsInAd()
        {
            var file = domain.WriteStaffSettings(folder);
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"Name\": \"Primary\"", "\"Name\": \"Staff policy\""));

            SolraLioProgram.Run("--import-config", file);

            var policy = domain.LoadSettings().DefaultMonitoringPolicy;
            Assert.Equal("Staff policy", policy.Name);
            Assert.Equal(domain.NativeGuidOf(domain.StaffOu), policy.MonitoredUsers.ContainersOUs.Single().NativeGuid);
        }

        [Fact]
        public void ExportConfigWritesTheSettingsOfAd()
        {
            var file = Path.Combine(folder, "out", "exported.json");

            var output = SolraLioProgram.Run("--export-config", file);

            Assert.Contains("E4AD configuration exported.", output);
            var json = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("https://api.vendor.example", (string)json["GarsaviaApiAccess"]["GarsaviaApiEndpoint"]);
            Assert.Equal(domain.NativeGuidOf(domain.StaffOu), (string)json["monitoringPolicies"]["Policies"][0]["MonitoredUsers"]["ContainersOUs"][0]["NativeGuid"]);
        }

        [Fact]
        public void ImportPoliciesSetsTheMonitoredEntitiesAndCreatesNewPolicies()
        {
            var finance = "CN=Finance,CN=Users," + domain.NamingContext;
            var yaml = Write("policies.yaml", $"policies:\n- name: Primary\n  isDefault: true\n  users:\n  - CN=Bob Baker,{domain.StaffOu}\n- name: Finance\n  groups:\n  - {finance}\n");

            var output = SolraLioProgram.Run("--import-policies", yaml);

            Assert.Contains("Creating policy: Finance", output);
            var settings = domain.LoadSettings();
            var primary = settings.DefaultMonitoringPolicy.MonitoredUsers;
            Assert.Equal(domain.NativeGuidOf("CN=Bob Baker," + domain.StaffOu), primary.Users.Single().NativeGuid);
            Assert.Empty(primary.ContainersOUs);
            var created = settings.RawMonitoringPolicies.Single(x => x.Name == "Finance");
            Assert.False(created.IsDefault);
            Assert.Equal(domain.NativeGuidOf(finance), created.MonitoredUsers.Groups.Single().NativeGuid);
        }

        [Fact]
        public void ExportPoliciesWritesEachPolicyWithDistinguishedNames()
        {
            var file = Path.Combine(folder, "policies.yaml");

            var output = SolraLioProgram.Run("--export-policies", file);

            Assert.Contains("1 policy(ies) exported", output);
            Assert.Equal($"policies:\n- name: Primary\n  users: []\n  orgUnits:\n  - {domain.StaffOu}\n  groups: []\n  isDefault: true\n",
                         File.ReadAllText(file).Replace("\r\n", "\n"));
        }

        [Fact]
        public void MapWritesTheDomainAnonymized()
        {
            var output = SolraLioProgram.Run("--map");

            var mapFile = output.Split('\n').Single(x => x.StartsWith("Creating org map in file ")).Substring("Creating org map in file ".Length).Trim();
            var map = JObject.Parse(File.ReadAllText(mapFile));
            var alice = map["Users"].Single(x => (string)x["ParentDistinguishedName"] == "OU=Finance,OU=Staff,DC=domain,DC=test");
            Assert.StartsWith("User", (string)alice["Name"]);
            Assert.Equal(new[] { "CN=Finance,CN=Users,DC=domain,DC=test" }, alice["MemberOf"].Select(x => (string)x));
            Assert.Contains(map["ContainersAndOrgUnits"], x => (string)x["DistinguishedName"] == "OU=Staff,DC=domain,DC=test");
            Assert.Equal(new[] { "OU=Staff,DC=domain,DC=test" }, map["Policies"].Single()["MonitoredOrgUnits"].Select(x => (string)x));
        }

        [Fact]
        public void BuildCreatesTheOrgUnitsGroupsUsersAndPoliciesOfAMap()
        {
            var ou = "OU=Build" + Guid.NewGuid().ToString("N").Substring(0, 8) + ",OU=Staff";
            var user = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var group = "g" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var policy = JObject.Parse(System.IO.File.ReadAllText(domain.WriteStaffSettings(folder)))["monitoringPolicies"]["Policies"][0];
            var map = new JObject
            {
                ["Policies"] = new JArray(new JObject { ["MonitoredOrgUnits"] = new JArray($"{ou},DC=domain,DC=test"), ["MonitoredUsers"] = new JArray(), ["MonitoredGroups"] = new JArray(), ["Id"] = policy["Id"], ["Name"] = "Primary", ["ConfiguredPolicy"] = policy }),
                ["ContainersAndOrgUnits"] = new JArray(new JObject { ["DistinguishedName"] = $"{ou},DC=domain,DC=test", ["Name"] = "OrgUnit00000001" }),
                ["Groups"] = new JArray(new JObject { ["Rid"] = 1200, ["MemberOf"] = new JArray(), ["Members"] = new JArray($"CN={user},{ou},DC=domain,DC=test"), ["DistinguishedName"] = $"CN={group},{ou},DC=domain,DC=test", ["ParentDistinguishedName"] = $"{ou},DC=domain,DC=test", ["Name"] = group }),
                ["Users"] = new JArray(new JObject { ["PrimaryGroupId"] = 1200, ["MemberOf"] = new JArray($"CN={group},{ou},DC=domain,DC=test"), ["DistinguishedName"] = $"CN={user},{ou},DC=domain,DC=test", ["ParentDistinguishedName"] = $"{ou},DC=domain,DC=test", ["Name"] = user })
            };
            var ouDn = $"{ou},{domain.NamingContext}";
            try
            {
                SolraLioProgram.Run("--build", Write("map.json", map.ToString()));

                var groupObject = domain.Ad.GetObjectByDn($"CN={group},{ouDn}", new[] { "member", "objectSid" });
                Assert.Equal($"CN={user},{ouDn}", groupObject.Attributes["member"].Value.AsString(), StringComparer.OrdinalIgnoreCase);
                // the user's primary group is the group built for the map's group of that RID
                var groupSid = groupObject.Attributes["objectSid"].Value.AsSid().Value;
                Assert.Equal(groupSid.Substring(groupSid.LastIndexOf('-') + 1), domain.Ad.GetObjectByDn($"CN={user},{ouDn}", new[] { "primaryGroupID" }).Attributes["primaryGroupID"].Value.AsString());
                Assert.Equal(domain.NativeGuidOf(ouDn), domain.LoadSettings().DefaultMonitoringPolicy.MonitoredUsers.ContainersOUs.Single().NativeGuid);
            }
            finally
            {
                foreach (var dn in new[] { $"CN={group},{ouDn}", $"CN={user},{ouDn}", ouDn }.Where(domain.Ad.ObjectExists))
                {
                    domain.Ad.DeleteObject(dn, false);
                }
            }
        }

        [Fact]
        public void TestEnumListsTheUsersOfEachPolicy()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);

            var output = SolraLioProgram.Run("--test-enum", "--no-throttle");

            var lines = File.ReadAllLines(Path.Combine(desktop, "EnumeratedPoliciesAndUsers (MonitoredUserEnumerator).txt")).Where(x => x.Length > 0).ToList();
            var users = lines.Skip(2).ToList();
            Assert.Equal(new[] { "Policy Count: 1", $"[Policy: Primary ({users.Count} users)]" }, lines.Take(2));
            Assert.Contains("alice", users);
            Assert.Contains("bob", users);
            Assert.DoesNotContain("carol", users);
            Assert.DoesNotContain("svc-backup", users);
            Assert.Contains($"Search 1 returned {users.Count} user(s)", output);
        }

        [Fact]
        public void TestUserPolicyIdentNamesTheUsersEffectivePolicy()
        {
            var output = SolraLioProgram.Run("--test-user-policy-ident", "--username", "GARSAVIA\\alice", "--no-throttle", "--iter", "2", "--threads", "2");

            Assert.Contains($"user CN=Alice Archer,OU=Finance,{domain.StaffOu} is covered by policy \"Primary (Default)\"", output);
            Assert.Contains("Policy lookups completed: 4", output);
        }

        [Fact]
        public void NoMatchingSwitchPrintsTheUsage()
        {
            var output = SolraLioProgram.Run("--nothing");

            Assert.Contains("Usage:", output);
            Assert.Contains("SolraLio.exe --test-user-policy-ident --username [DOMAIN\\user]", output);
        }
    }
}
