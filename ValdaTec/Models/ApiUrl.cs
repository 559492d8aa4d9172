/*
 * Pairs an external network type with an optional URL, and derives the endpoint from that URL.
 */
using System;
using ValdaTec.Models;

namespace ValdaTec.Models
{
    public class ApiUrl
    {
        public ExternalNetworkTypes ApiType { get; }
        private string endpoint = null;
        public string Endpoint
        {
            get
            {
                if (Url == null)
                    return null;
                if (endpoint == null)
                {
                    // Keeps scheme, host and path, drops query and fragment, then trims trailing
                    // slashes, so a path /v1/ with query a=b ends in /v1; the result is cached.
                    endpoint = new Uri(Url)
                        .GetLeftPart(UriPartial.Path)
                        .TrimEnd(new[] {'/'});
                }

                return endpoint;
            }
        }
        public string Url { get; }

        public ApiUrl(ExternalNetworkTypes apiType, string url = null)
        {
            ApiType = apiType;
            Url = url;
        }
    }
}
