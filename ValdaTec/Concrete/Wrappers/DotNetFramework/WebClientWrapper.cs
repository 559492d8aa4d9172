/*
 * Adapts WebClient to IWebClient, adding a per-request timeout and a way to read the HTTP status
 * of the last request. Every call first sets the process-wide ServicePointManager protocols to TLS
 * 1.1 and 1.2 and copies TimeoutMs into the inner client. It then performs the transfer, reads the
 * status from the captured request and logs it. A WebException that carries an HTTP response
 * becomes an HttpStatusException with the server's error text, and any other WebException is
 * rethrown unchanged. Proxify picks a proxy the same way as the HttpClientHandler extension but
 * sets it on the inner client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Exceptions;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class WebClientWrapper : IWebClient
    {
        private readonly IWebProxyFactory proxyFactory;
        private readonly IRegistryOperations registryOperations;
        private readonly ILoggerService logger;

        public WebClientWrapper(IWebProxyFactory proxyFactory, IRegistryOperations registryOperations, ILoggerService logger)
        {
            this.proxyFactory = proxyFactory;
            this.registryOperations = registryOperations;
            this.logger = logger;
            // There is one inner client per wrapper, and Headers forwards to its header
            // collection, so headers set once apply to every later call on this wrapper.
            innerWebClient = new CustomWebClient();
            Headers = new WebClientHeaders(innerWebClient);
            SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        private readonly CustomWebClient innerWebClient;

        public IWebClientHeaders Headers { get; }

        public IWebProxy Proxy
        {
            get => innerWebClient.Proxy;
            set => innerWebClient.Proxy = value;
        }

        public SecurityProtocolType SecurityProtocol { get; set; }

        public int TimeoutMs { get; set; }

        /// <summary>
        /// Disposing Headers only drops its reference to the client, which is then disposed itself.
        /// </summary>
        public void Dispose()
        {
            Headers.Dispose();
            innerWebClient.Dispose();
        }

        /// <summary>
        /// A null settings object or a blank host falls back to the ProxyEnable and ProxyServer
        /// policy values; if neither yields a proxy, Proxy stays unchanged.
        /// </summary>
        public void Proxify(ProxySettings settings)
        {
            if (!string.IsNullOrWhiteSpace(settings?.ServerHost))
            {
                var proxyBase = $"{settings.ServerHost}:{settings.ServerPort}";

                IWebProxy proxy;
                if (!string.IsNullOrWhiteSpace(settings.ServerUsername))
                {
                    proxy = proxyFactory.Create(proxyBase, settings.ServerUsername, settings.ServerPassword);
                }
                else
                {
                    proxy = proxyFactory.Create(proxyBase);
                }

                if (!string.IsNullOrWhiteSpace(settings.ServerUsername))
                {
                    logger.Debug(LogEventCategory.General, LogEventFunctionalArea.ExternalComms, $"Using proxy: {settings.ServerHost}:{settings.ServerPort} (with credentials)");
                }
                else
                {
                    logger.Debug(LogEventCategory.General, LogEventFunctionalArea.ExternalComms, $"Using proxy: {settings.ServerHost}:{settings.ServerPort}");
                }

                Proxy = proxy;
            }
            else
            {
                var enabled = registryOperations.ReadDWordFromHKLM(@"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable", 0);
                if (enabled != 0)
                {
                    var proxyServerValue = registryOperations.ReadStringFromHKLM(@"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer");
                    if (!string.IsNullOrWhiteSpace(proxyServerValue))
                    {
                        var proxy = proxyFactory.Create(proxyServerValue);
                        logger.Debug(LogEventCategory.General, LogEventFunctionalArea.ExternalComms, $"Using proxy: {proxyServerValue}");
                        Proxy = proxy;
                    }
                }
            }
        }

        public HttpStatusCode? Delete(string url)
        {
            try
            {
                // ServicePointManager.SecurityProtocol is global, so this setting affects every
                // connection the process makes from here on.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Copied before each call because CustomWebClient applies it, in milliseconds, to
                // the request it creates.
                innerWebClient.TimeoutMs = TimeoutMs;
                innerWebClient.Encoding = Encoding.UTF8;
                // A DELETE is sent through UploadData with an empty body.
                innerWebClient.UploadData(url, HttpMethod.Delete.Method, new byte[0]);

                // CurrentRequest is the request created by the call just made; a response that is
                // not an HttpWebResponse gives a null status.
                var statusCode = (innerWebClient.CurrentRequest.GetResponse() as HttpWebResponse)?.StatusCode;

                logger.Debug(LogEventCategory.API, LogEventFunctionalArea.ExternalComms, $"API (GET) returned status code: {statusCode}");

                return statusCode;
            }
            catch (WebException ex)
            {
                // This either throws HttpStatusException or returns. If it returns, for example on
                // a timeout with no response, the bare throw rethrows the original WebException
                // with its stack trace.
                TryHandleWebException(ex);

                throw;
            }
        }

        public (HttpStatusCode? responseCode, string body) DownloadString(string url)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                innerWebClient.TimeoutMs = TimeoutMs;
                innerWebClient.Encoding = Encoding.UTF8;
                // The response text is decoded as UTF-8 by the Encoding set just above.
                var response = innerWebClient.DownloadString(url);

                var statusCode = (innerWebClient.CurrentRequest.GetResponse() as HttpWebResponse)?.StatusCode;

                logger.Debug(LogEventCategory.API, LogEventFunctionalArea.ExternalComms, $"API (GET) returned status code: {statusCode}");

                return (statusCode, response);
            }
            catch (WebException ex)
            {
                TryHandleWebException(ex);

                throw;
            }
        }

        public byte[] DownloadData(string url)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                innerWebClient.TimeoutMs = TimeoutMs;
                // No Encoding is set because the bytes are returned as received.
                var downloadedData = innerWebClient.DownloadData(url);

                var statusCode = (innerWebClient.CurrentRequest.GetResponse() as HttpWebResponse)?.StatusCode;

                logger.Debug(LogEventCategory.API, LogEventFunctionalArea.ExternalComms, $"API (GET) returned status code: {statusCode}");

                return downloadedData;
            }
            catch (WebException ex)
            {
                TryHandleWebException(ex);

                throw;
            }
        }

        public (HttpStatusCode? responseCode, string body) UploadString(HttpMethod method, string url, string body)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                innerWebClient.TimeoutMs = TimeoutMs;
                innerWebClient.Encoding = Encoding.UTF8;
                // HttpMethod.ToString gives the verb text, such as POST, which WebClient uses as
                // the request method; the body is encoded as UTF-8.
                var response = innerWebClient.UploadString(url, method.ToString(), body);

                var statusCode = (innerWebClient.CurrentRequest.GetResponse() as HttpWebResponse)?.StatusCode;

                logger.Debug(LogEventCategory.API, LogEventFunctionalArea.ExternalComms, $"API ({method}) returned status code: {statusCode}");

                return (statusCode, response);
            }
            catch (WebException ex)
            {
                TryHandleWebException(ex);

                throw;
            }
        }

        /// <summary>
        /// The error body is read to the end and reduced by ExtractError. If that yields blank
        /// text, the message falls back to the status, so NotFound gives HTTP status indicates
        /// non-success: NotFound (404). The exception also keeps the extracted text, the status
        /// code and the original as its inner exception.
        /// </summary>
        private void TryHandleWebException(WebException ex)
        {
            if (ex.Response is HttpWebResponse response)
            {
                var rawResponse = string.Empty;

                using (var responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (var readStream = new StreamReader(responseStream))
                        {
                            rawResponse = readStream.ReadToEnd();
                        }
                    }
                }

                var extractedError = ErrorResponse.ExtractError(rawResponse);
                var message = $"HTTP status indicates non-success: {response.StatusCode} ({(int)response.StatusCode})";

                throw new HttpStatusException(string.IsNullOrWhiteSpace(extractedError) ? message : extractedError, response.StatusCode, extractedError, ex);
            }
        }

        private class WebClientHeaders : IWebClientHeaders
        {
            public WebClientHeaders(WebClient webClient)
            {
                this.webClient = webClient;
            }

            private WebClient webClient;

            /// <summary>
            /// Reads and writes go straight to the WebClient's headers; after Dispose the reference
            /// is null, so any further use throws NullReferenceException.
            /// </summary>
            public string this[string header]
            {
                get => webClient.Headers[header];
                set => webClient.Headers[header] = value;
            }

            public void Dispose()
            {
                webClient = null;
            }
        }

        private class ErrorResponse
        {
            public string Error { get; set; }

            /// <summary>
            /// Returns the Error field of a JSON body, so {"Error":"bad key"} gives bad key. If the
            /// JSON has no such field, or the text is not JSON at all, the raw text is returned
            /// instead; a null input ends as an empty string.
            /// </summary>
            public static string ExtractError(string rawResponse)
            {
                string error;
                try
                {
                    error = JsonConvert.DeserializeObject<ErrorResponse>(rawResponse, JsonHelpers.GetSerializerSettings(Formatting.Indented))?.Error;
                    if (error == null)
                    {
                        error = rawResponse;
                    }
                }
                catch (Exception)
                {
                    error = rawResponse;
                }

                return error ?? string.Empty;
            }
        }

        private class CustomWebClient : WebClient
        {
            public int TimeoutMs { get; set; }

            public WebRequest CurrentRequest { get; private set; }

            /// <summary>
            /// WebClient calls this for each request it creates, and the request is kept as
            /// CurrentRequest and given TimeoutMs. Only the latest request is kept, so calls on one
            /// wrapper must not overlap if each status code is to match its own request.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var webRequest = base.GetWebRequest(address);

                if (webRequest != null)
                {
                    CurrentRequest = webRequest;
                    webRequest.Timeout = TimeoutMs;
                }

                return webRequest;
            }
        }
    }
}
