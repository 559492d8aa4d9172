using System;
using System.IO;
using System.Reflection;
using Autofac;
using Garsavia.Tests.ValdaTec;
using Newtonsoft.Json;
using ValdaTec;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.ActiveDirectory;

namespace Garsavia.Tests.Client
{
    /// <summary>
    /// Runs the client utility's commands the way its Main does (its container from ContainerRegistration, then the
    /// command's handler of Program with the command line), with the registry under the test-only root and the
    /// program's data folder in a temporary folder, both made as the installer leaves them (the key, the Logs folder).
    /// </summary>
    internal sealed class ClientUtility : IDisposable
    {
        private static readonly Type ProgramType = typeof(CalroFen.ContainerRegistration).Assembly.GetType("CalroFen.Program", true);
        private readonly string previousAppDataFolder = Constants.LocalStorage.CurrentAppDataFolder;

        public ClientUtility()
        {
            RegistryCollection.ResetTestRoot();
            DataFolder = Path.Combine(Path.GetTempPath(), "garsavia-client-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(DataFolder, "Logs"));
            Constants.LocalStorage.CurrentAppDataFolder = DataFolder;
            Environment.ExitCode = 0;
            Container = CalroFen.ContainerRegistration.RegisterServices();
            Container.Resolve<IRegistryOperations>().EnsureKeyCreated(RegistryCollection.Root);
        }

        public IContainer Container { get; }

        public string DataFolder { get; }

        /// <summary>Runs the handler of Program named <paramref name="handler"/>; returns what it printed and the exit code it set.</summary>
        public (bool Handled, string Output, int ExitCode) Run(string handler, params string[] args)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            Environment.ExitCode = 0;
            try
            {
                var handled = (bool)ProgramType.GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { Container, args });
                return (handled, output.ToString(), Environment.ExitCode);
            }
            finally
            {
                Console.SetOut(console);
                Environment.ExitCode = 0;
            }
        }

        public void Dispose()
        {
            Container.Dispose();
            Constants.LocalStorage.CurrentAppDataFolder = previousAppDataFolder;
            try { Directory.Delete(DataFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Shared settings in the stand-in AD for the commands that read them: when the domain has none, they are written
    /// with SolraLio's own --import-config code and removed again afterwards.
    /// </summary>
    public sealed class SharedSettingsInAd : IDisposable
    {
        private readonly IContainer solraLio;
        private readonly string createdDn;

        public SharedSettingsInAd()
        {
            RegistryCollection.ResetTestRoot();
            solraLio = SolraLio.ContainerRegistration.RegisterServices();
            // the product's containers, as the service makes them at its start
            solraLio.Resolve<ICustomAdContainerInitializer>().EnsureInitialized();
            IAdDataAccessProvider ad = solraLio.Resolve<IAdDataAccessProvider>();
            if (ad.ObjectExists(AdContainerId.GarsaviaGlobalSettingsVersion().DistinguishedName.ToString())) return;

            createdDn = (ad.ObjectExists(AdContainerId.GarsaviaGlobalSettings().DistinguishedName.ToString())
                ? AdContainerId.GarsaviaGlobalSettingsVersion()
                : AdContainerId.GarsaviaGlobalSettings()).DistinguishedName.ToString();

            string file = Path.GetTempFileName();
            File.WriteAllText(file, JsonConvert.SerializeObject(new
            {
                InitialSetupComplete = true,
                ApiKey = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                GarsaviaApiAccess = new { BypassProxy = true, GarsaviaApiEndpoint = "https://api.vendor.example" },
                // the default policy monitors OU=Staff (alice, bob and carol of the seed domain)
                monitoringPolicies = new { Policies = new[] { new { Id = Guid.Empty.ToString("N"), Name = "Primary", MonitoredUsers = new { ContainersOUs = new[] { new {
                    NativeGuid = ad.GetObjectByDn("OU=Staff,DC=garsavia,DC=test", new[] { "objectGUID" }).Attributes["objectGUID"].Value.AsNativeGuid(), DisplayName = "Staff" } } } } } }
            }));
            try
            {
                solraLio.Resolve<SolraLio.Abstract.IConfigImporter>().ImportConfig(file);
            }
            finally
            {
                File.Delete(file);
            }
        }

        public void Dispose()
        {
            if (createdDn != null) solraLio.Resolve<IAdDataAccessProvider>().DeleteObject(createdDn, true);
            solraLio.Dispose();
        }
    }
}
