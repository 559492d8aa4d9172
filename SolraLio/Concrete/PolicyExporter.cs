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
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace SolraLio.Concrete
{
    /// <summary>
    /// Writes the monitored users, groups and containers/OUs of every monitoring policy in the current shared settings
    /// to a YAML file, each entity by its distinguished name.
    /// </summary>
    public class PolicyExporter : IPolicyExporter
    {
        private readonly IFileOperations fileOperations;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ICompositeSettingsProvider settingsProvider;

        public PolicyExporter(IFileOperations fileOperations, IAdDataAccessProvider adDataAccessProvider, ICompositeSettingsProvider settingsProvider)
        {
            this.fileOperations = fileOperations;
            this.adDataAccessProvider = adDataAccessProvider;
            this.settingsProvider = settingsProvider;
        }

        public void ExportPolicies(string filename)
        {
            var settings = settingsProvider.Load();
            if (settings?.SharedSettings == null)
            {
                Console.WriteLine("Unable to load Garsavia settings from Active Directory. No policies exported.");
                return;
            }

            var data = new GarsaviaPolicyData();
            foreach (var policy in settings.SharedSettings.RawMonitoringPolicies.Where(x => x != null))
            {
                Console.WriteLine("Exporting policy: " + policy.DisplayName);

                data.Policies.Add(new GarsaviaPolicy
                {
                    Name = policy.Name,
                    IsDefault = policy.IsDefault,
                    Users = GetDistinguishedNames(policy.MonitoredUsers?.Users),
                    Groups = GetDistinguishedNames(policy.MonitoredUsers?.Groups),
                    OrgUnits = GetDistinguishedNames(policy.MonitoredUsers?.ContainersOUs)
                });
            }

            var directory = Path.GetDirectoryName(filename);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                fileOperations.CreateDirectory(directory);
            }

            var serializer = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();

            using (var stream = fileOperations.OpenFile(filename, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                serializer.Serialize(writer, data);
            }

            Console.WriteLine($"{data.Policies.Count} policy(ies) exported to {filename}.");
        }

        private List<string> GetDistinguishedNames(IEnumerable<ActiveDirectoryPath> paths)
        {
            var ret = new List<string>();

            foreach (var path in paths ?? Enumerable.Empty<ActiveDirectoryPath>())
            {
                if (path == null)
                {
                    continue;
                }

                string dn = null;
                if (Guid.TryParse(path.NativeGuid, out _) && adDataAccessProvider.ObjectExists(null, path.NativeGuid))
                {
                    dn = adDataAccessProvider.GetObjectByNativeGuid(null, path.NativeGuid, new[] { "objectGUID" })?.DistinguishedName;
                }

                if (string.IsNullOrWhiteSpace(dn))
                {
                    dn = path.Path;
                }

                if (string.IsNullOrWhiteSpace(dn))
                {
                    Console.WriteLine($"Monitored entity {path.DisplayName} ({path.NativeGuid}) was not found in Active Directory and is not exported.");
                    continue;
                }

                ret.Add(dn);
            }

            return ret;
        }
    }
}
