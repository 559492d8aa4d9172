/*
 * A disposable HTTP client with header, proxy, security protocol and millisecond timeout settings;
 * the string calls return a nullable status code together with the body.
 */
using System;
using System.Net;
using System.Net.Http;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IWebClient : IDisposable
    {
        IWebClientHeaders Headers { get; }
        IWebProxy Proxy { get; set; }
        SecurityProtocolType SecurityProtocol { get; set; }
        int TimeoutMs { get; set; }

        // Updates the web client to use the passed in proxy settings
        void Proxify(ProxySettings settings);

        (HttpStatusCode? responseCode, string body) DownloadString(string url);
        byte[] DownloadData(string url);

        (HttpStatusCode? responseCode, string body) UploadString(HttpMethod method, string url, string body);

        HttpStatusCode? Delete(string url);
    }
}
