using System;
using System.Linq;
using ValdaTec.Concrete;
using ValdaTec.Concrete.DataStorage.Local.Blob;
using ValdaTec.Concrete.DataStorage.Local.Settings;
using ValdaTec.Concrete.Wrappers.DotNetFramework;
using ValdaTec.Models;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    /// <summary>Per-machine settings in the registry (Mono's registry, under a test-only HKLM root).</summary>
    [Collection("Registry")]
    public class MachineSettingsPersistenceTests
    {
        private const string Root = RegistryCollection.Root;
        private readonly RegistryOperations registry = new RegistryOperations(new SecurityProblemNotifier());
        private readonly LocalBlobStorage blobStorage;

        public MachineSettingsPersistenceTests()
        {
            RegistryCollection.ResetTestRoot();
            registry.EnsureKeyCreated(Root);
            blobStorage = new LocalBlobStorage(registry, new FileOperations(), null);
        }

        [Fact]
        public void InstallerValuesAreReadBackNormalised()
        {
            registry.WriteDWordToHKLM(Root, "ServicePort", 8443);
            registry.WriteStringToHKLM(Root, "TestingEndpoint", " https://api.test.garsavia.test ");
            registry.WriteStringToHKLM(Root, "TestingConsoleEndpoint", "   ");
            registry.WriteMultiStringToHKLM(Root, "PreferredDomainControllers", new[] { " dc1.garsavia.test", "", "dc2.garsavia.test " });

            var settings = new MachinePersistentSettings(registry, blobStorage);

            Assert.Equal(8443u, settings.ServicePort);
            Assert.Equal("https://api.test.garsavia.test", settings.TestingEndpoint);
            Assert.Null(settings.TestingConsoleEndpoint);
            Assert.Equal(new[] { "dc1.garsavia.test", "dc2.garsavia.test" }, settings.PreferredDomainControllers);
        }

        [Fact]
        public void WritableValuesRoundTripThroughTheRegistry()
        {
            var timestamp = new DateTime(2026, 12, 10, 18, 30, 15, DateTimeKind.Utc);
            new MachinePersistentSettings(registry, blobStorage) { MemberDomain = "garsavia.test", LastFilterEventTimestamp = timestamp };

            var reread = new MachinePersistentSettings(registry, blobStorage);

            Assert.Equal("garsavia.test", reread.MemberDomain);
            Assert.Equal(timestamp, reread.LastFilterEventTimestamp);
            Assert.Equal(DateTimeKind.Utc, reread.LastFilterEventTimestamp.Kind);
            Assert.Equal(DateTime.MinValue, reread.LastMonitoredEntityEnumerationTimestamp);
        }

        [Fact]
        public void ServerAndClientProxySettingsAreUpdatedAndReadBack()
        {
            new MachinePersistentSettings(registry, blobStorage).UpdateLocalSettings(s =>
            {
                s.ProxySettings.ServerHost = "proxy.garsavia.test";
                s.CmpUsage.TotalChecks = 7;
                return s;
            });
            var server = new MachinePersistentSettings(registry, blobStorage).LocalSettings;
            Assert.Equal("proxy.garsavia.test", server.ProxySettings.ServerHost);
            Assert.Equal(7, server.CmpUsage.TotalChecks);

            new ClientMachinePersistentSettings(blobStorage).UpdateLocalSettings(s =>
            {
                s.ProxySettings.Username = "client-user";
                return s;
            });
            var client = new ClientMachinePersistentSettings(blobStorage).LocalSettings.ProxySettings;
            Assert.Equal("client-user", client.Username);
            Assert.Equal(8080, client.ServerPort);
        }

        [Fact]
        public void DaemonIsDisabledOnlyInFineGrainedTestingModeWithItsValueZero()
        {
            registry.EnsureKeyCreated(Root + "Daemons");
            registry.WriteDWordToHKLM(Root + "Daemons", "HeartbeatDaemon", 0);
            var settings = new MachinePersistentSettings(registry, blobStorage);

            Assert.True(settings.GetDaemonEnabledState("HeartbeatDaemon"));

            registry.WriteDWordToHKLM(Root, "TestingMode", (uint)TestingModeFlags.EnableFineGrainedDaemonControl);

            Assert.False(settings.GetDaemonEnabledState("HeartbeatDaemon"));
            Assert.True(settings.GetDaemonEnabledState("OtherDaemon"));
        }

        [Fact]
        public void StoredMachineIdHoldsWhileDaemonsReadSettingsOnSeveralThreads()
        {
            registry.WriteStringToHKLM(Root, "MachineId", "dc01.garsavia.test");
            registry.WriteDWordToHKLM(Root, "ServicePort", 6171);
            var settings = new MachinePersistentSettings(registry, blobStorage);

            var ids = Enumerable.Range(0, 4).AsParallel().WithDegreeOfParallelism(4).SelectMany(thread => Enumerable.Range(0, 300)
                .Select(i => settings.ServicePort + settings.MachineId)).ToList();

            Assert.All(ids, id => Assert.Equal("6171dc01.garsavia.test", id));
        }
    }
}
