using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autofac;
using Garsavia.Tests.ValdaTec;
using ValdaTec.Abstract.DCComms.RequestSenders;
using ValdaTec.Models.DCComms;
using Xunit;

namespace Garsavia.Tests.ObveRioService
{
    /// <summary>
    /// Runs the built ObveRio.exe the way its host does: under mono-service, with its own domain controller (slapd on
    /// <see cref="AdPort"/> from stubs/ad), its own Mono registry and its own %ProgramData% (a private mount over
    /// /usr/share/Garsavia), the shared settings imported by SolraLio.exe --import-config and the web API stand-in. The
    /// service is started once, left until the daemons that start within a minute have run their first cycle, then
    /// stopped with SIGTERM; the tests read what it did.
    /// </summary>
    public sealed class ObveRioServiceRun : IDisposable
    {
        public const int AdPort = 3977;
        public const int ServicePort = 6171;
        public const string MachineId = "dc01.garsavia.test";
        public const string AdBind = "-x -H ldap://127.0.0.1:3977 -D CN=Administrator,CN=Users,DC=garsavia,DC=test -w Garsavia-AD-1";

        public static readonly string Repo = FindRepo();
        public static readonly string ObveRioBin = Path.Combine(Repo, "ObveRio", "bin", "Debug", "net48");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "garsavia-obverio-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Registry;
        public readonly string Share;
        public readonly DateTime StartedAt = DateTime.UtcNow;
        public static readonly string PostedTelemetry = Path.Combine(Repo, "stubs", "api", "data", "telemetry.jsonl");
        public readonly int TelemetryPostedBefore = File.Exists(PostedTelemetry) ? File.ReadAllLines(PostedTelemetry).Length : 0;
        public readonly bool RelayAnsweredConnect;
        public readonly bool ExitedAfterSigterm;
        public readonly BroadcastActionResult<object> PingResult;
        private readonly StringBuilder serviceOutput = new StringBuilder();
        private readonly string setupOutput;

        public ObveRioServiceRun()
        {
            Registry = Path.Combine(Root, "registry");
            Share = Path.Combine(Root, "share");
            Directory.CreateDirectory(Path.Combine(DataDir, "Logs"));
            WriteRegistry(Registry, ServicePort);
            File.WriteAllText(Path.Combine(DataDir, "Logs", "ObveRio_2000-01-01.log"), "2000-01-01 00:00:00 INFO: a log of an earlier day\n");

            setupOutput = Run("bash", "stubs/ad/start.sh reset", Repo);
            // the container the product's setup makes for the directory access check
            setupOutput += Run("bash", "-c \"printf 'dn: CN=GarsaviaTest,CN=System,DC=garsavia,DC=test\\nobjectClass: container\\ncn: GarsaviaTest\\n' | ldapadd " + AdBind + "\"", Root);
            setupOutput += ImportSettings(cmpTriggerHour: 2);

            var service = Start("unshare", InPrivateShare(Share, "exec mono /usr/lib/mono/4.5/mono-service.exe -l:'" +
                                                                  Path.Combine(Root, "obverio.lock") + "' -d:. -m:ObveRio ObveRio.exe"), ObveRioBin);
            try
            {
                WaitForLog("Listening on 127.0.0.1:" + ServicePort, TimeSpan.FromSeconds(90));
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", ServicePort);
                    RelayAnsweredConnect = client.Connected;
                }

                // first cycles: DomainPasswordPolicyReplicator 10 s, AccountStatus 20 s, RemoteOperation and
                // DeferredApiCall 30 s, the others due within a minute at 60 s
                foreach (var daemon in new[] { "ServiceHealthDaemon END EXECUTE", "LogCleanupDaemon END EXECUTE",
                             "RemoteOperationDaemon END EXECUTE", "DomainPasswordPolicyReplicatorDaemon END EXECUTE",
                             "CredentialSynchronizationDaemon has paused", "DelayedRemediationDaemon has paused",
                             "PeriodicSummaryEmailDaemon has paused", "AccountStatusDaemon has paused", "DeferredApiCallProcessorDaemon has paused" })
                    WaitForLog(daemon, TimeSpan.FromSeconds(150));

                // the administrator changes the shared settings while the service runs
                setupOutput += ImportSettings(cmpTriggerHour: 4);
                WaitForLog("DIFF:", TimeSpan.FromSeconds(60));

                // another domain controller (its console) pings this server through AD
                PingResult = PingFromAnotherServer();
            }
            finally
            {
                Run("kill", "-TERM " + service.Id, Root);
                ExitedAfterSigterm = service.WaitForExit(90000);
                if (!ExitedAfterSigterm) service.Kill();
            }
        }

        public string DataDir => Path.Combine(Share, "Garsavia for Active Directory");

        /// <summary>Sends a ping to this server as a domain controller's console does, from this process.</summary>
        private static BroadcastActionResult<object> PingFromAnotherServer()
        {
            var adPort = System.Environment.GetEnvironmentVariable("GARSAVIA_AD_PORT");
            System.Environment.SetEnvironmentVariable("GARSAVIA_AD_PORT", AdPort.ToString());
            try
            {
                RegistryCollection.ResetTestRoot();
                using (var console = global::SolraLio.ContainerRegistration.RegisterServices())
                {
                    var ping = console.Resolve<IDomainControllerPingRequestSender>().Send(MachineId, null, TimeSpan.FromSeconds(60), CancellationToken.None);
                    ping.WaitFor();
                    return ping.Result ?? throw new InvalidOperationException("The ping failed.", ping.ExecutionError);
                }
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GARSAVIA_AD_PORT", adPort);
            }
        }

        /// <summary>Writes the domain's shared settings as SolraLio.exe --import-config does for the administrator.</summary>
        private string ImportSettings(int cmpTriggerHour)
        {
            var settingsFile = Path.Combine(Root, "shared-settings.json");
            File.WriteAllText(settingsFile, "{ \"InitialSetupComplete\": true, \"ApiKey\": \"obverio-test-key\", " +
                                            "\"General\": { \"NetworkTimeout\": 20000, \"cpmTriggerHour\": " + cmpTriggerHour + ", \"DelegateServerMachineId\": \"" + MachineId + "\" }, " +
                                            "\"GarsaviaApiAccess\": { \"GarsaviaApiEndpoint\": \"https://api.vendor.example\" } }");
            return Run("unshare", InPrivateShare(Share, "mono SolraLio.exe --import-config '" + settingsFile + "'"),
                Path.Combine(Repo, "SolraLio", "bin", "Debug", "net48"), Registry);
        }

        /// <summary>The service's text log of today.</summary>
        public string Log => ReadLog(DataDir);

        public void Dispose()
        {
            Run("bash", "stubs/ad/start.sh stop", Repo);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        public static string InPrivateShare(string share, string command) =>
            "-m --propagation private bash -c \"mkdir -p /usr/share/Garsavia && mount --bind '" + share + "' /usr/share/Garsavia && " + command.Replace("\"", "\\\"") + "\"";

        public static Dictionary<string, string> Environment(string registry) => new Dictionary<string, string>
        {
            ["MONO_REGISTRY_PATH"] = registry,
            ["GARSAVIA_MACHINE_ROLE"] = "dc",
            ["GARSAVIA_AD_PORT"] = AdPort.ToString(),
            ["GARSAVIA_AD_DATA"] = Path.Combine(Path.GetTempPath(), "garsavia-obverio-tests-ad"),
        };

        /// <summary>The machine settings the installer leaves in HKLM, written in Mono's registry format.</summary>
        public static void WriteRegistry(string registry, int servicePort)
        {
            var key = Path.Combine(registry, "LocalMachine", "software", "wow6432node", "garsavia", "garsavia for active directory");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n" +
                "<value name=\"MachineId\" type=\"string\">" + MachineId + "</value>\n" +
                "<value name=\"TestingEndpoint\" type=\"string\">app-api.vendor.example</value>\n" +
                "<value name=\"ServicePort\" type=\"int\">" + servicePort + "</value>\n" +
                // ShortUsageReportingDelay | ShortHealthChecks | ShortAlertPublish | ShortRemoteCommandProcessingInterval
                "<value name=\"TestingMode\" type=\"int\">" + ((1 << 1) | (1 << 4) | (1 << 6) | (1 << 12)) + "</value>\n" +
                "</values>\n");
        }

        public static string ReadLog(string dataDir) =>
            string.Join("\n", Directory.GetFiles(dataDir, "ObveRio_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", SearchOption.AllDirectories).Select(ReadShared));

        public static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        public static string Run(string file, string arguments, string directory, string registry = null, int timeoutMs = 180000)
        {
            using (var process = StartProcess(file, arguments, directory, registry))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException(file + " " + arguments + " did not finish.");
                }

                process.WaitForExit();
                return "exit " + process.ExitCode + "\n" + output.Result + error.Result;
            }
        }

        private Process Start(string file, string arguments, string directory)
        {
            var process = StartProcess(file, arguments, directory, Registry);
            process.OutputDataReceived += (s, e) => { lock (serviceOutput) serviceOutput.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (serviceOutput) serviceOutput.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static Process StartProcess(string file, string arguments, string directory, string registry)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var pair in Environment(registry ?? Path.Combine(Path.GetTempPath(), "garsavia-obverio-tests-unused")))
                info.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        private void WaitForLog(string text, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < until)
            {
                if (Directory.Exists(DataDir) && Log.Contains(text)) return;
                Thread.Sleep(500);
            }

            lock (serviceOutput)
                throw new TimeoutException("The service's log never showed: " + text + "\nSetup: " + setupOutput + "\nService: " + serviceOutput);
        }

        private static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "ad", "start.sh"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("The repository holding stubs/ad was not found.");
        }
    }

    /// <summary>The ObveRio service's jobs, each through the program itself.</summary>
    public class ObveRioServiceTests : IClassFixture<ObveRioServiceRun>
    {
        private static readonly string[] Daemons =
        {
            "CredentialSynchronizationDaemon", "ContinuousPasswordProtectionDaemon", "DelayedRemediationDaemon", "UsageReporterDaemon",
            "UserCredentialMonitorStatusSynchronizerDaemon", "GarbageCollectionDaemon", "LogCleanupDaemon", "DeferredApiCallProcessorDaemon",
            "ServiceHealthDaemon", "PeriodicSummaryEmailDaemon", "DomainPasswordPolicyReplicatorDaemon", "AlertQueuePublishDaemon",
            "TelemetryReportingDaemon", "AccountStatusDaemon", "TrashedContainerDisposalDaemon", "RemoteOperationDaemon",
            "RemoteOperationProcessorDaemon",
        };

        private readonly ObveRioServiceRun run;

        public ObveRioServiceTests(ObveRioServiceRun run)
        {
            this.run = run;
        }

        private static string Ldap(string args) => ObveRioServiceRun.Run("bash", "-c \"ldapsearch " + ObveRioServiceRun.AdBind + " -LLL " + args + "\"", Path.GetTempPath());

        [Fact]
        public void ServiceStartsRelayAndEveryDaemonAndStopsOnSigterm()
        {
            var log = run.Log;
            Assert.Contains("Garsavia containers are in place.", log);
            Assert.Contains("Listening on 127.0.0.1:" + ObveRioServiceRun.ServicePort, log);
            Assert.True(run.RelayAnsweredConnect);
            Assert.Contains("All service daemons started", log);
            foreach (var daemon in Daemons)
            {
                Assert.Contains(daemon + " is now running.", log);
                Assert.Contains(daemon + " has stopped.", log);
            }

            Assert.True(run.ExitedAfterSigterm);
            Assert.Contains("All service daemons stopped", log);
            Assert.Contains("After core stop", log);
            Assert.Contains("dn: cn=HealthStatus,cn=" + ObveRioServiceRun.MachineId + ",cn=Servers,cn=Garsavia,cn=System,dc=garsavia,dc=test",
                Ldap("-b 'CN=Servers,CN=Garsavia,CN=System,DC=garsavia,DC=test' dn").Replace("\n ", ""));
        }

        [Fact]
        public void SettingsChangedInTheDomainReachTheRunningService()
        {
            Assert.Matches("DIFF:[^{]*\\{\\s*\"General\": \\{\\s*\"CmpTriggerHour\": \\{\\s*\"Old\": 2,\\s*\"New\": 4", run.Log);
            Assert.Contains("GARSAVIA SETTINGS CHANGE", run.Log);
        }

        [Fact]
        public void RemoteOperationProcessorAnswersAnotherServersPing()
        {
            Assert.Null(run.PingResult.TransportError);
            var response = Assert.Single(run.PingResult.ResultItems);
            Assert.Equal((RemoteDcCommandOperationCode.Ping, ObveRioServiceRun.MachineId), (response.OpCode, response.ResponseHostId));
            Assert.Null(response.TransportError);
            Assert.Null(response.ErrorPayload);
            Assert.Contains("Processing remote op: CN=", run.Log);
        }

        [Fact]
        public void StartupReportsTelemetryToTheApi()
        {
            Assert.Contains("Making API CALL: POST - https://app-api.vendor.example/ad/telemetry", run.Log);
            var posted = File.ReadAllLines(ObveRioServiceRun.PostedTelemetry).Skip(run.TelemetryPostedBefore);
            Assert.Contains(posted, line => line.Contains("\"serverID\": \"" + ObveRioServiceRun.MachineId + "\""));
        }

        [Fact]
        public void StartupChecksTheVersionOfItsOwnServerRecord()
        {
            // the version check reads the server record the service registered under CN=Servers,CN=Garsavia
            Assert.Contains("[VersionDetection] Detected Server ", run.Log);
            Assert.DoesNotContain("Failed to check for versions", run.Log);
        }

        [Fact]
        public void DomainPasswordPolicyReplicatorPublishesTheFinancePsoForClients()
        {
            Assert.Contains("Adding password policy to client cache: Finance PSO", run.Log);
            var published = Ldap("-b 'CN=ClientPasswordPolicies,CN=Garsavia,CN=System,DC=garsavia,DC=test' -s one dn").Replace("\n ", "");
            Assert.Contains("dn: cn=Finance PSO,cn=ClientPasswordPolicies", published);
        }

        [Fact]
        public void RemoteOperationDaemonPollsThisServersCommandQueue()
        {
            Assert.Contains("Making API CALL: GET - https://app-api.vendor.example:443/ad/command-queue?activeDirectoryServerID=" + ObveRioServiceRun.MachineId, run.Log);
            Assert.Contains("RemoteOperationDaemon END EXECUTE", run.Log);
        }

        [Fact]
        public void ServiceHealthDaemonChecksApisDirectoryAndConfiguration()
        {
            var log = run.Log;
            Assert.Contains("Garsavia Passwords API for HealthCheck status is: Ok", log);
            Assert.Contains("Garsavia AD API for HealthCheck status is: Ok", log);
            Assert.Contains("The Product Key cannot be used because it is invalid.", log);
            Assert.True(File.Exists(Path.Combine(run.DataDir, "ServiceHealthStatus.json")));
        }

        [Fact]
        public void LogCleanupDaemonArchivesTheLogsOfEarlierDays()
        {
            Assert.False(File.Exists(Path.Combine(run.DataDir, "Logs", "ObveRio_2000-01-01.log")));
            Assert.True(File.Exists(Path.Combine(run.DataDir, "Logs", "Archive", "ObveRio_Debug_2000-01-01.zip")));
        }

        [Fact]
        public void DaemonsThatNeedAValidProductKeyStopAtThatCheck()
        {
            var log = run.Log;
            Assert.Contains("account-status?domain=garsavia.test - (Unauthorized)", log);
            foreach (var daemon in new[] { "AccountStatusDaemon", "DeferredApiCallProcessorDaemon", "CredentialSynchronizationDaemon",
                         "DelayedRemediationDaemon", "PeriodicSummaryEmailDaemon" })
            {
                Assert.Contains(daemon + " has paused execution because the prerequisite check failed.", log);
                Assert.DoesNotContain(daemon + " START EXECUTE", log);
            }
        }

        [Fact]
        public void RemoveUserStoreErasesTheLocalStoresAndReturnsZero()
        {
            var share = Path.Combine(run.Root, "share-remove");
            var store = Path.Combine(share, "Garsavia for Active Directory", "S");
            Directory.CreateDirectory(Path.Combine(store, "U", "3f"));
            File.WriteAllBytes(Path.Combine(store, "U", "3f", "3f2a9c0e6b1d4f27a8c5e0d9b4a7c6e1"), Encoding.UTF8.GetBytes("cached credential record"));
            var registry = Path.Combine(run.Root, "registry-remove");
            ObveRioServiceRun.WriteRegistry(registry, ObveRioServiceRun.ServicePort + 1);

            var result = ObveRioServiceRun.Run("unshare", ObveRioServiceRun.InPrivateShare(share, "mono ObveRio.exe remove-user-store"),
                ObveRioServiceRun.ObveRioBin, registry);

            Assert.StartsWith("exit 0\n", result);
            Assert.False(Directory.Exists(store));
            Assert.Contains("Local credential store erased.", ObveRioServiceRun.ReadLog(Path.Combine(share, "Garsavia for Active Directory")));
        }

        [Fact]
        public void InstallerAddsAndRemovesTheLsaNotificationPackage()
        {
            var registry = Path.Combine(run.Root, "registry-installer");
            var lsa = Path.Combine(registry, "LocalMachine", "system", "currentcontrolset", "control", "lsa");
            Directory.CreateDirectory(lsa);
            var values = Path.Combine(lsa, "values.xml");
            File.WriteAllText(values, "<values>\n<value name=\"Notification Packages\" type=\"string-array\">\n" +
                                      "<string>rassfm</string>\n<string>scecli</string>\n</value>\n</values>\n");
            var exe = Path.Combine(ObveRioServiceRun.ObveRioBin, "ObveRio.exe");

            var installed = ObveRioServiceRun.Run("mono", "/usr/lib/mono/4.5/installutil.exe ObveRio.exe", ObveRioServiceRun.ObveRioBin, registry);
            var afterInstall = File.ReadAllText(values);
            var uninstalled = ObveRioServiceRun.Run("mono", Path.Combine(ObveRioServiceRun.Repo, "stubs", "installutil", "installutil.exe") + " /u " + exe,
                run.Root, registry);
            var afterUninstall = File.ReadAllText(values);

            Assert.StartsWith("exit 0\n", installed);
            Assert.Contains("<string>rassfm</string>\n<string>scecli</string>\n<string>GarriRexFilter</string>", afterInstall);
            Assert.StartsWith("exit 0\n", uninstalled);
            Assert.DoesNotContain("GarriRexFilter", afterUninstall);
            Assert.Contains("<string>scecli</string>", afterUninstall);
        }
    }
}
