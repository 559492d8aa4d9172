/*
 * Uploads a file to a URL as a multipart form POST, using one HttpClient and handler kept for the
 * object's lifetime. REST settings are loaded lazily on first need and supply both the API key for
 * the Authorization header and the proxy. Dispose releases the client and the handler, and since
 * both fields are then null, PostFile must not be called afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models.DataStorage.Settings;

namespace ValdaTec.Concrete.WebComms
{
    public class HttpMultipartFormPostProvider : IHttpMultipartFormPostProvider
    {
        private readonly IReadonlyCompositeSettingsProvider readonlyCompositeSettingsProvider;
        private readonly IFileOperations fileOperations;

        public HttpMultipartFormPostProvider(IReadonlyCompositeSettingsProvider readonlyCompositeSettingsProvider,
                                             IFileOperations fileOperations)
        {
            this.readonlyCompositeSettingsProvider = readonlyCompositeSettingsProvider;
            this.fileOperations = fileOperations;

            clientHandler = new HttpClientHandler();
            // disposeHandler is false, so the client does not own the handler, and Dispose below
            // releases each one separately.
            client = new HttpClient(clientHandler, false);
        }

        private HttpClientHandler clientHandler;
        private HttpClient client;
        private IRestClientSettings restSettings;
        private bool disposed;

        /// <summary>
        /// Loaded once and cached. When the key is missing, GetRestSettings throws before anything
        /// is stored, so the next access tries again.
        /// </summary>
        private IRestClientSettings RestSettings
        {
            get
            {
                if (restSettings == null) restSettings = GetRestSettings();

                return restSettings;
            }
        }

        public void Dispose()
        {
            // The disposed flag makes repeated Dispose calls do nothing.
            if (!disposed)
            {
                client.Dispose();
                client = null;

                clientHandler.Dispose();
                clientHandler = null;

                disposed = true;
            }
        }

        public void PostFile(string url, string payloadFilename, string mimeType, bool bypassProxy, CancellationToken cancelToken)
        {
            // With bypassProxy set, the handler keeps whatever proxy it already has, which is none
            // unless an earlier call set one.
            if (!bypassProxy) ProxifyHandler();

            // Need to set basic auth directly on client instance instead of the handler. (Http clients are reused, so auth needs to be set on the request - not client.)
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // The API key is written as given after the basic scheme, and only on this
                // request.
                request.Headers.Authorization = new AuthenticationHeaderValue("basic", RestSettings.ApiKey);

                // The file stream is owned by the StreamContent inside the request content and is
                // disposed along with the request when the using block ends.
                var stream = fileOperations.OpenFile(payloadFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
                request.Content = new MultipartFormDataContent
                                {
                                    new StreamContent(stream)
                                    {
                                        // The form part is always named file, with file name
                                        // logs.zip, whatever payloadFilename is; the content type
                                        // is parsed from mimeType and throws on a malformed value.
                                        Headers =
                                        {
                                            ContentType = MediaTypeHeaderValue.Parse(mimeType),
                                            ContentDisposition = new ContentDispositionHeaderValue("form-data")
                                            {
                                                Name = "file",
                                                FileName = "logs.zip"
                                            }
                                        }
                                    },
                                };

                // Blocks until the send finishes; a cancelled cancelToken or a network failure
                // surfaces as an AggregateException from Result.
                using (var response = client.SendAsync(request, cancelToken).Result)
                {
                    // Only 200 counts as success; any other status, including other 2xx codes,
                    // throws.
                    if (response.StatusCode == HttpStatusCode.OK) return;

                    var body = "None";
                    // The body is read only when a positive Content-Length was sent; a missing
                    // length leaves the text None.
                    if (response.Content.Headers.ContentLength > 0)
                    {
                        body = response.Content.ReadAsStringAsync().Result;
                    }

                    throw new Exception($"Garsavia API refused to accept file. Status: {response.StatusCode} Body: {body}");
                }
            }
        }

        private void ProxifyHandler()
        {
            clientHandler.Proxify(RestSettings.ToProxySettings());
        }

        private IRestClientSettings GetRestSettings()
        {
            var restSettings = readonlyCompositeSettingsProvider.LoadRestSettings();

            if (string.IsNullOrWhiteSpace(restSettings.ApiKey))
            {
                throw new Exceptions.MissingApiKeyException("Missing API key in configuration.");
            }

            return restSettings;
        }
    }
}
