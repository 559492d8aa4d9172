using System;
using System.IO;
using Autofac;
using Garsavia.Tests.ValdaTec;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ValdaTec;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Exceptions.Ldap;
using static ValdaTec.PInvoke.Wldap32.Wldap32Types;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;

namespace Garsavia.Tests.WebApi
{
    /// <summary>
    /// The service's and the client utility's own containers, pointed at the web API stand-in the way a machine is:
    /// the machine setting TestingEndpoint (test-only registry root) and the shared settings' API key and endpoint
    /// (written into the AD stand-in; what was there before is put back, a settings container the test made is removed,
    /// the product's parent containers, as the service makes them, stay). Program data goes to a temporary folder.
    /// </summary>
    public sealed class WebApiContext : IDisposable
    {
        public const string Domain = "garsavia.test";

        private readonly string settingsDn;
        private readonly JObject previousSettings;
        private readonly bool createdSettings;
        private readonly IContainer directoryContainer;

        public WebApiContext()
        {
            RegistryCollection.ResetTestRoot();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Constants.LocalStorage.CurrentRegistryRoot))
            {
                key.SetValue("TestingEndpoint", "app-api.vendor.example");
            }

            DataFolder = Path.Combine(Path.GetTempPath(), "garsavia-webapi-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Constants.LocalStorage.CurrentAppDataFolder = DataFolder;

            directoryContainer = ObveRio.ContainerRegistration.RegisterServices();
            IAdDataAccessProvider directory = directoryContainer.Resolve<IAdDataAccessProvider>();
            settingsDn = AdContainerId.GarsaviaGlobalSettingsVersion().DistinguishedName.ToString();
            createdSettings = !directory.ObjectExists(settingsDn);
            previousSettings = createdSettings ? null : directory.ReadUrlPayload<JObject>(settingsDn);
            SelmeRioSharedSettings settings = previousSettings?.ToObject<SelmeRioSharedSettings>() ?? new SelmeRioSharedSettings();
            settings.ApiKey = "webapi-tests-" + Guid.NewGuid().ToString("N");
            settings.GarsaviaApiAccess.GarsaviaApiEndpoint = "https://api.vendor.example";
            settings.GarsaviaApiAccess.BypassProxy = true;
            try
            {
                directory.WriteUrlPayload(settingsDn, settings);
            }
            catch (LdapCallException e) when (e.LdapRetCode == LdapRetCode.LDAP_ALREADY_EXISTS)
            {
                // made meanwhile by another writer of the domain's settings: now it is there to be written
                directory.WriteUrlPayload(settingsDn, settings);
            }

            Service = ObveRio.ContainerRegistration.RegisterServices();
            Client = CalroFen.ContainerRegistration.RegisterServices();
        }

        public IContainer Service { get; }

        public IContainer Client { get; }

        public string DataFolder { get; }

        /// <summary>The web API stand-in's folder, stubs/api.</summary>
        public static string ApiFolder => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(WebApiContext).Assembly.Location), "..", "..", "..", "..", "stubs", "api"));

        /// <summary>Where the stand-in keeps what it was sent (its GARSAVIA_API_DATA, by default stubs/api/data).</summary>
        public static string ApiDataFolder => Environment.GetEnvironmentVariable("GARSAVIA_API_DATA") ?? Path.Combine(ApiFolder, "data");

        public IRestClientSettings RestSettings(IContainer container) => container.Resolve<IReadonlyCompositeSettingsProvider>().LoadRestSettings();

        public void Dispose()
        {
            IAdDataAccessProvider directory = directoryContainer.Resolve<IAdDataAccessProvider>();
            if (createdSettings)
            {
                try
                {
                    directory.DeleteObject(settingsDn, false);
                }
                catch (LdapCallException e) when (e.LdapRetCode == LdapRetCode.LDAP_NO_SUCH_OBJECT)
                {
                    // already removed by another writer of the domain's settings
                }
            }
            else if (previousSettings != null)
            {
                directory.WriteUrlPayload(settingsDn, previousSettings);
            }

            Client.Dispose();
            Service.Dispose();
            directoryContainer.Dispose();
            Constants.LocalStorage.CurrentAppDataFolder = null;
            try { Directory.Delete(DataFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
