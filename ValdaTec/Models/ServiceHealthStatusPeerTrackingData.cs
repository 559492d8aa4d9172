/*
 * Pairs a server record with an offline count and a reported flag for health tracking.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory;
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class ServiceHealthStatusPeerTrackingData
    {
        public GarsaviaAdServer ServerRecord { get; set; }
        public int OfflineCount { get; set; }
        public bool Reported { get; set; }
    }
}
