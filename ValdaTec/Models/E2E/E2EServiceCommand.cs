using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValdaTec.Models.E2E
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum E2ERequestCommand
    {
        GetConsoleVersion = 1, // 0x01

        // 0x8182 (baseline custom request) == 33154
        GetServiceVersion = 33170, // custom request 0x10
        /// <summary>
        /// Each custom command is 33154 plus its offset: 33154 + 0x11 = 33171.
        /// </summary>
        RemoveCachedCreds = 33171, // custom request 0x11
        ResetUserLastCheckTime = 33172 // custom request 0x12
    }
}
