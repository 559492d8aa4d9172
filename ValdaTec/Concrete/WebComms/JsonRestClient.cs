/*
 * Sends JSON requests with a fresh web client for each call, and wraps the outcome in an
 * HttpResponse. On success that response holds the parsed body. On an HTTP error status it holds
 * the status code and a message taken from the error body. On a local failure it holds the caught
 * exception. GET responses can be served from, and stored in, the shared IWebRequestCache, keyed
 * by URL only, and callers can clear that cache whole or per URL. Successes, and service-level
 * failures when the options ask for them, are reported through the event notifier, and every URL
 * that is logged first has hash-like query values masked.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Exceptions;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.EnzoicApi;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;

namespace ValdaTec.Concrete.WebComms
{
    public class JsonRestClient : IJsonRestClient
    {
        /// <summary>
        /// Invoked once per SendRequest call; the client it returns is disposed when that call
        /// ends.
        /// </summary>
        private readonly Func<IWebClient> webClientFactory;
        private readonly ILoggerService logger;
        private readonly IWebRequestCache cache;
        private readonly IWebRequestEventNotifier webRequestEventNotifier;
        /// <summary>
        /// Statuses treated as a failure of the remote service itself (408, 500, 502, 503, 504).
        /// When CheckApiHealthOnFailure is set, only these or a non-HTTP exception raise a failure
        /// notification, so a 400 or 404 does not.
        /// </summary>
        private readonly HttpStatusCode[] failureHttpStatusCodes = {
            HttpStatusCode.RequestTimeout,
            HttpStatusCode.InternalServerError,
            HttpStatusCode.BadGateway,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.GatewayTimeout
        };
        public JsonRestClient(Func<IWebClient> webClientFactory, ILoggerService logger, IWebRequestCache cache, IWebRequestEventNotifier webRequestEventNotifier) 
        { 
            this.webClientFactory = webClientFactory;
            this.logger = logger;
            this.cache = cache;
            this.webRequestEventNotifier = webRequestEventNotifier;
        }

        public void InvalidateCache() {
            this.cache.InvalidateCache();
        }

        /// <summary>
        /// Removes only the entry for this URL; the cache lowercases the URL before hashing it, so
        /// a difference in case still matches.
        /// </summary>
        public void InvalidateCacheItem(ApiUrl apiUrl) {
            this.cache.RemoveFromCache(apiUrl.Url);
        }

        /// <summary>
        /// Steps in order: serve a cached GET if allowed, let the caller configure the client, send
        /// according to the method, deserialize the body into TResponse, then cache the result and
        /// notify. Because the cache key is the URL alone, a cached entry read back as a different
        /// TResponse for the same URL makes the cache throw, and that exception leaves this method
        /// because the lookup sits outside the try blocks.
        /// </summary>
        public HttpResponse<TResponse> SendRequest<TResponse>(ApiUrl apiUrl, HttpMethod method, object data, Action<IWebClient> configCallAction, HttpRequestOptions options = null)
            where TResponse : class, new() {

            var url = apiUrl.Url;

            // A fresh HttpRequestOptions supplies the defaults, so the later option reads never
            // see null.
            if (options == null) options = new HttpRequestOptions();

            // Only GET is ever read from the cache; POST, PUT and DELETE always reach the server.
            if (!options.NoCache && method == HttpMethod.Get) {
                var cachedResult = this.cache.GetFromCache<HttpResponse<TResponse>>(url);
                if (cachedResult != null) {
                    return cachedResult;
                }
            }

            using (var webClient = webClientFactory.Invoke()) {
                try {
                    // The callback runs before any logging or sending. If it throws, nothing is
                    // sent and no health notification is raised, because this return comes before
                    // the block that has the finally.
                    configCallAction?.Invoke(webClient);
                } catch (Exception err) {
                    logger.Error(
                        LogEventCategory.API,
                        LogEventFunctionalArea.ExternalComms,
                        err,
                        $"Unable to prepare web request {this.RedactQueryParamsIfNeeded(url)} : {err.Message}"
                    );
                    return new HttpResponse<TResponse>() {
                        StatusCode = null,
                        StatusResponse = null,
                        Data = null,
                        ClientException = err
                    };
                }

                try {
                    logger.Debug(
                        LogEventCategory.API,
                        LogEventFunctionalArea.ExternalComms,
                        $"Making API CALL: {method.Method} - {this.RedactQueryParamsIfNeeded(url)}"
                    );

                    (HttpStatusCode?, string)? responseData = null;
                    
                    if (method == HttpMethod.Post || method == HttpMethod.Put)
                    {
                        webClient.Headers["Content-Type"] = "application/json;charset=utf-8";

                        // Serialized with the shared serializer settings and indented, then passed
                        // through the UTF-8 conversion before upload; a null data object is
                        // written by Json.NET as the literal null.
                        var rawData = JsonConvert.SerializeObject(data,
                            JsonHelpers.GetSerializerSettings(Formatting.Indented));

                        var encodedUploadString = Utilities.UnicodeToUtf8(rawData);

                        responseData = webClient.UploadString(method, url, encodedUploadString);
                    }
                    else if (method == HttpMethod.Get) {
                        responseData = webClient.DownloadString(url);
                    }
                    else if (method == HttpMethod.Delete) {
                        // DELETE yields only a status code, so it is paired with an empty body and
                        // nothing is deserialized.
                        var statusCode = webClient.Delete(url);
                        responseData = (statusCode, String.Empty);
                    }

                    // Any method other than GET, POST, PUT and DELETE sends nothing and leaves
                    // responseData null, so the call returns a null StatusCode and null Data and
                    // still notifies success.
                    TResponse result = default(TResponse);
                    string strResult = null;
                    // An empty or whitespace-only body skips deserialization, leaving Data null
                    // while StatusCode is still set. A body that is not valid JSON for TResponse
                    // throws, and the catch below handles it as a local failure.
                    if (!String.IsNullOrWhiteSpace(responseData?.Item2))
                    {
                        strResult = Utilities.Utf8ToUnicode(responseData.Value.Item2);
                        result = JsonConvert.DeserializeObject<TResponse>(strResult,
                            JsonHelpers.GetSerializerSettings(Formatting.Indented));
                    }

                    var toReturn = new HttpResponse<TResponse>() {
                        StatusCode = responseData?.Item1,
                        Data = result,
                        RawData = strResult
                    };

                    // Stored with the caller's TTL; a null CacheTtl gets the cache's five-minute
                    // default.
                    if (!options.NoCache && method == HttpMethod.Get) {
                        this.cache.AddUpdateCache(url, toReturn, options.CacheTtl);
                    }

                    this.webRequestEventNotifier.NotifyWebRequestSuccess(new JsonRestRequestSuccessEventArgs(apiUrl));

                    return toReturn;
                }

                catch (Exception err) {
                    try {
                        // HttpStatusException means the server answered with an error status.
                        // Anything else, including a deserialization or notifier error, counts as
                        // a local failure.
                        if (err is HttpStatusException httpStatusException) {
                            // Pulls a readable message out of the error body; for example, a body
                            // of {"message":"bad key"} yields "bad key".
                            var statusResponse = this.GetStatusResponseFromException(httpStatusException);

                            if (httpStatusException.StatusCode == HttpStatusCode.NotFound) {
                                // We like to log non-hash-found responses with a different error level (Debug) than other status codes than are erroring. (Warn)
                                if (!options.NoLogOnError) logger.Debug(
                                    LogEventCategory.API,
                                    LogEventFunctionalArea.ExternalComms,
                                    $"NOT FOUND: {method.Method} - {this.RedactQueryParamsIfNeeded(url)} - ({httpStatusException.StatusCode}): {statusResponse}"
                                );
                            } else {
                                if (!options.NoLogOnError) logger.Warn(
                                    LogEventCategory.API,
                                    LogEventFunctionalArea.ExternalComms,
                                    $"API CALL FAILURE: {method.Method} - {this.RedactQueryParamsIfNeeded(url)} - ({httpStatusException.StatusCode}): {statusResponse}" +
                                    $"\r\n{err.ToString()}"
                                );
                            }

                            var toReturn = new HttpResponse<TResponse>() {
                                StatusCode = httpStatusException.StatusCode,
                                StatusResponse = statusResponse,
                                Data = null,
                                RawData = httpStatusException.ResponseBody,
                                ClientException = null
                            };

                            // A 404 on GET is cached like a success, so repeated lookups of a
                            // missing item do not reach the server again until the TTL lapses.
                            // This store does not check NoCache, though the lookup at the top
                            // does.
                            if (httpStatusException.StatusCode == HttpStatusCode.NotFound && method == HttpMethod.Get) {
                                this.cache.AddUpdateCache(url, toReturn, options.CacheTtl);
                            }

                            return toReturn;
                        } else {
                            if (!options.NoLogOnError) logger
                                .Warn(LogEventCategory.API, LogEventFunctionalArea.ExternalComms, $"API CALL FAILURE (LOCAL): {method.Method} - {this.RedactQueryParamsIfNeeded(url)} \r\n{err}");

                            return new HttpResponse<TResponse>() {
                                StatusCode = null,
                                StatusResponse = null,
                                Data = null,
                                ClientException = err
                            };
                        }
                    } finally {
                        // Runs on both error paths after the response object is built, so the
                        // failure notification goes out just before the method returns.
                        if (options.CheckApiHealthOnFailure) {
                            if (err is HttpStatusException maybeFailedAfferentServiceException) {
                                if (this.failureHttpStatusCodes.Contains(maybeFailedAfferentServiceException.StatusCode)) {
                                    this.webRequestEventNotifier.NotifyWebRequestFailed(new JsonRestRequestFailedEventArgs(apiUrl, err));
                                }
                            } else {
                                this.webRequestEventNotifier.NotifyWebRequestFailed(new JsonRestRequestFailedEventArgs(apiUrl, err));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload for a GET with no body.
        /// </summary>
        public HttpResponse<TResponse> SendRequest<TResponse>(ApiUrl apiUrl, Action<IWebClient> configCallAction, HttpRequestOptions options = null)
            where TResponse : class, new()
        {
            return SendRequest<TResponse>(apiUrl, HttpMethod.Get, null, configCallAction, options);
        }

        private string GetStatusResponseFromException(HttpStatusException exception) {
            string toReturn = string.Empty;

            if (!string.IsNullOrWhiteSpace(exception.ResponseBody)) {
                toReturn = TryParseMessageFromResponseBody(exception.ResponseBody);
            }

            return toReturn;
        }


        /// <summary>
        /// Tries, in order, the JSON "message" field, then the "error" field, then the first
        /// non-empty line of the raw body, trimmed. For example, a plain-text body "Service
        /// down\nretry later" fails to parse as JSON and gives "Service down".
        /// </summary>
        private string TryParseMessageFromResponseBody(string responseBody) {
            string toReturn = string.Empty;

            var deserializedResponseBody = TryDeserialize(responseBody);
            if (deserializedResponseBody != null) {
                // Check message field, common among many .net rest implementations
                var parsedMessage = GetMessageField(deserializedResponseBody);
                if (!string.IsNullOrWhiteSpace(parsedMessage)) {
                    toReturn = parsedMessage;
                }
                else {
                    // Check error field since that is the field use with go rpcss
                    parsedMessage = GetErrorField(deserializedResponseBody);
                    if (!string.IsNullOrWhiteSpace(parsedMessage)) {
                        toReturn = parsedMessage;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(toReturn)) {
                // if we couldn't find a non-blank message in the json. Maybe the message is not delivered in the 
                // expected format. So try to read the 'raw' response as a string with multiple lines. 
                var textLines = responseBody.Split(new string[1] {"\n"}, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).ToArray();
                if (textLines.Length > 0) return textLines[0];
            }

            return toReturn;
        }
        /// <summary>
        /// Returns Json.NET's untyped result for valid JSON and null for anything that fails to
        /// parse.
        /// </summary>
        private object TryDeserialize(string response) {
            try {
                return JsonConvert.DeserializeObject(response);
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Reads a "message" member through dynamic binding. Any failure to bind the member or to
        /// convert it to string yields null, so callers only test for blank.
        /// </summary>
        private string GetMessageField(object obj) {
            try {
                dynamic dynamicObj = obj;
                return dynamicObj.message;
            }
            catch(Exception) {
                return null;
            }
        }

        /// <summary>
        /// Same lookup as GetMessageField, for the "error" member.
        /// </summary>
        private string GetErrorField(object obj) {
            try {
                dynamic dynamicObj = obj;
                return dynamicObj.error;
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Logging has 'kind of fallen away', in generally appending password verification hashes to the query parameter (because we didn't create logging entries in all cases)
        /// let's redact those to make logging requests idempotent with regards to sensitive information.
        /// </summary>
        private string RedactQueryParamsIfNeeded(string url)
        {
            // Only URLs with a query string are rebuilt. Keys are matched by case-insensitive
            // substring, so ?partialSHA256=ab12&n=1 is logged with partialSHA256 set to
            // **REDACTED** and n left as it is.
            if (url.Contains("?"))
            {
                var uriBuilder = new UriBuilder(new Uri(url));
                var queryParams = HttpUtility.ParseQueryString(uriBuilder.Query);
                foreach (var key in queryParams.AllKeys)
                {
                    var sKey = key.ToLower();
                    if (sKey.Contains("sha1") || sKey.Contains("sha256") || sKey.Contains("md5") || sKey.Contains("ntlm"))
                    {
                        queryParams[key] = "**REDACTED**";
                    }
                }
                uriBuilder.Query = queryParams.ToString();
                url = uriBuilder.ToString();
            }
            return url;
        }
    }
}
