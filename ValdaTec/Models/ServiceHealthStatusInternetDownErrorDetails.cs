/*
 * Pairs an external connection state with the URLs that failed; FailedUrls starts as an empty
 * list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class ServiceHealthStatusInternetDownErrorDetails
    {
        public ExternalNetworkConnectionState ConnectionStatus { get; set; }
        public List<string> FailedUrls { get; set; } = new List<string>();
    }
}
