/*
 * Wraps three remote HTTP services: it fetches per-user password rejection reasons, posts client
 * telemetry, and checks a password or NTLM hash against a compromised-password API. Every request
 * passes one of the ConfigureApiCallForClient overloads as a callback, and each overload loads the
 * composite settings and sets the API key header, user agent, timeout and proxy before the call
 * goes out. Endpoint roots come from testingModeAdjustedValueProvider on every call. A 404 reply
 * is read as "nothing found" and gives an empty or not-compromised result. Any other failed reply
 * throws.
 */
using CalteRex.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.EnzoicApi;
using ValdaTec.Models.PolicyEnforcement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Exceptions;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;

namespace CalteRex.Concrete
{
    /// <summary>
    /// Implements both the rejection-reason and telemetry client and the password/hash check
    /// client, so one instance serves both interfaces.
    /// </summary>
    public class GarsaviaClientApiClient : IGarsaviaClientApiClient, ICheckPlainTextPasswordOrHashApiClient
    {
        private readonly IDataHasher hasher;
        private readonly IJsonRestClient restClient;
        private readonly ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider;

        private readonly IReadonlyCompositeSettingsProvider readonlyCompositeSettingsProvider;
        private readonly ILoggerService logger;
        /// <summary>
        /// Filled on the first read of UserAgentValue and reused after that.
        /// </summary>
        private string userAgentValue;

        public GarsaviaClientApiClient(IJsonRestClient restClient,
                                     IReadonlyCompositeSettingsProvider readonlyCompositeSettingsProvider,
                                     ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider,
                                     ILoggerService logger, IDataHasher hasher)
        {
            this.restClient = restClient;
            this.readonlyCompositeSettingsProvider = readonlyCompositeSettingsProvider;
            this.testingModeAdjustedValueProvider = testingModeAdjustedValueProvider;
            this.logger = logger;
            this.hasher = hasher;
        }

        private string UserAgentValue
        {
            get
            {
                if (string.IsNullOrWhiteSpace(userAgentValue))
                {
                    userAgentValue = Constants.CurrentAppTitle + "/" +
                                     Utilities.GetAssemblyFileVersion(System.Reflection.Assembly.GetExecutingAssembly());
                }
                return userAgentValue;
            }
        }

        /// <summary>
        /// Upper-cases domain and username before they are escaped into the query, so the lookup
        /// does not depend on the caller's casing. It uses the settings-loading configure overload,
        /// so the stored REST settings apply.
        /// </summary>
        public IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> GetPasswordRejectionReasonForClient(
            string domain, string username)
        {
            var response = restClient.SendRequest<PasswordRejectionReasonResponse>(
                new ApiUrl(ExternalNetworkTypes.AdApi,
                           GetAdPasswordRejectionReasonUrl(domain.ToUpper(), username.ToUpper())),
                ConfigureApiCallForClient,
                new HttpRequestOptions(TimeSpan.Zero, isTelemetryCall: true));

            if (response.Success)
            {
                logger.Debug(LogEventCategory.Diagnostic, LogEventFunctionalArea.ActiveDirectoryInternal,
                             "Rejection reason data payload:\r\n" +
                             JsonConvert.SerializeObject(response.Data,
                                                         Formatting.Indented));
                var retDict = new Dictionary<PasswordRejectionReason, MatchAttributesBase>();

                // Structured items take priority: if any are present they are returned, and the
                // plain string list is ignored. A reason that appears twice makes Dictionary.Add
                // throw.
                if (response.Data.RejectionReasonItems?.Any() == true)
                {
                    foreach (var item in response.Data.RejectionReasonItems)
                        retDict.Add(item.RejectionReason, item.Data);

                    return retDict;
                }

                // Fallback for responses that hold only reason names. Names are parsed
                // case-insensitively and mapped to null data. If both lists are null or empty, an
                // empty dictionary is returned.
                if (response.Data.RejectionReasons?.Any() == true)
                {
                    foreach (var reasonStr in response.Data.RejectionReasons)
                    {
                        PasswordRejectionReason rejectionReason;
                        if (Enum.TryParse(reasonStr, true, out rejectionReason))
                        {
                            retDict.Add(rejectionReason, null);
                        }
                        else
                        {
                            // One unknown name aborts the whole call, and no partial dictionary is
                            // returned.
                            throw new InvalidEnumArgumentException(
                                reasonStr + " is not a valid value for the enum PasswordRejectionReason");
                        }
                    }
                }

                return retDict;
            }
            // A 404 is treated the same as a success with no reasons, so callers see an empty
            // dictionary rather than an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new Dictionary<PasswordRejectionReason, MatchAttributesBase>();
            }
            throw new Exception("Error calling Garsavia API: " + response.Message);
        }

        /// <summary>
        /// Posts the telemetry payload. A successful reply is ignored. A failed reply logs the
        /// whole serialized payload and then throws, so callers must handle the exception.
        /// </summary>
        public void SendTelemetry(ClientTelemetryData clientTelemetryData)
        {
            var response = restClient.SendRequest<object>(new ApiUrl(ExternalNetworkTypes.TelemetryApi, GetAdClientTelemetryUrl()),
                                                          HttpMethod.Post,
                                                          clientTelemetryData,
                                                          ConfigureApiCallForClient,
                                                          new HttpRequestOptions(TimeSpan.Zero,
                                                                                 isTelemetryCall: true));
            if (response.Success)
            {
            }
            else
            {
                logger.Error(LogEventCategory.Telemetry, LogEventFunctionalArea.ActiveDirectoryInternal,
                             "Unable to send telemetry. " +
                             JsonConvert.SerializeObject(
                                 clientTelemetryData,
                                 JsonHelpers.GetSerializerSettings(Formatting.Indented)));
                // A 401 is checked for an inactive account first, then an inactive key. Any other
                // 401 is reported as an invalid key.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (response.IsInactiveAccount)
                        throw new Exception("Account is inactive.");
                    if (response.IsInactiveKey)
                        throw new Exception("Product Key is inactive.");
                    throw new Exception("Product Key is invalid.");
                }
                throw new Exception("Error calling Garsavia API: " + response.Message);
            }
        }

        /// <summary>
        /// Hashes the password to SHA-256 hex and sends only the first 10 hex characters. The
        /// server returns candidates that share that prefix, and the full hash is compared locally,
        /// so the full hash never leaves the process. The caller's REST settings are used, but the
        /// shared settings (key, timeout) are still loaded fresh.
        /// </summary>
        public CheckPasswordResult CheckPassword(string password, IRestClientSettings restSettings)
        {
            var sha256 = hasher.calcSHA256HashHex(password);

            var response = restClient.SendRequest<PasswordsResponse>(
                new ApiUrl(ExternalNetworkTypes.GarsaviaApi, GetPasswordsApiUrl(sha256.Substring(0, 10))),
                webClient => ConfigureApiCallForClient(webClient, restSettings));

            if (response.Success)
            {
                logger.Debug(LogEventCategory.Diagnostic, LogEventFunctionalArea.ActiveDirectoryInternal, "Partial hash match from API");

                // Uses ordinal, case-sensitive equality, so the first candidate whose hash has the
                // same text and casing wins. Its exposure fields are copied into the result.
                foreach (var candidate in response.Data.candidates)
                {
                    if (candidate.sha256 == sha256)
                    {
                        logger.Debug(LogEventCategory.Diagnostic, LogEventFunctionalArea.ActiveDirectoryInternal, "FULL HASH MATCH");
                        return new CheckPasswordResult()
                        {
                            DetectionMethod = CompromiseDetectionMethod.DetectableViaApi,
                            PasswordIntegrity = PasswordIntegrityStatus.PasswordCompromised,
                            RevealedInExposure = candidate.revealedInExposure,
                            RelativeExposureFrequency = candidate.relativeExposureFrequency
                        };
                    }
                }
            }

            else if (response.StatusCode != HttpStatusCode.NotFound)
            {
                // Reached only for failures other than 404. A 404 means no candidate shares the
                // prefix and falls through to the not-compromised result.
                throw new Exception("Error calling Garsavia API: " + response.Message);
            }

            // Returned both for a successful reply with no full match and for a 404.
            return new CheckPasswordResult()
            {
                PasswordIntegrity = PasswordIntegrityStatus.PasswordNotCompromised,
                DetectionMethod = CompromiseDetectionMethod.DetectableViaApi
            };
        }

        /// <summary>
        /// Follows the same prefix-then-local-match flow as CheckPassword, using the hex form of
        /// the raw NTLM hash. Substring(0, 10) needs at least 5 bytes of input; a 16-byte NTLM hash
        /// gives 32 hex characters.
        /// </summary>
        public CheckPasswordResult CheckNtlmHash(byte[] ntlmHash, IRestClientSettings restSettings)
        {
            var hexHash = ntlmHash.ToHexString();
            var response = restClient.SendRequest<PasswordsResponse>(
                new ApiUrl(ExternalNetworkTypes.GarsaviaApi, GetNtlmHashCheckApiUrl(hexHash.Substring(0, 10))),
                webClient => ConfigureApiCallForClient(webClient, restSettings));

            if (response.Success)
            {
                logger.Debug(LogEventCategory.Diagnostic, LogEventFunctionalArea.ActiveDirectoryInternal, "Partial hash match from API");

                foreach (var candidate in response.Data.candidates)
                {
                    // Compared case-insensitively, so a hex string in upper or lower case from
                    // either side still matches.
                    if (string.Equals(candidate.ntlm, hexHash,
                                      StringComparison.CurrentCultureIgnoreCase))
                    {
                        logger.Debug(LogEventCategory.Diagnostic, LogEventFunctionalArea.ActiveDirectoryInternal, "FULL HASH MATCH");
                        return new CheckPasswordResult()
                        {
                            DetectionMethod = CompromiseDetectionMethod.DetectableViaApi,
                            PasswordIntegrity = PasswordIntegrityStatus.PasswordCompromised,
                            RevealedInExposure = candidate.revealedInExposure,
                            RelativeExposureFrequency = candidate.relativeExposureFrequency
                        };
                    }
                }
            }

            else if (response.StatusCode != HttpStatusCode.NotFound)
            {
                throw new Exception("Error calling Garsavia API: " + response.Message);
            }

            return new CheckPasswordResult()
            {
                PasswordIntegrity = PasswordIntegrityStatus.PasswordNotCompromised,
                DetectionMethod = CompromiseDetectionMethod.DetectableViaApi
            };
        }

        /// <summary>
        /// Used where no REST settings are passed in. REST settings are derived from the same
        /// loaded configuration, so both come from one Load call.
        /// </summary>
        private void ConfigureApiCallForClient(IWebClient client)
        {
            var config = readonlyCompositeSettingsProvider.Load();
            var restClientSettings = readonlyCompositeSettingsProvider.LoadRestSettings(config);
            ConfigureApiCallForClient(client, config.SharedSettings, restClientSettings);
        }

        /// <summary>
        /// Used by the hash checks. Only the shared settings are loaded here; proxy details come
        /// from the caller's settings.
        /// </summary>
        private void ConfigureApiCallForClient(IWebClient client, IRestClientSettings restClientSettings)
        {
            var compositeSettings = readonlyCompositeSettingsProvider.Load();
            ConfigureApiCallForClient(client, compositeSettings.SharedSettings, restClientSettings);
        }

        /// <summary>
        /// Applies the settings to the web client. It throws before any request is sent if the
        /// shared settings or their API key are missing.
        /// </summary>
        private void ConfigureApiCallForClient(IWebClient client, SelmeRioSharedSettings sharedSettings,
                                               IRestClientSettings restClientSettings)
        {
            if (string.IsNullOrWhiteSpace(sharedSettings?.ApiKey))
                throw new MissingApiKeyException("Missing API key in configuration.");

            // The header value is the literal "basic " followed by the stored key, with no further
            // encoding here.
            client.Headers["Authorization"] = "basic " + sharedSettings.ApiKey;
            client.Headers["User-Agent"] = UserAgentValue;
            // The network timeout from the general settings is copied unchanged into TimeoutMs.
            client.TimeoutMs = sharedSettings.General.NetworkTimeout;
            client.Proxify(restClientSettings.ToProxySettings());
        }

        private string GetAdClientTelemetryUrl()
        {
            // The AD API root is given an https scheme here, so the provider's value must not
            // already contain one.
            return "https://" + GetApiRootForAdApi() + "/client-telemetry";
        }

        private string GetAdPasswordRejectionReasonUrl(string domain, string username)
        {
            // Both query values are percent-escaped; for example, the username "J SMITH" becomes
            // "J%20SMITH".
            return GetAdPasswordRejectionReasonUrl(GetApiRootForAdApi()) + "?domain=" + Uri.EscapeDataString(domain) +
                   "&username=" + Uri.EscapeDataString(username);
        }

        private string GetAdPasswordRejectionReasonUrl(string root)
        {
            return "https://" + root + "/password-rejection-reason";
        }

        private string GetPasswordsApiUrl(string partialSha2)
        {
            // The Garsavia root is used as returned, with no scheme added, unlike the AD API
            // roots.
            return GetApiRootForGarsaviaApi() + "/passwords?partial_sha256=" + partialSha2;
        }

        private string GetNtlmHashCheckApiUrl(string partialNtlm)
        {
            // Uses the partial_ntlm query parameter in place of partial_sha256 on the same
            // passwords path.
            return GetApiRootForGarsaviaApi() + "/passwords?partial_ntlm=" + partialNtlm;
        }

        private string GetApiRootForAdApi()
        {
            // Read on every URL build, so a change in the provider's value applies to the next
            // request.
            return testingModeAdjustedValueProvider.GetEndpointUrlForAdApi();
        }

        private string GetApiRootForGarsaviaApi()
        {
            return testingModeAdjustedValueProvider.GetEndpointUrlForGarsaviaApi(null, true);
        }
    }
}
