using System;

namespace ValdaTec.Models
{
    /// <summary>
    /// One tracked health problem: how often it occurred since first seen, the last error and its alert state.
    /// </summary>
    public class ServiceHealthStatusDataItem
    {
        public string Signature { get; set; }
        public int Count { get; set; }
        public DateTime? FirstErrorTimestamp { get; set; }
        public ServiceHealthStatusDataItemError LastErrorData { get; set; }
        public bool ShowMessageFromLastErrorData { get; set; }
        public ServiceHealthStatusDataItemAlertTracking AlertTracking { get; set; } = new ServiceHealthStatusDataItemAlertTracking();
    }
}
