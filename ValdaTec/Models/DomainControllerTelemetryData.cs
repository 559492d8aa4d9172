/*
 * Extends the shared telemetry fields with the domain controller's server ID and name, its current
 * delegate and its OS configuration, each under a camelCase JSON name.
 */
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class DomainControllerTelemetryData : TelemetryData
    {
        [JsonProperty("serverID")]
        public string ServerId { get; set; }
        [JsonProperty("serverName")]
        public string ServerName { get; set; }
        [JsonProperty("currentDelegate")]
        public string CurrentDelegate { get; set; }
        [JsonProperty("osConfiguration")]
        public string OsConfiguration { get; set; }
    }
}
