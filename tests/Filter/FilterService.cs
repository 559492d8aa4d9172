using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autofac;
using Garsavia.Tests.ValdaTec;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObveRio.Abstract;
using ValdaTec;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models.ActiveDirectory;

namespace Garsavia.Tests.Filter
{
    /// <summary>
    /// The ObveRio service's relay started from the service's own container (as its start does), on a free port set
    /// in the registry under the test-only root, with the API stand-in as testing endpoint, and a password policy in
    /// the stand-in AD's shared settings (written with SolraLio's --import-config code; the earlier settings are put
    /// back afterwards). Requests are sent the way the LSA password filter sends them.
    /// </summary>
    public sealed class FilterService : IDisposable
    {
        public const string PasswordFilter = "03fda3d8-c0d8-4de0-98d1-6b053a6f80f2";
        public const string InitializeChangeNotify = "fdc9a847-2a28-4d32-afc7-ea412d22a4fb";
        public const string PasswordChangeNotify = "c86fc8ca-2d77-452f-8f27-80c551774a53";
        public const string ApiEndpoint = "app-api.vendor.example";
        public const string ApiKey = "filter-tests-key";
        public const int MinimumLength = 12;
        public const string DictionaryTerm = "springfield";

        private readonly string previousAppTitle = Constants.CurrentAppTitle;
        private readonly string previousAppName = Constants.CurrentAppName;
        private readonly string previousAppDataFolder = Constants.LocalStorage.CurrentAppDataFolder;
        private readonly string previousRole = Environment.GetEnvironmentVariable("GARSAVIA_MACHINE_ROLE");
        private readonly string settingsDn;
        private readonly IContainer solraLio;
        private readonly JObject previousSettings;
        private readonly string createdDn;
        private readonly IObveRioRelay relay;

        public FilterService()
        {
            RegistryCollection.ResetTestRoot();
            DataFolder = Path.Combine(Path.GetTempPath(), "garsavia-filter-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Constants.LocalStorage.CurrentAppDataFolder = DataFolder;

            Port = FreePort();
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryCollection.Root.TrimEnd('\\')))
            {
                key.SetValue("ServicePort", Port, RegistryValueKind.DWord);
                key.SetValue("TestingEndpoint", ApiEndpoint);
            }

            Environment.SetEnvironmentVariable("GARSAVIA_MACHINE_ROLE", "dc");
            Constants.CurrentAppTitle = "Garsavia for Active Directory";
            Constants.CurrentAppName = "ObveRio";
            Container = global::ObveRio.ContainerRegistration.RegisterServices();

            solraLio = global::SolraLio.ContainerRegistration.RegisterServices();
            var ad = solraLio.Resolve<IAdDataAccessProvider>();
            settingsDn = AdContainerId.GarsaviaGlobalSettingsVersion().DistinguishedName.ToString();
            if (ad.ObjectExists(settingsDn))
                previousSettings = ad.ReadUrlPayload<JObject>(settingsDn);
            else if (!ad.ObjectExists(AdContainerId.GarsaviaGlobalSettings().DistinguishedName.ToString()))
                createdDn = AdContainerId.GarsaviaGlobalSettings().DistinguishedName.ToString();
            else
                createdDn = settingsDn;
            ImportPolicy(ad);

            // as the service's start does before it opens the relay: the product's containers exist in AD
            Container.Resolve<global::ValdaTec.Abstract.DataStorage.ActiveDirectory.ICustomAdContainerInitializer>().EnsureInitialized();
            relay = Container.Resolve<IObveRioRelay>();
            relay.Start();
            WaitUntilListening();
        }

        public IContainer Container { get; }

        public int Port { get; }

        public string DataFolder { get; }

        /// <summary>Sends one request (content type, then its lines, UTF-16LE); returns the answer line, or null when none came.</summary>
        public string Send(string contentType, params string[] lines)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, Port);
                client.ReceiveTimeout = 200000;
                var stream = client.GetStream();
                var request = Encoding.Unicode.GetBytes(string.Concat(new[] { contentType }.Concat(lines).Select(x => x + "\r\n")));
                stream.Write(request, 0, request.Length);
                client.Client.Shutdown(SocketShutdown.Send);
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                {
                    var answer = reader.ReadToEnd();
                    return answer.Length == 0 ? null : answer.Split('\r', '\n')[0];
                }
            }
        }

        /// <summary>What the web API stand-in stored for a path of its AD API (GET of the same path).</summary>
        public static JToken ReadApi(string pathAndQuery)
        {
            using (var client = new WebClient())
            {
                client.Headers["Authorization"] = "basic " + ApiKey;
                try
                {
                    return JToken.Parse(client.DownloadString("https://" + ApiEndpoint + "/ad/" + pathAndQuery));
                }
                catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
            }
        }

        public void Dispose()
        {
            relay.Stop();
            Container.Dispose();
            var ad = solraLio.Resolve<IAdDataAccessProvider>();
            if (previousSettings != null)
                ad.WriteUrlPayload(settingsDn, previousSettings);
            else if (createdDn != null)
                ad.DeleteObject(createdDn, true);
            solraLio.Dispose();
            Constants.CurrentAppTitle = previousAppTitle;
            Constants.CurrentAppName = previousAppName;
            Constants.LocalStorage.CurrentAppDataFolder = previousAppDataFolder;
            Environment.SetEnvironmentVariable("GARSAVIA_MACHINE_ROLE", previousRole);
            try { if (Environment.GetEnvironmentVariable("W2F_KEEP") == null) Directory.Delete(DataFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private void ImportPolicy(IAdDataAccessProvider ad)
        {
            // The default policy monitors OU=Staff (alice, bob and carol of the seed domain).
            var staff = ad.GetObjectByDn("OU=Staff,DC=garsavia,DC=test", new[] { "objectGUID" });
            var staffGuid = staff.Attributes["objectGUID"].Value.AsNativeGuid();
            var settings = new
            {
                InitialSetupComplete = true,
                ApiKey,
                GarsaviaApiAccess = new { BypassProxy = true, GarsaviaApiEndpoint = "https://api.vendor.example" },
                CustomPasswordDictionary = new { Enabled = true, DictionaryEntries = new[] { DictionaryTerm } },
                monitoringPolicies = new
                {
                    Policies = new[]
                    {
                        new
                        {
                            Id = Guid.Empty.ToString("N"),
                            Name = "Primary",
                            PasswordPolicy = new { ExposedPasswordsOnly = false, MinimumPasswordLengthPolicy = new { Enabled = true, MinimumLength } },
                            MonitoredUsers = new { ContainersOUs = new[] { new { NativeGuid = staffGuid, DisplayName = "Staff" } } }
                        }
                    }
                }
            };

            string file = Path.Combine(DataFolder, "filter-settings.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(settings));
            solraLio.Resolve<global::SolraLio.Abstract.IConfigImporter>().ImportConfig(file);
        }

        private void WaitUntilListening()
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < until)
            {
                if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(x => x.Port == Port))
                    return;
                Thread.Sleep(200);
            }

            throw new TimeoutException("The relay did not listen on port " + Port + ".");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
