/*
 * Adds the client ID, machine name and logon server to the shared telemetry fields, using
 * camelCase JSON names.
 */
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class ClientTelemetryData : TelemetryData
    {
        [JsonProperty("clientID")]
        public string ClientId { get; set; }
        [JsonProperty("machineName")]
        public string MachineName { get; set; }
        [JsonProperty("logonServer")]
        public string LogonServer { get; set; }
    }
}
