// Stands in for the maker's credential-check SDK (the EnzoicClient package, class EnzoicClient.Enzoic), which the
// product's SDK wrapper (ValdaTec/Abstract/EnzoicSdkWrapperBase.cs) calls. Only the members the
// wrapper uses: the constructor taking the API key, BaseURL, Proxy and CheckCredentials.
// It asks the product's web API (the web API stand-in in stubs/api serves it) in the product's own partial-hash style:
//   GET {BaseURL}/credentials?partial_hash=<first 10 hex of SHA-256("<username>:<password>")>, "Authorization: basic <key>"
//   404: nothing exposed; 200: {"candidates": [{"hash": "<full SHA-256 hex>", "exposedOn": "<date>"}]}
// The pair is exposed when a candidate's hash is the full hash, and (with lastCheckDate) was exposed after that date.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EnzoicClient
{
    public class Enzoic
    {
        private readonly string apiKey;

        public Enzoic(string apiKey)
        {
            this.apiKey = apiKey;
        }

        public string BaseURL { get; set; }

        public IWebProxy Proxy { get; set; }

        public bool CheckCredentials(string username, string password, DateTime? lastCheckDate = null)
        {
            string hash;
            using (var sha256 = SHA256.Create())
            {
                hash = string.Concat(sha256.ComputeHash(Encoding.UTF8.GetBytes(username + ":" + password)).Select(b => b.ToString("x2")));
            }

            var request = (HttpWebRequest)WebRequest.Create(BaseURL.TrimEnd('/') + "/credentials?partial_hash=" + hash.Substring(0, 10));
            request.Headers["Authorization"] = "basic " + apiKey;
            if (Proxy != null) request.Proxy = Proxy;

            JObject answer;
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    answer = JsonConvert.DeserializeObject<JObject>(reader.ReadToEnd());
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }

            return (answer?["candidates"] ?? new JArray()).Any(c =>
                string.Equals(c.Value<string>("hash"), hash, StringComparison.OrdinalIgnoreCase)
                && (!lastCheckDate.HasValue || c.Value<DateTime>("exposedOn") > lastCheckDate.Value));
        }
    }
}
