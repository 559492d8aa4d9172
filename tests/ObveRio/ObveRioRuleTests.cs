using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autofac;
using Garsavia.Tests.Filter;
using Garsavia.Tests.ValdaTec;
using Newtonsoft.Json.Linq;
using ObveRio.Abstract;
using ObveRio.Concrete;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Concrete.DataStorage.Local;
using ValdaTec.Concrete.Logging.Serilog;
using ValdaTec.Concrete.Wrappers.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using Xunit;

namespace Garsavia.Tests.ObveRioService
{
    /// <summary>The rules under remove-user-store (erasing the local stores), the log clean-up daemon and the admin alert queue.</summary>
    public class ObveRioRuleTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "garsavia-obverio-rules-" + Guid.NewGuid().ToString("N"));

        public ObveRioRuleTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private SerilogLogArchiver Archiver(DateTime today) =>
            new SerilogLogArchiver(new FileOperations(), new Fake<ILoggerService>().On("get_LogsPath", (m, a) => root).Object, new ManualClock(today));

        [Fact]
        public void LogArchiverZipsEarlierDaysAndLeavesTodaysLogInPlace()
        {
            File.WriteAllText(Path.Combine(root, "ObveRio_2026-12-09.log"), "yesterday");
            File.WriteAllText(Path.Combine(root, "ObveRio_2026-12-10.log"), "today");

            Archiver(new DateTime(2026, 12, 10, 12, 0, 0)).ArchivePreviousAndPurgeOverflow("ObveRio", 30);

            Assert.True(File.Exists(Path.Combine(root, "ObveRio_2026-12-10.log")));
            Assert.False(File.Exists(Path.Combine(root, "ObveRio_2026-12-09.log")));
            using (var zip = ZipFile.OpenRead(Path.Combine(root, "Archive", "ObveRio_Debug_2026-12-09.zip")))
                Assert.Equal(new[] { "ObveRio_2026-12-09.log" }, zip.Entries.Select(e => e.Name));
        }

        [Fact]
        public void LogArchiverKeepsOnlyTheNewestArchives()
        {
            foreach (var day in new[] { "2026-12-07", "2026-12-08", "2026-12-09" })
                File.WriteAllText(Path.Combine(root, "ObveRio_" + day + ".log"), day);

            Archiver(new DateTime(2026, 12, 10)).ArchivePreviousAndPurgeOverflow("ObveRio", 2);

            Assert.Equal(new[] { "ObveRio_Debug_2026-12-08.zip", "ObveRio_Debug_2026-12-09.zip" },
                Directory.GetFiles(Path.Combine(root, "Archive")).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void CredentialStoreEraseFailsWhenRecordsRemain()
        {
            var storage = new Fake<ISecureDataStorage>().On("ClearStorage", (m, a) => false).Object;
            var names = new Fake<IStorageFilenameGenerator>().On("GetPathForUser", (m, a) => "U").Object;
            var credentialStore = new SecureUserCredentialStorage(storage, names, null, null, new Fake<ILoggerService>().Object);

            var error = Assert.Throws<IOException>(() => credentialStore.EraseCredentialStore());
            Assert.Contains("could not be erased completely: U", error.Message);
        }

        [Fact]
        public void AlertQueueKeepsUsersAlreadyQueuedAndThoseOfAVersionOneQueue()
        {
            File.WriteAllText(Path.Combine(root, "GarsaviaAlertQueue.json"), "{ \"PasswordMonitoring\": [ { \"Username\": \"bob\" } ] }");
            var queue = new GarsaviaAlertQueueDataAccess(new FileOperations()) { BaseFolder = root };

            Assert.True(queue.Add(AlertType.PasswordMonitoring, new AlertSubjectCompromisedUserData { Username = "alice" }));
            Assert.False(queue.Add(AlertType.PasswordMonitoring, new AlertSubjectCompromisedUserData { Username = "BOB" }));

            Assert.NotNull(queue.GetOneItem(AlertType.PasswordMonitoring, "bob"));
            Assert.NotNull(queue.GetOneItem(AlertType.PasswordMonitoring, "alice"));
        }
    }

    /// <summary>The service's telemetry, from its own container, on a domain whose shared settings name no delegate server yet.</summary>
    public class DomainControllerTelemetryTests : IClassFixture<FilterService>
    {
        private readonly FilterService service;

        public DomainControllerTelemetryTests(FilterService service)
        {
            this.service = service;
        }

        [Fact]
        public void TelemetryIsPostedWithAnUnknownDelegateWhenNoneIsSet()
        {
            int before = (FilterService.ReadApi("telemetry") as JArray)?.Count ?? 0;

            service.Container.Resolve<IDomainControllerTelemetryReporter>().Report();

            var posted = Assert.Single(((JArray)FilterService.ReadApi("telemetry")).Skip(before));
            Assert.Equal("UNKNOWN", (string)posted["currentDelegate"]);
        }
    }
}
