using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Garsavia.Tests.ValdaTec;
using Newtonsoft.Json;
using ValdaTec;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.Ldap;

namespace Garsavia.Tests.SolraLioTool
{
    /// <summary>
    /// Runs SolraLio.exe's Main with a command line, as its user does, and returns what it printed. Main sets the
    /// program's title, registry root, data folder and global container; they are put back afterwards (registry under
    /// the test root).
    /// </summary>
    internal static class SolraLioProgram
    {
        private static readonly Type ProgramType = typeof(global::SolraLio.ContainerRegistration).Assembly.GetType("SolraLio.Program", true);

        public static string Run(params string[] args)
        {
            var title = Constants.CurrentAppTitle;
            var name = Constants.CurrentAppName;
            var dataFolder = Constants.LocalStorage.CurrentAppDataFolder;
            var container = ContainerHolder.Container;
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                ProgramType.GetMethod("Main").Invoke(null, new object[] { args });
                return output.ToString();
            }
            finally
            {
                Console.SetOut(console);
                ContainerHolder.Container = container;
                Constants.CurrentAppTitle = title;
                Constants.CurrentAppName = name;
                Constants.LocalStorage.CurrentAppDataFolder = dataFolder;
                Constants.LocalStorage.CurrentRegistryRoot = RegistryCollection.Root;
            }
        }
    }

    /// <summary>
    /// The stand-in domain as it is where the product is installed: its shared settings (a default policy that
    /// monitors OU=Staff) and the containers the service creates at its start. What the domain held before is put
    /// back afterwards: the settings payload is restored, the containers made here are removed.
    /// </summary>
    public sealed class ProductDomain : IDisposable
    {
        private readonly List<string> createdContainers = new List<string>();
        private readonly string settingsDn;
        private readonly string savedSettings;

        public ProductDomain()
        {
            RegistryCollection.ResetTestRoot();
            Container = global::SolraLio.ContainerRegistration.RegisterServices();
            Ad = Container.Resolve<IAdDataAccessProvider>();
            settingsDn = AdContainerId.GarsaviaGlobalSettingsVersion().DistinguishedName.ToString();
            NamingContext = Ad.GetDomainNamingContexts().DefaultNamingContext;
            savedSettings = Ad.ObjectExists(settingsDn) ? Ad.GetObjectByDn(settingsDn, new[] { "url" })?.Attributes["url"]?.Value?.AsString() : null;

            var storage = Container.Resolve<IAdTemporaryStorageProvider>();
            foreach (var id in new[] { AdContainerId.Garsavia(), AdContainerId.GarsaviaGlobalSettings(), AdContainerId.GarsaviaServers(),
                                       AdContainerId.GarsaviaMonitoredUsers(), AdContainerId.GarsaviaCompromisedUsers() })
            {
                var dn = id.DistinguishedName.ToString();
                if (Ad.ObjectExists(dn)) continue;
                storage.AllocateSpecifiedContainer(dn);
                createdContainers.Add(dn);
            }

            ImportStaffSettings();
        }

        public IContainer Container { get; }

        public IAdDataAccessProvider Ad { get; }

        public string NamingContext { get; }

        public string StaffOu => "OU=Staff," + NamingContext;

        public string NativeGuidOf(string dn) => Ad.GetObjectByDn(dn, new[] { "objectGUID" })?.Attributes["objectGUID"]?.Value?.AsNativeGuid();

        public SelmeRioSharedSettings LoadSettings() => Container.Resolve<ICompositeSettingsProvider>().Load(true).SharedSettings;

        /// <summary>Settings of the current schema whose default policy monitors OU=Staff, as a JSON file for --import-config.</summary>
        public string WriteStaffSettings(string folder)
        {
            var settings = new SelmeRioSharedSettings { InitialSetupComplete = true };
            settings.GarsaviaApiAccess.GarsaviaApiEndpoint = "https://api.vendor.example";
            settings.DefaultMonitoringPolicy.MonitoredUsers.ContainersOUs = new[] { new ActiveDirectoryPath { NativeGuid = NativeGuidOf(StaffOu), DisplayName = "Staff" } };
            var file = Path.Combine(folder, "settings.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(settings, Formatting.Indented));
            return file;
        }

        public void ImportStaffSettings()
        {
            var folder = TempFolder();
            try
            {
                SolraLioProgram.Run("--import-config", WriteStaffSettings(folder));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "garsavia-solralio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public void Dispose()
        {
            if (savedSettings != null)
            {
                if (!Ad.ObjectExists(settingsDn)) Container.Resolve<IAdTemporaryStorageProvider>().AllocateSpecifiedContainer(settingsDn);
                Ad.SetObjectAttributes(settingsDn, new LdapDirectoryObjectAttribute("url", new[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.String, savedSettings) }));
            }
            else if (Ad.ObjectExists(settingsDn))
            {
                Ad.DeleteObject(settingsDn, false);
            }

            foreach (var dn in createdContainers.AsEnumerable().Reverse())
            {
                if (Ad.ObjectExists(dn)) Ad.DeleteObject(dn, false);
            }

            Container.Dispose();
        }
    }
}
