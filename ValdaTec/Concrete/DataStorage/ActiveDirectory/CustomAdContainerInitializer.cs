using System;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory
{
    /// <summary>
    /// Makes sure the product's containers exist in Active Directory: the Garsavia root and its shared containers,
    /// and this server's own containers (deltas, full data sets, health status, remote command requests/responses).
    /// </summary>
    public class CustomAdContainerInitializer : ICustomAdContainerInitializer
    {
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
        private const int CurrentSchemaVersion = 5;

        private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAsymmetricEncryptionProvider asymmetricEncryptionProvider;
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly IServerHealthStatusContainerInitializer healthStatusContainerInitializer;
        private readonly IMachinePersistentSettings persistentSettings;
        private readonly ITaskFactory taskFactory;
        private readonly ILoggerService logger;

        public CustomAdContainerInitializer(IAdTemporaryStorageProvider temporaryStorageProvider,
            IAdDataAccessProvider adDataAccessProvider,
            IAsymmetricEncryptionProvider asymmetricEncryptionProvider,
            IDateTimeProvider dateTimeProvider,
            IServerHealthStatusContainerInitializer healthStatusContainerInitializer,
            IMachinePersistentSettings persistentSettings,
            ITaskFactory taskFactory,
            ILoggerService logger)
        {
            this.temporaryStorageProvider = temporaryStorageProvider;
            this.adDataAccessProvider = adDataAccessProvider;
            this.asymmetricEncryptionProvider = asymmetricEncryptionProvider;
            this.dateTimeProvider = dateTimeProvider;
            this.healthStatusContainerInitializer = healthStatusContainerInitializer;
            this.persistentSettings = persistentSettings;
            this.taskFactory = taskFactory;
            this.logger = logger;
        }

        public void EnsureInitialized()
        {
            logger.Info(LogEventCategory.LDAP, LogEventFunctionalArea.Ad, "Ensuring the Garsavia containers exist in Active Directory.");

            var sharedContainers = new[]
            {
                AdContainerId.Garsavia(),
                AdContainerId.GarsaviaGlobalSettings(),
                AdContainerId.GarsaviaServers(),
                AdContainerId.GarsaviaMonitoredUsers(),
                AdContainerId.GarsaviaCompromisedUsers(),
                AdContainerId.GarsaviaDeferredApiCalls(),
                AdContainerId.GarsaviaClientPasswordPolicies(null)
            };

            foreach (var containerId in sharedContainers)
            {
                temporaryStorageProvider.AllocateSpecifiedContainer(containerId.DistinguishedName.ToString());
            }

            var machineId = persistentSettings.MachineId;
            if (string.IsNullOrWhiteSpace(machineId))
            {
                throw new InvalidOperationException("This machine has no MachineId; its server containers cannot be created.");
            }

            var serverContainers = new[]
            {
                AdContainerId.GarsaviaServer(machineId),
                AdContainerId.GarsaviaServerDeltas(machineId),
                AdContainerId.GarsaviaServerFullDataSets(machineId),
                AdContainerId.GarsaviaServerDismissedAlerts(machineId),
                AdContainerId.GarsaviaServerRemoteCommandRequests(machineId),
                AdContainerId.GarsaviaServerRemoteCommandResponses(machineId)
            };

            foreach (var containerId in serverContainers)
            {
                temporaryStorageProvider.AllocateSpecifiedContainer(containerId.DistinguishedName.ToString());
            }

            EnsureServerRecord(machineId);

            healthStatusContainerInitializer.Run(machineId);

            logger.Info(LogEventCategory.LDAP, LogEventFunctionalArea.Ad, "Garsavia containers are in place.");
        }

        /// <summary>
        /// Writes this server's record (name, versions, public key for the encrypted data other servers send it)
        /// when it does not exist yet; the heartbeat and the key synchronizer keep it up to date afterwards.
        /// </summary>
        private void EnsureServerRecord(string machineId)
        {
            var dn = AdContainerId.GarsaviaServer(machineId).DistinguishedName.ToString();
            var server = adDataAccessProvider.ReadUrlPayload<GarsaviaAdServer>(dn);
            if (server != null && !string.IsNullOrWhiteSpace(server.MachineId))
            {
                return;
            }

            var now = dateTimeProvider.Now;
            server = new GarsaviaAdServer
            {
                MachineId = machineId,
                ServerName = GetServerDnsName(),
                PublicKey = asymmetricEncryptionProvider.ExportPublicKeyToPem(),
                LastSeen = now,
                LastHeartbeat = now,
                ServerOsVersion = Utilities.GetOsVersionString(),
                SelmeRioVersion = Utilities.GetAssemblyFileVersion(typeof(CustomAdContainerInitializer).Assembly),
                SchemaCompatibility = CurrentSchemaVersion
            };

            adDataAccessProvider.WriteUrlPayload(dn, server);
            logger.Info(LogEventCategory.LDAP, LogEventFunctionalArea.Ad, $"Registered this server ({server.ServerName}, {machineId}) in Active Directory.");
        }

        private static string GetServerDnsName()
        {
            try
            {
                return System.Net.Dns.GetHostEntry(Environment.MachineName).HostName;
            }
            catch (Exception)
            {
                return Environment.MachineName;
            }
        }

        public void EnsureInitializedAsync(CancellationToken cancelToken, int maxAttempts, Action afterInitAction)
        {
            taskFactory.Run(() =>
            {
                var attempts = Math.Max(1, maxAttempts);

                for (var attempt = 1; attempt <= attempts; attempt++)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        EnsureInitialized();
                        break;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.Ad, ex,
                            $"Attempt {attempt} of {attempts} to create the Garsavia containers in Active Directory failed: {ex.Message}");

                        if (attempt == attempts || Utilities.TryWaitForCancel(cancelToken, RetryDelay))
                        {
                            break;
                        }
                    }
                }

                if (cancelToken.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    afterInitAction?.Invoke();
                }
                catch (Exception ex)
                {
                    logger.Fatal(LogEventCategory.SystemStateChange, LogEventFunctionalArea.None, ex, "Service start-up failed after the Active Directory containers were initialized: " + ex.Message);
                }
            });
        }
    }
}
