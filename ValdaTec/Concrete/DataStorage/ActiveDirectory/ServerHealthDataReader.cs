using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory
{
    /// <summary>
    /// Reads the health status every server of the domain publishes in Active Directory (blob in its HealthStatus
    /// container) and keeps count of the alerts (error items) they report.
    /// </summary>
    public class ServerHealthDataReader : IServerHealthDataReader
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdBlobReader blobReader;
        private readonly ILoggerService logger;
        private readonly object syncObject = new object();
        private int alertCount;

        public ServerHealthDataReader(IAdDataAccessProvider adDataAccessProvider, IAdBlobReader blobReader, ILoggerService logger)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.blobReader = blobReader;
            this.logger = logger;
        }

        public event EventHandler AlertCountChanged;

        public int AlertCount
        {
            get
            {
                lock (syncObject)
                {
                    return alertCount;
                }
            }
        }

        /// <summary>
        /// Health status per server, keyed by machine id. A server that has not published its status yet has null data.
        /// </summary>
        public Dictionary<string, GarsaviaAdServiceHealth> Read()
        {
            var result = new Dictionary<string, GarsaviaAdServiceHealth>(StringComparer.OrdinalIgnoreCase);
            var servers = adDataAccessProvider.ReadChildUrlPayloads<GarsaviaAdServer>(AdContainerId.GarsaviaServers().DistinguishedName.ToString());

            foreach (var server in servers.Where(x => !string.IsNullOrWhiteSpace(x?.MachineId)))
            {
                ServiceHealthStatusData data = null;
                try
                {
                    var healthDn = AdContainerId.GarsaviaServerHealthStatus(server.MachineId).DistinguishedName.ToString();
                    if (adDataAccessProvider.ObjectExists(healthDn))
                    {
                        data = blobReader.ReadBlob<ServiceHealthStatusData>(healthDn);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SystemHealth, $"Could not read the health status of server {server.ServerName} ({server.MachineId}): {ex.Message}");
                }

                result[server.MachineId] = new GarsaviaAdServiceHealth(server, data);
            }

            UpdateAlertCount(result.Values.Sum(x => x.Data?.ErrorItems?.Count ?? 0));

            return result;
        }

        private void UpdateAlertCount(int newCount)
        {
            bool changed;
            lock (syncObject)
            {
                changed = alertCount != newCount;
                alertCount = newCount;
            }

            if (changed)
            {
                AlertCountChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
