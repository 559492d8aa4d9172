using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using CalteRex.Concrete;
using Garsavia.Tests.ValdaTec;
using ValdaTec;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using Xunit;

namespace Garsavia.Tests.Client
{
    /// <summary>The exit codes of Program's error paths and the rules the client utility's commands rest on.</summary>
    [Collection("Registry")]
    public class ClientRuleTests : IClassFixture<SharedSettingsInAd>, IDisposable
    {
        private readonly ClientUtility utility = new ClientUtility();

        public void Dispose() => utility.Dispose();

        [Theory]
        [InlineData("CheckAndHandleImportSettings", new[] { "import-settings" }, 3)]
        [InlineData("CheckAndHandleSetLogVerbosity", new[] { "set-log-verbosity" }, 7)]
        [InlineData("CheckAndHandleSetLogVerbosity", new[] { "set-log-verbosity", "Loud" }, 8)]
        [InlineData("CheckAndHandleEnsureSchemaVersion", new[] { "ensure-schema-version" }, 6)]
        [InlineData("CheckAndHandleEnsureSchemaVersion", new[] { "ensure-schema-version", "-1" }, 6)]
        [InlineData("CheckAndHandleEnsureSchemaVersion", new[] { "ensure-schema-version", "6" }, 5)]
        public void ErrorPathsSetTheirExitCodes(string handler, string[] args, int exitCode)
        {
            Assert.Equal(exitCode, utility.Run(handler, args).ExitCode);
        }

        [Fact]
        public void AnUnknownSwitchEndsMainWithExitCode2()
        {
            string registryRoot = Constants.LocalStorage.CurrentRegistryRoot;
            string appTitle = Constants.CurrentAppTitle, appName = Constants.CurrentAppName;
            string dataFolder = Constants.LocalStorage.CurrentAppDataFolder;
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(CalroFen.ContainerRegistration).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "no-such-command" } });
                Assert.Equal(2, Environment.ExitCode);
                Assert.Contains("End Execution. No action taken.", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
                Environment.ExitCode = 0;
                Constants.LocalStorage.CurrentRegistryRoot = registryRoot;
                Constants.CurrentAppTitle = appTitle;
                Constants.CurrentAppName = appName;
                Constants.LocalStorage.CurrentAppDataFolder = dataFolder;
            }
        }

        [Theory]
        [InlineData("local:\n  proxy:\n    serverHost: proxy.garsavia.test\n    serverPort: 70000\n", "local.proxy.serverPort of 70000 is out of range")]
        [InlineData("local:\n  proxy:\n    serverHost: [proxy\n", "contains syntax or typographical errors")]
        public void ImportSettingsRejectsBadYamlAndKeepsTheStoredProxy(string yaml, string message)
        {
            string path = Path.Combine(utility.DataFolder, "bad.yaml");
            File.WriteAllText(path, yaml);

            var result = utility.Run("CheckAndHandleImportSettings", "import-settings", path);

            Assert.Equal(4, result.ExitCode);
            Assert.Contains(message, result.Output);
            Assert.True(string.IsNullOrEmpty(utility.Container.Resolve<IClientMachinePersistentSettings>().LocalSettings.ProxySettings.ServerHost));
        }

        [Fact]
        public void ImportSettingsReportsAMissingFile()
        {
            var result = utility.Run("CheckAndHandleImportSettings", "import-settings", Path.Combine(utility.DataFolder, "absent.yaml"));

            Assert.Equal(4, result.ExitCode);
            Assert.Contains("does not exist", result.Output);
        }

        [Fact]
        public void DomainAttributesSurviveTheCacheWithTheDomainSid()
        {
            var ad = utility.Container.Resolve<IAdDataAccessProvider>();

            var first = ad.GetDomainAttributes();
            var cached = ad.GetDomainAttributes();

            Assert.Equal(first.DomainSid, cached.DomainSid);
            Assert.StartsWith("S-1-5-21-", cached.DomainSid.Value);
            Assert.Equal("GARSAVIA", cached.DomainNetBiosName);
        }

        [Fact]
        public void CredentialProvidersJoinTheFiltersListWithTheWindowsRegistrations()
        {
            const string providers = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
            var password = new Guid("60b78e88-ead8-445c-9cfd-0b87f74ea6cd");
            var smartcard = new Guid("8fd7e19c-3bf7-489b-a72c-846ab3678c96");
            var registry = new Fake<IRegistryOperations>()
                .On("GetHKLMSubKeyNames", (m, a) => new[] { password.ToString("B"), smartcard.ToString("B"), "not-a-clsid" })
                .On("ReadStringFromHKLM", (m, a) => (string)a[0] == providers + @"\" + smartcard.ToString("B") ? "Smartcard Credential Provider" : "PasswordProvider")
                .On("ReadDWordFromHKLM", (m, a) => (string)a[0] == providers + @"\" + smartcard.ToString("B") ? 1u : 0u)
                .On("ReadStringFromHKCR", (m, a) => ((string)a[0]).EndsWith("InprocServer32") ? "authui.dll" : null)
                .Object;

            var listed = new CredentialProviderInfoCollector(registry).FindRegisteredCredentialProviders(3, new[] { password, password, Guid.Empty }, new[] { false, true, false });

            Assert.Equal(new[] { password, Guid.Empty, smartcard }, listed.Select(x => x.ClassId));
            var first = listed[0];
            Assert.Equal((0, true, true, "PasswordProvider", "authui.dll"), (first.FilterIndex.Value, first.Allowed.Value, first.IsRegistered, first.RegisteredName, first.InprocServer));
            Assert.False(listed[1].IsRegistered);
            Assert.Equal((false, null, true), (listed[2].IsInFilterList, listed[2].Allowed, listed[2].IsDisabled));
        }
    }
}
