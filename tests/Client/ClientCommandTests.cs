using System;
using System.IO;
using System.Linq;
using System.Net;
using Autofac;
using CalteRex.Abstract;
using Garsavia.Tests.ValdaTec;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValdaTec;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using Xunit;

namespace Garsavia.Tests.Client
{
    /// <summary>Each command of SelmeRioClientUtility.exe, on input made for it, through Program's own container.</summary>
    [Collection("Registry")]
    public class ClientCommandTests : IClassFixture<SharedSettingsInAd>, IDisposable
    {
        private readonly ClientUtility utility = new ClientUtility();

        public void Dispose() => utility.Dispose();

        private string WriteInput(string name, string text)
        {
            string path = Path.Combine(utility.DataFolder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ImportSettingsStoresTheClientProxy()
        {
            string yaml = WriteInput("client.yaml", "local:\n  proxy:\n    serverHost: ' proxy.garsavia.test '\n    serverPort: 3128\n    username: proxyuser\n    password: S3cret!\n");

            var result = utility.Run("CheckAndHandleImportSettings", "import-settings", yaml);

            Assert.Equal(0, result.ExitCode);
            var proxy = utility.Container.Resolve<IClientMachinePersistentSettings>().LocalSettings.ProxySettings;
            Assert.Equal(("proxy.garsavia.test", 3128, "proxyuser", "S3cret!"), (proxy.ServerHost, proxy.ServerPort, proxy.Username, proxy.Password));
        }

        [Fact]
        public void ShowProxyPrintsTheStoredProxyWithItsPasswordMasked()
        {
            utility.Container.Resolve<IClientMachinePersistentSettings>().UpdateLocalSettings(s =>
            {
                s.ProxySettings.ServerHost = "proxy.garsavia.test";
                s.ProxySettings.ServerPort = 8081;
                s.ProxySettings.Password = "S3cret!";
                return s;
            });

            var result = utility.Run("CheckAndHandleDumpProxySettings", "show-proxy");

            JObject printed = JObject.Parse(result.Output);
            Assert.Equal("proxy.garsavia.test", (string)printed["ServerHost"]);
            Assert.Equal(8081, (int)printed["ServerPort"]);
            Assert.Equal("*******", (string)printed["Password"]);
        }

        [Fact]
        public void EnsureSchemaVersionAcceptsTheDomainsSettingsSchema()
        {
            var result = utility.Run("CheckAndHandleEnsureSchemaVersion", "ensure-schema-version", "5");

            Assert.True(result.Handled);
            Assert.Equal(0, result.ExitCode);
        }

        [Fact]
        public void SetLogVerbosityWritesTheLoggingConfig()
        {
            var result = utility.Run("CheckAndHandleSetLogVerbosity", "set-log-verbosity", "diagnostic");

            Assert.Equal(0, result.ExitCode);
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(utility.DataFolder, "LoggingConfig.json")));
            Assert.Equal(2, (int)config["Verbosity"]);
        }

        [Fact]
        public void AssignClientIdAssignsOneIdentifierOnce()
        {
            var first = utility.Run("CheckAndHandleAssignClientId", "assign-client-id");
            var second = utility.Run("CheckAndHandleAssignClientId", "assign-client-id");

            string id = utility.Container.Resolve<IRegistryOperations>().ReadStringFromHKLM(RegistryCollection.Root, "ClientId", null);
            Assert.Matches("^[0-9a-f]{32}$", id);
            Assert.Contains("Assigning persistent client identifier: " + id, first.Output);
            Assert.Contains("Persistent client identifier exists: " + id, second.Output);
        }

        [Fact]
        public void CacheSettingsAndReportTelemetrySendsTelemetryOncePerInterval()
        {
            utility.Run("CheckAndHandleAssignClientId", "assign-client-id");
            string clientId = utility.Container.Resolve<IRegistryOperations>().ReadStringFromHKLM(RegistryCollection.Root, "ClientId", null);

            var result = utility.Run("CheckAndHandleCacheSettingsAndReportTelemetry", "cache-settings-and-report-telemetry");
            utility.Run("CheckAndHandleCacheSettingsAndReportTelemetry", "cache-settings-and-report-telemetry");

            Assert.Contains("Done", result.Output);
            Assert.True(File.Exists(Path.Combine(utility.DataFolder, "Cache", "GlobalSettings.dat")));
            Assert.Equal(1, ReceivedTelemetry().Count(x => (string)x["clientID"] == clientId));
        }

        [Fact]
        public void ExecuteFirstUseTasksCachesTheContextOfRecentDomainUsers()
        {
            string profiles = Path.Combine(utility.DataFolder, "profiles");
            Directory.CreateDirectory(Path.Combine(profiles, "alice"));
            Directory.CreateDirectory(Path.Combine(profiles, "not-a-domain-user"));
            Environment.SetEnvironmentVariable("GARSAVIA_PROFILES_DIR", profiles);
            try
            {
                var result = utility.Run("CheckAndHandleExecuteFirstUseTasks", "execute-first-use-tasks");

                Assert.Contains("Processing user GARSAVIA\\alice", result.Output);
                Assert.DoesNotContain("not-a-domain-user", result.Output);
                Assert.Equal("alice", utility.Container.Resolve<IUserContextFactory>().Get("GARSAVIA", "alice")?.Username);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GARSAVIA_PROFILES_DIR", null);
            }
        }

        [Fact]
        public void DumpCredentialProvidersReportsTheFiltersListAndDeletesItsInput()
        {
            string input = WriteInput("providers.json", "{ \"ProviderCount\": 2, \"ProviderGuids\": [\"60b78e88-ead8-445c-9cfd-0b87f74ea6cd\", \"e09c0a86-34ab-482b-9b2e-3b7b6172b644\"], \"Allowed\": [false, true] }");

            var result = utility.Run("CheckAndHandleDumpCredentialProviders", "dump-credential-providers", input);

            Assert.True(result.Handled);
            Assert.False(File.Exists(input));
            JArray listed = JArray.Parse(File.ReadAllText(Path.Combine(utility.DataFolder, "Logs", "SelmeRioClientUtility_RegisteredCredentialProviders.txt")));
            JToken garsavia = listed.Single(x => (Guid)x["ClassId"] == new Guid("e09c0a86-34ab-482b-9b2e-3b7b6172b644"));
            Assert.Equal((1, true, true), ((int)garsavia["FilterIndex"], (bool)garsavia["Allowed"], (bool)garsavia["IsInFilterList"]));
        }

        [Fact]
        public void CacheUserContextDataWritesTheUsersContextEncrypted()
        {
            var result = utility.Run("CheckAndHandleCacheUserContextData", "cache-user-context-data", "GARSAVIA", "alice");

            var factory = utility.Container.Resolve<IUserContextFactory>();
            string stored = File.ReadAllText(factory.GetCacheFilenameForUser("GARSAVIA", "alice"));
            var context = factory.Get("GARSAVIA", "alice");
            Assert.True(result.Handled);
            Assert.DoesNotContain("alice", stored);
            Assert.Equal("alice", context.Username);
            Assert.False(string.IsNullOrEmpty(context.UserCredentials?.NativeGuid));
            Assert.NotNull(context.WindowsPolicy);
            // the NetBIOS name reaches the domain's settings and the Garsavia policy that covers alice
            Assert.NotNull(context.Settings);
            Assert.NotNull(context.GarsaviaPolicy);
        }

        private static JArray ReceivedTelemetry()
        {
            var request = (HttpWebRequest)WebRequest.Create("https://app-api.vendor.example/ad/client-telemetry");
            request.Headers["Authorization"] = "basic test";
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return JArray.Parse(reader.ReadToEnd());
            }
        }
    }
}
