/*
 * Base set of environment facts sent as telemetry, inherited by the client and domain controller
 * variants. Json.NET serializes each value under the camelCase name given in its JsonProperty
 * attribute.
 */
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class TelemetryData
    {
        [JsonProperty("domain")]
        public string Domain { get; set; }
        [JsonProperty("productVersion")]
        public string ProductVersion { get; set; }
        [JsonProperty("windowsVersion")]
        public string WindowsVersion { get; set; }
        [JsonProperty("netFrameworkVersion")]
        public string NetFrameworkVersion { get; set; }
        /// <summary>
        /// Stored as a string, so its date format is whatever the code that fills it uses.
        /// </summary>
        [JsonProperty("installDate")]
        public string InstallDate { get; set; }
        [JsonProperty("systemLocale")]
        public string SystemLocale { get; set; }
        [JsonProperty("inputLocale")]
        public string InputLocale { get; set; }
        [JsonProperty("processors")]
        public string Processors { get; set; }
        /// <summary>
        /// The memory values are also strings, so their units and formatting come from the code
        /// that sets them.
        /// </summary>
        [JsonProperty("totalPhysicalMemory")]
        public string TotalPhysicalMemory { get; set; }
        [JsonProperty("availablePhysicalMemory")]
        public string AvailablePhysicalMemory { get; set; }
        [JsonProperty("virtualMemory")]
        public string VirtualMemory { get; set; }
        [JsonProperty("hotFixesInstalled")]
        public string HotFixesInstalled { get; set; }
    }
}
