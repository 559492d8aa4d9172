using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolraLio.Abstract;
using SolraLio.Models;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.Ldap;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace SolraLio.Concrete
{
    /// <summary>
    /// Reads monitoring policies and their monitored users, groups and containers/OUs (by distinguished name) from a
    /// YAML file, creates the policies that do not exist yet, replaces the monitored entities of each policy named in
    /// the file, and saves the shared settings to Active Directory.
    /// </summary>
    public class PolicyImporter : IPolicyImporter
    {
        private readonly IFileOperations fileOperations;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ICompositeSettingsProvider settingsProvider;

        public PolicyImporter(IFileOperations fileOperations, IAdDataAccessProvider adDataAccessProvider, ICompositeSettingsProvider settingsProvider)
        {
            this.fileOperations = fileOperations;
            this.adDataAccessProvider = adDataAccessProvider;
            this.settingsProvider = settingsProvider;
        }

        public void ImportPolicies(string filename)
        {
            if (!fileOperations.FileExists(filename))
            {
                Console.WriteLine($"Input file {filename} not found.");
                return;
            }

            var data = ReadPolicies(filename);
            if (data?.Policies == null || !data.Policies.Any())
            {
                Console.WriteLine($"Input file {filename} does not define any policies.");
                return;
            }

            var settings = settingsProvider.Load();
            if (settings?.SharedSettings == null)
            {
                Console.WriteLine("Unable to load Garsavia settings from Active Directory. No policies imported.");
                return;
            }

            var policies = settings.SharedSettings.RawMonitoringPolicies.Where(x => x != null).ToList();

            foreach (var importedPolicy in data.Policies.Where(x => x != null))
            {
                var policy = FindPolicy(policies, importedPolicy);
                if (policy == null)
                {
                    if (!importedPolicy.IsDefault && string.IsNullOrWhiteSpace(importedPolicy.Name))
                    {
                        Console.WriteLine("Skipping a policy without a name.");
                        continue;
                    }

                    policy = CreatePolicy(policies, importedPolicy);
                    policies.Add(policy);
                    Console.WriteLine("Creating policy: " + policy.DisplayName);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(importedPolicy.Name))
                    {
                        policy.Name = importedPolicy.Name;
                    }

                    Console.WriteLine("Modifying policy: " + policy.DisplayName);
                }

                var monitoredUsers = policy.MonitoredUsers ?? new SelmeRioSharedSettingsV5.MonitoredUsersControl();
                monitoredUsers.Users = CreateAdPaths(importedPolicy.Users);
                monitoredUsers.Groups = CreateAdPaths(importedPolicy.Groups);
                monitoredUsers.ContainersOUs = CreateAdPaths(importedPolicy.OrgUnits);
                policy.MonitoredUsers = monitoredUsers;

                Console.WriteLine($"Policy {policy.DisplayName} monitors {monitoredUsers.Users.Length} user(s), {monitoredUsers.Groups.Length} group(s), and {monitoredUsers.ContainersOUs.Length} container(s)/org unit(s).");
            }

            Console.WriteLine("Updating Garsavia shared settings in AD...");
            settings.SharedSettings.SetAllMonitoringPoliciesForConversionOperations(policies);
            settingsProvider.Save(settings);

            Console.WriteLine("Done.");
        }

        private GarsaviaPolicyData ReadPolicies(string filename)
        {
            var deserializer = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();

            using (var stream = fileOperations.OpenFile(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return deserializer.Deserialize<GarsaviaPolicyData>(reader);
            }
        }

        private static SelmeRioSharedSettingsV5.MonitoringPolicy FindPolicy(IEnumerable<SelmeRioSharedSettingsV5.MonitoringPolicy> policies, GarsaviaPolicy importedPolicy)
        {
            if (importedPolicy.IsDefault)
            {
                return policies.FirstOrDefault(x => x.IsDefault);
            }

            return policies.FirstOrDefault(x => !x.IsDefault && string.Equals(x.Name, importedPolicy.Name, StringComparison.CurrentCultureIgnoreCase));
        }

        private static SelmeRioSharedSettingsV5.MonitoringPolicy CreatePolicy(IEnumerable<SelmeRioSharedSettingsV5.MonitoringPolicy> policies, GarsaviaPolicy importedPolicy)
        {
            if (importedPolicy.IsDefault)
            {
                return new SelmeRioSharedSettingsV5.MonitoringPolicy
                {
                    Id = SelmeRioSharedSettingsV5.MonitoringPolicy.DefaultPolicyId,
                    Name = string.IsNullOrWhiteSpace(importedPolicy.Name) ? "Primary" : importedPolicy.Name
                };
            }

            var defaultPolicy = policies.FirstOrDefault(x => x.IsDefault);
            if (defaultPolicy != null)
            {
                return defaultPolicy.Clone(importedPolicy.Name);
            }

            return new SelmeRioSharedSettingsV5.MonitoringPolicy { Name = importedPolicy.Name };
        }

        private ActiveDirectoryPath[] CreateAdPaths(IEnumerable<string> distinguishedNames)
        {
            var ret = new List<ActiveDirectoryPath>();

            foreach (var dn in (distinguishedNames ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                var nativeGuid = adDataAccessProvider.ObjectExists(dn)
                    ? adDataAccessProvider.GetObjectByDn(dn, new[] { "objectGUID" })?.Attributes["objectGUID"]?.Value?.AsNativeGuid()
                    : null;
                if (string.IsNullOrWhiteSpace(nativeGuid))
                {
                    Console.WriteLine($"Object {dn} was not found in Active Directory and is skipped.");
                    continue;
                }

                ret.Add(new ActiveDirectoryPath
                {
                    NativeGuid = nativeGuid,
                    DisplayName = DistinguishedName.Create(dn).Name
                });
            }

            return ret.ToArray();
        }
    }
}
