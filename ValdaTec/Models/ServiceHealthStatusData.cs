using System;
using System.Collections.Generic;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Models
{
    /// <summary>
    /// The service's local health record (ServiceHealthStatus.json), also synchronized to the server's AD container.
    /// Items are keyed by their signature.
    /// </summary>
    public class ServiceHealthStatusData
    {
        public bool ActiveDirectoryAvailable { get; set; } = true;
        public bool GarsaviaApiReachable { get; set; } = true;
        public bool GarsaviaAdApiReachable { get; set; } = true;
        public bool ConfigurationValid { get; set; } = true;
        public ApiKeyStatus KeyStatus { get; set; }
        public DateTime? LastErrorTime { get; set; }
        public bool DacQueueIsStalled { get; set; }

        public Dictionary<string, ServiceHealthStatusDataItem> HealthCheckItems { get; set; } =
            new Dictionary<string, ServiceHealthStatusDataItem>();

        public Dictionary<string, ServiceHealthStatusDataItem> ErrorItems { get; set; } =
            new Dictionary<string, ServiceHealthStatusDataItem>();

        public Dictionary<string, ServiceHealthStatusDataItem> WarningItems { get; set; } =
            new Dictionary<string, ServiceHealthStatusDataItem>();
    }
}
