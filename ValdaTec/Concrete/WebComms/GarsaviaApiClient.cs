/*
 * Checks passwords and NTLM hashes against a remote exposure API and calls a separate AD-side API
 * for account status, usage, alert email settings and remote commands, turning each HTTP outcome
 * into a return value or an exception. Every REST call builds an ApiUrl from a root supplied by
 * the testing-mode value provider and passes a ConfigureApiCall overload as the per-request setup
 * callback. The callback sets the auth header, User-Agent, proxy and timeout. Hash checks send
 * only a ten-character prefix and compare full hashes locally against the returned candidates.
 * Health checks go through the resilient executor, and log uploads use a multipart provider
 * created per call.
 */
using System;
using System.Linq;
using System.Net.Http;
using ValdaTec.Abstract;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Exceptions;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.EnzoicApi;
using ValdaTec.Models.RemoteCommands;
using Newtonsoft.Json;
using JsonSettings = Newtonsoft.Json.JsonSerializerSettings;
using System.Reflection;
using System.Security;
using System.Threading;

namespace ValdaTec.Concrete.WebComms
{
	/// <summary>
	/// Holds no per-call state: apart from the readonly dependencies, the only mutable field is the
	/// lazily built User-Agent string. Stored settings are re-read on each call, so a settings
	/// change applies to the next request without a new instance.
	/// </summary>
	public class GarsaviaApiClient : IGarsaviaApiClient, ICheckPlainTextPasswordOrHashApiClient
	{
		private readonly IDataHasher hasher;
		private readonly IJsonRestClient restClient;
		private readonly ILoggerService loggerService;
		private readonly ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider;
		private readonly IReadonlyCompositeSettingsProvider readonlyCompositeSettingsProvider;
		/// <summary>
		/// Called once per log upload; each provider it returns is disposed as soon as that upload
		/// finishes.
		/// </summary>
		private readonly Func<IHttpMultipartFormPostProvider> multipartFormPostProviderFactory;
		/// <summary>
		/// Used only by DoHealthCheck; no other request here goes through it.
		/// </summary>
		private readonly IResilientActionExecutor resilientActionExecutor;

		/// <summary>
		/// Backing field for UserAgentValue; empty until the first read.
		/// </summary>
		private string userAgentValue;
		private string UserAgentValue
		{
			get
			{
				// There is no locking, so concurrent first reads may each build and assign the
				// value.
				if (string.IsNullOrWhiteSpace(userAgentValue))
				{
					userAgentValue = $"{Constants.CurrentAppTitle}/{Utilities.GetAssemblyFileVersion(Assembly.GetExecutingAssembly())}";
				}
				return userAgentValue;
			}
		}


		public GarsaviaApiClient(IDataHasher hasher, IJsonRestClient restClient, ILoggerService loggerService
			, ITestingModeAdjustedValueProvider testingModeAdjustedValueProvider
			, IReadonlyCompositeSettingsProvider readonlyCompositeSettingsProvider
			, Func<IHttpMultipartFormPostProvider> multipartFormPostProviderFactory, IResilientActionExecutor resilientActionExecutor)
		{
			// Dependencies are stored without null checks, so a missing one only surfaces when a
			// method first uses it.
			this.hasher = hasher;
			this.restClient = restClient;
			this.loggerService = loggerService;
			this.testingModeAdjustedValueProvider = testingModeAdjustedValueProvider;
			this.readonlyCompositeSettingsProvider = readonlyCompositeSettingsProvider;
			this.multipartFormPostProviderFactory = multipartFormPostProviderFactory;
			this.resilientActionExecutor = resilientActionExecutor;
		}


		// HTTP calls

		public bool HealthCheck(int timeoutMs, ProxySettings proxySettings)
		{
			// The stored BypassProxy flag overrides the caller's proxy: when it is true, no proxy
			// is used. If Load() or SharedSettings is null, the comparison is false and the
			// caller's proxySettings is kept.
			ProxySettings settingsToUse = readonlyCompositeSettingsProvider.Load()?.SharedSettings?.GarsaviaApiAccess.BypassProxy == true
				? null
				: proxySettings;
			
			// Only the Success flag is returned, so the status code and message of a failed check
			// are dropped here.
			return DoHealthCheck(GetHealthCheckUrl(), timeoutMs, settingsToUse).Success;
		}

		/// <summary>
		/// Returns the whole response so callers can show the status and message. The timeout
		/// always comes from stored REST settings. The proxy also comes from those settings unless
		/// bypassProxy is true.
		/// </summary>
		public HttpResponse<object> HealthCheckEx(string host, bool bypassProxy)
		{
			IRestClientSettings restSettings = readonlyCompositeSettingsProvider.LoadRestSettings();
			ProxySettings proxySettings = bypassProxy
				? null
				: restSettings.ToProxySettings();
			// A null, empty or whitespace host falls back to the configured main API root; any
			// other value replaces that root verbatim.
			return DoHealthCheck(GetHealthCheckUrl(string.IsNullOrWhiteSpace(host) ? null : host), restSettings.TimeoutMs, proxySettings);
		}

		public bool HealthCheckAd(int timeoutMs, ProxySettings proxySettings)
		{
			// The caller's proxy is used exactly as passed; the stored BypassProxy flag is not
			// consulted here.
			return DoHealthCheck(GetAdHealthCheckUrl(), timeoutMs, proxySettings).Success;
		}

		public bool SendTelemetry(DomainControllerTelemetryData domainControllerTelemetryData)
		{
			// Posts the telemetry object as the body, with headers, key and timeout taken from
			// stored REST settings via the single-argument ConfigureApiCall.
			HttpResponse<object> response = restClient.SendRequest<object>(GetAdTelemetryUrl(), HttpMethod.Post, 
				domainControllerTelemetryData, ConfigureApiCall, new HttpRequestOptions(TimeSpan.Zero, false, false, true));
			if (response.Success)
			{
				return true;
			}
			else
			{
				// Logs the entire payload, indented, before throwing, so the failed data can be
				// inspected in the log.
				this.loggerService.Error(LogEventCategory.Telemetry, LogEventFunctionalArea.ExternalComms, $"Unable to send telemetry. {JsonConvert.SerializeObject(domainControllerTelemetryData, JsonHelpers.GetSerializerSettings(Formatting.Indented))}");
				// An Unauthorized response is split in order: inactive account, then inactive key,
				// and anything else counts as an invalid key. These are plain Exception instances
				// that carry only a message.
				if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
				{
					if (response.IsInactiveAccount)
					{
						throw new Exception("Account is inactive.");
					}
					else if (response.IsInactiveKey)
					{
						throw new Exception("Product Key is inactive.");
					}
					else
					{
						throw new Exception("Product Key is invalid.");
					}
				}
				else
				{
					throw new Exception("Error calling Garsavia API: "
						+ response.Message);
				}
			}
		}


		public CheckPasswordResult CheckPassword(string password, IRestClientSettings restSettings)
		{
			// The full hex digest is kept for the local comparison below; only its prefix leaves
			// the process.
			string sha256 = hasher.calcSHA256HashHex(password);
			// Takes the first ten hex characters; for example, a digest starting "abcdef0123"
			// sends "abcdef0123" as partial_sha256.
			string partialSha2 = GetPartialSha256(sha256);

			ApiUrl apiUrl = GetPasswordsApiUrl(partialSha2);
			HttpResponse<PasswordsResponse> response = restClient.SendRequest<PasswordsResponse>(apiUrl,
				// Customize usual headers & timeout with our settings & proxy settings
				(IWebClient webClient) =>
				{
					// Evaluated inside the callback, so the flag is read at request time. The
					// caller's restSettings supply the key, timeout and proxy, and the proxy is
					// dropped when the flag is true.
					bool bypassProxy = readonlyCompositeSettingsProvider.Load()?.SharedSettings?.GarsaviaApiAccess.BypassProxy == true;
					ConfigureApiCall(webClient, restSettings, bypassProxy);
				}, null);

			if (response.Success)
			{
				loggerService.Debug(LogEventCategory.CheckPassword, LogEventFunctionalArea.ExternalComms, "Partial hash match from API");
				// A successful response lists every known hash that shares the prefix. The first
				// candidate whose full hash equals the local digest decides the result.
				foreach (PasswordCandidate candidate in response.Data.candidates)
				{
					// Uses string ==, which is ordinal and case-sensitive, so both sides must use
					// the same hex letter case.
					if (candidate.sha256 == sha256)
					{
						loggerService.Debug(LogEventCategory.CheckPassword, LogEventFunctionalArea.ExternalComms, "FULL HASH MATCH");
						return new CheckPasswordResult
						{
							DetectionMethod = CompromiseDetectionMethod.GarsaviaPasswordsApi,
							PasswordIntegrity = PasswordIntegrityStatus.Compromised,
							RevealedInExposure = candidate.revealedInExposure,
							RelativeExposureFrequency = candidate.relativeExposureFrequency
						};
					}
				}
			}
			else
			{
				// A 404 means no known hash shares the prefix, so the password counts as not
				// compromised. Any other failure throws with the response message.
				if (response.StatusCode != System.Net.HttpStatusCode.NotFound) // Not an error condition
				{
					throw new Exception("Error calling Garsavia API: "
						+ response.Message);
				}
			}
			// Reached after a 404, or after a successful response in which no candidate matched
			// the full hash.
			return new CheckPasswordResult
			{
				PasswordIntegrity = PasswordIntegrityStatus.NotCompromised,
				DetectionMethod = CompromiseDetectionMethod.GarsaviaPasswordsApi
			};
		}

		public CheckPasswordResult CheckNtlmHash(byte[] ntlmHash, IRestClientSettings restSettings)
		{
			// Converts the raw hash bytes to hex; the full hex string is kept for the local
			// comparison.
			string hexHash = Utilities.ToHexString(ntlmHash);
			// Substring throws ArgumentOutOfRangeException when the hex string is shorter than ten
			// characters.
			string partialHexHash = GetPartialNtlm(hexHash);

			ApiUrl apiUrl = GetNtlmHashCheckApiUrl(partialHexHash);
			HttpResponse<PasswordsResponse> response = restClient.SendRequest<PasswordsResponse>(apiUrl,
				// Customize usual headers & timeout with our settings & proxy settings
				(IWebClient webClient) =>
				{
					bool bypassProxy = readonlyCompositeSettingsProvider.Load()?.SharedSettings?.GarsaviaApiAccess.BypassProxy == true;
					ConfigureApiCall(webClient, restSettings, bypassProxy);
				}, null);

			if (response.Success)
			{
				loggerService.Debug(LogEventCategory.CheckPassword, LogEventFunctionalArea.ExternalComms,
					"Partial hash match from API");

				foreach (PasswordCandidate candidate in response.Data.candidates)
				{
					// Unlike the SHA-256 path, this comparison ignores case, so "ABC" and "abc" in
					// the hex strings match.
					if (string.Equals(candidate.ntlm, hexHash, StringComparison.CurrentCultureIgnoreCase))
					{
						loggerService.Debug(LogEventCategory.CheckPassword, LogEventFunctionalArea.ExternalComms,
							"FULL HASH MATCH");
						return new CheckPasswordResult
						{
							DetectionMethod = CompromiseDetectionMethod.GarsaviaPasswordsApi,
							PasswordIntegrity = PasswordIntegrityStatus.Compromised,
							RevealedInExposure = candidate.revealedInExposure,
							RelativeExposureFrequency = candidate.relativeExposureFrequency
						};
					}
				}
			}
			else
			{
				if (response.StatusCode != System.Net.HttpStatusCode.NotFound) // Not an error condition
				{
					throw new Exception("Error calling Garsavia API: "
					                    + response.Message);
				}
			}

			return new CheckPasswordResult
			{
				PasswordIntegrity = PasswordIntegrityStatus.NotCompromised,
				DetectionMethod = CompromiseDetectionMethod.GarsaviaPasswordsApi
			};
		}


		// AD calls

		public AccountStatusResponse GetAccountStatus(string domainName,
			string apiKey, bool throwOnBadKey = true)
		{
			// A null apiKey falls back to the configured key. An empty or whitespace key is not
			// replaced and raises MissingApiKeyException. This overload always uses the stored
			// proxy settings.
			AccountStatusResponse result = GetAccountStatus(domainName, (IWebClient client) => ConfigureApiCall(client, apiKey));

			// With throwOnBadKey false the caller receives the result and must check KeyStatus
			// itself. Failures other than 401 throw from the private overload either way.
			if (throwOnBadKey && result.KeyStatus != ApiKeyStatus.Ok)
			{
				switch (result.KeyStatus)
				{
					case ApiKeyStatus.AccountInactive:
						throw new AccountStatusApiException("Account is inactive.", ApiKeyStatus.AccountInactive);
					case ApiKeyStatus.KeyInactive:
						throw new AccountStatusApiException("Product Key is inactive.", ApiKeyStatus.KeyInactive);
					case ApiKeyStatus.InvalidKey:
						throw new AccountStatusApiException("Product Key is invalid.", ApiKeyStatus.InvalidKey);
					default:
						// Catches any other non-Ok status, so the thrown exception carries
						// ApiKeyStatus.Unknown.
						throw new AccountStatusApiException("Product Key cannot be validated.", ApiKeyStatus.Unknown);
				}
			}
			return result;
		}

		private AccountStatusResponse GetAccountStatus(string domain, Action<IWebClient> configCallAction)
		{
			ApiUrl apiUrl = GetAccountStatusUrl(domain);
			HttpResponse<AccountStatusResponse> response = restClient.SendRequest<AccountStatusResponse>(apiUrl, configCallAction,
				new HttpRequestOptions(null, true, false, true));
			// Falls back to an empty response when there is no body, so a 401 without data still
			// gets an object to carry KeyStatus.
			AccountStatusResponse result = response.Data ?? new AccountStatusResponse();
			if (response.Success)
			{
				// Overwrites any KeyStatus that came in the response body.
				result.KeyStatus = ApiKeyStatus.Ok;
				return result;
			}
			else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
			{
				// Checks run in order: inactive account first, then inactive key, and any other
				// 401 is treated as an invalid key.
				if (response.IsInactiveAccount)
				{
					result.KeyStatus = ApiKeyStatus.AccountInactive;
					return result;
				}
				else if (response.IsInactiveKey)
				{
					result.KeyStatus = ApiKeyStatus.KeyInactive;
					return result;
				}
				else
				{
					result.KeyStatus = ApiKeyStatus.InvalidKey;
					return result;
				}

			}
			else
			{
				throw new Exception("Error calling Garsavia API: "
									 + response.Message);
			}
		}


		public SelmeRioVersion GetCurrentVersion()
		{
			// The update-check URL comes from the testing-mode provider and is tagged as the Misc
			// network type, not either API.
			ApiUrl apiUrl = new ApiUrl(ExternalNetworkTypes.Misc, testingModeAdjustedValueProvider.GetProductUpdateCheckUrl());
			// The single-argument ConfigureApiCall is used, so a missing stored key throws
			// MissingApiKeyException even for this version check.
			HttpResponse<SelmeRioVersion> response = restClient.SendRequest<SelmeRioVersion>(apiUrl, ConfigureApiCall);
			if (response.Success)
			{
				return response.Data;
			}
			else throw new Exception("Error checking for new version: " + response.Message);
		}


		public GetUserCountUsageData GetUserCountUsageData(string domain, int month, int year)
		{
			// The usage kind goes into the query as its integer value; month and year are passed
			// through unchecked.
			ApiUrl apiUrl = GetFetchUsageUrl(UsageTypeKind.UserCount, domain, month, year);

			HttpResponse<GetUserCountUsageData> response = restClient.SendRequest<GetUserCountUsageData>(apiUrl, ConfigureApiCall,
				httpRequestOptions: new HttpRequestOptions(TimeSpan.FromMinutes(15)));
			if (response.Success)
			{
				return response.Data;
			}
			else throw new Exception("Error calling Garsavia API: " + response.Message);
		}

		public GetPasswordChecksUsageData GetPasswordChangeUsageData(string domain, int month, int year)
		{
			ApiUrl apiUrl = GetFetchUsageUrl(UsageTypeKind.PasswordChangeChecks, domain, month, year);

			HttpResponse<GetPasswordChecksUsageData> response = restClient.SendRequest<GetPasswordChecksUsageData>(apiUrl, ConfigureApiCall,
				httpRequestOptions: new HttpRequestOptions(TimeSpan.FromMinutes(15)));
			if (response.Success)
			{
				return response.Data;
			}
			else throw new Exception("Error calling Garsavia API: " + response.Message);
		}

		public GetPasswordChecksUsageData GetCmpUsageData(string domain, int month, int year)
		{
			ApiUrl apiUrl = GetFetchUsageUrl(UsageTypeKind.CmpChecks, domain, month, year);

			HttpResponse<GetPasswordChecksUsageData> response = restClient.SendRequest<GetPasswordChecksUsageData>(apiUrl, ConfigureApiCall,
				httpRequestOptions: new HttpRequestOptions(TimeSpan.FromMinutes(15)));
			if (response.Success)
			{
				return response.Data;
			}
			else throw new Exception("Error calling Garsavia API: " + response.Message);
		}

		public GarsaviaApiAlertEmailSettings GetPasswordMonitoringAlertEmailSettings(string domain, string policyId)
		{
			// Any failure, including 404, throws here. GetEmailServerSettings instead returns null
			// on 404.
			ApiUrl apiUrl = GetAdEmailSettingsUrl(domain, policyId);
			HttpResponse<GarsaviaApiAlertEmailSettings> response = restClient.SendRequest<GarsaviaApiAlertEmailSettings>(apiUrl, 
				ConfigureApiCall, new HttpRequestOptions(TimeSpan.Zero, false, false, true));
			if (response.Success)
			{
				return response.Data;
			}
			else throw new Exception("Error calling Garsavia API: " + response.Message);
		}

		public void SetPasswordMonitoringAlertEmailSettings(string domain, string policyId,
			GarsaviaApiAlertEmailSettings settings)
		{
			// PUT and DELETE both target the same domain and policy URL; only the method and body
			// differ.
			ApiUrl apiUrl = GetAdEmailSettingsUrl(domain, policyId);

			HttpResponse<object> response;
			if (settings != null)
			{
				response = restClient.SendRequest<object>(apiUrl, HttpMethod.Put, settings, ConfigureApiCall);
			}
			else // Setting email to null means "we try to use server levels later (from Office365)"
			{
				response = restClient.SendRequest<object>(apiUrl, HttpMethod.Delete, null, ConfigureApiCall);
			}

			if (!response.Success) throw new Exception("Error calling Garsavia API: "
				+ response.Message);
		}

		public GarsaviaAlertEmailTemplateData GetPasswordMonitoringAlertEmailTemplateData(string username, RemediationActionType action, 
			int hoursDelay, string apiKey = null)
		{
			// Immediate and delayed variants of an action map to the same id, so hoursDelay is the
			// only value in the URL that tells them apart.
			ApiUrl apiUrl = GetAdAlertEmailTemplateUrl(username, GetRemediationActionId(action), hoursDelay);

			// Only a null apiKey falls back to the configured key; a blank one throws
			// MissingApiKeyException.
			HttpResponse<GarsaviaAlertEmailTemplateData> response = restClient.SendRequest<GarsaviaAlertEmailTemplateData>(apiUrl, (IWebClient client) => ConfigureApiCall(client, apiKey),
				httpRequestOptions: new HttpRequestOptions(TimeSpan.Zero, false, false, true));
			if (response.Success)
			{
				return response.Data;
			}
			else throw new Exception("Error calling Garsavia API: " + response.Message);
		}

		public GarsaviaApiAlertEmailSettings GetCredentialMonitoringAlertEmailSettings(string domain,
			string policyId)
		{
			ApiUrl apiUrl = GetAdCredentialEmailSettingsUrl(domain, policyId);
			HttpResponse<GarsaviaApiAlertEmailSettings> response = restClient.SendRequest<GarsaviaApiAlertEmailSettings>(apiUrl,
				ConfigureApiCall, new HttpRequestOptions(TimeSpan.Zero, false, false, true));
			if (response.Success)
			{
				return response.Data;
			}
			else throw new Exception("Error calling Garsavia API: " + response.Message);
		}

		public void SetCredentialMonitoringAlertEmailSettings(string domain, string policyId,
			GarsaviaApiAlertEmailSettings settings)
		{
			// Same PUT/DELETE rule as the password-monitoring setter, but on the credential email
			// settings URL.
			ApiUrl apiUrl = GetAdCredentialEmailSettingsUrl(domain, policyId);

			HttpResponse<object> response;
			if (settings != null)
			{
				response = restClient.SendRequest<object>(apiUrl, HttpMethod.Put, settings, ConfigureApiCall);
			}
			else // Setting email to null means "we try to use server levels later (from Office365)"
			{
				response = restClient.SendRequest<object>(apiUrl, HttpMethod.Delete, null, ConfigureApiCall);
			}

			if (!response.Success) throw new Exception("Error calling Garsavia API: "
			                                           + response.Message);
		}

		public GarsaviaAlertEmailTemplateData GetCredentialMonitoringAlertEmailTemplateData(string username, RemediationActionType action, 
			int hoursDelay, string apiKey = null)
		{
			// Same request as the password-monitoring template, except the URL adds
			// isCredentialsAlert=true.
			ApiUrl apiUrl = GetAdCredentialAlertEmailTemplateUrl(username, GetRemediationActionId(action), hoursDelay);

			HttpResponse<GarsaviaAlertEmailTemplateData> response = restClient.SendRequest<GarsaviaAlertEmailTemplateData>(apiUrl, (IWebClient client) => ConfigureApiCall(client, apiKey),
				httpRequestOptions: new HttpRequestOptions(TimeSpan.Zero, false, false, true));
			if (response.Success)
			{
				return response.Data;
			}
			else throw new Exception("Error calling Garsavia API: " + response.Message);
		}

		public GarsaviaApiEmailServerSettingsData GetEmailServerSettings(string domain)
		{
			ApiUrl apiUrl = GetAdEmailServerSettingsUrl(domain);

			HttpResponse<GarsaviaApiEmailServerSettingsData> response = restClient.SendRequest<GarsaviaApiEmailServerSettingsData>(apiUrl, ConfigureApiCall,
				httpRequestOptions: new HttpRequestOptions(TimeSpan.Zero, false, false, true));
			if (response.Success)
			{
				return response.Data;
			}
			else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
			{
				// A 404 is read as "no custom server settings stored" and returned as null rather
				// than thrown.
				return null;
			}
			else throw new Exception("Error calling Garsavia API: " + response.Message);
		}

		public void SetEmailServerSettings(string domain, GarsaviaApiEmailServerSettingsData settings)
		{
			ApiUrl apiUrl = GetAdEmailServerSettingsUrl(domain);

			HttpMethod method = settings == null
				? HttpMethod.Delete // If settings are null, then switching back to default Garsavia behavior
				: HttpMethod.Put; // Otherwise saving custom smtp info
			// The settings value is passed as the body in both cases, so a DELETE is sent with a
			// null body.
			HttpResponse<object> response = restClient.SendRequest<object>(apiUrl, method, settings, ConfigureApiCall);

			if (!response.Success) throw new Exception("Error calling Garsavia API: "
				+ response.Message);
		}

		public GarsaviaApiAlertEmailSmtpServerDataValidationResult VerifyEmailServerSettings(string domain, GarsaviaApiEmailServerSettingsData settings, 
			string apiKey = null)
		{
			// IsValid is tri-state: true for 200, false for 406, and null for any other status.
			var result = new GarsaviaApiAlertEmailSmtpServerDataValidationResult();
			if (settings == null)
			{
				result.IsValid = false;
				// Don't abort here so we can delete back to server-level settings
			}

			// A null settings object is still posted, with a null body; the status switch below
			// sets IsValid in every case.
			ApiUrl apiUrl = GetAdVerifyEmailServerSettingsUrl(domain);
			// Unlike the template calls, a blank apiKey also falls back to the configured key. The
			// cast gives both branches of the conditional the same Action<IWebClient> type.
			HttpResponse<object> response = restClient.SendRequest<object>(apiUrl, HttpMethod.Post, settings, 
				string.IsNullOrWhiteSpace(apiKey) ? (Action<IWebClient>)ConfigureApiCall : (x => ConfigureApiCall(x, apiKey)));

			switch (response.StatusCode)
			{
				case System.Net.HttpStatusCode.OK:
					result.IsValid = true;
					break;
				case System.Net.HttpStatusCode.NotAcceptable:
					result.IsValid = false;
					break;
				default:
					result.IsValid = null;
					break;
			}
			
			if (result.IsValid != true)
			{
				// Filled for both false and null results. For example, message "M" and body "B"
				// give "M", a newline, then "B"; Data is formatted through its ToString.
				result.Reason = $"{response.Message}{Environment.NewLine}{response.Data}";
			}

			return result;
		}
		
		public RemoteCommand[] GetPendingRemoteCommands(string machineId)
		{
			ApiUrl commandUrl = GetCommandQueueFetchUrl(machineId);

			HttpResponse<System.Collections.Generic.List<RemoteCommand>> response = restClient.SendRequest<System.Collections.Generic.List<RemoteCommand>>(commandUrl, ConfigureApiCall,
				new HttpRequestOptions(null, true, false, true));
			if (response.Success)
			{
				// Copies the returned list into a new array.
				return response.Data.ToArray();
			}
			else
			{
				// Each Unauthorized case maps to an AccountStatusApiException carrying the
				// matching ApiKeyStatus, so callers can react to the key state.
				if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
				{
					if (response.IsInactiveAccount)
					{
						throw new AccountStatusApiException("Account is inactive.", ApiKeyStatus.AccountInactive);
					}
					else if (response.IsInactiveKey)
					{
						throw new AccountStatusApiException("Product Key is inactive.", ApiKeyStatus.KeyInactive);
					}
					else
					{
						throw new AccountStatusApiException("Product Key is invalid.", ApiKeyStatus.InvalidKey);
					}
				}
				else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
				{
					// A 404 is treated as an empty queue rather than an error.
					return new RemoteCommand[0]; // Return empty array
				}
				else
				{
					throw new Exception("Error calling Garsavia API: "
						+ response.Message);
				}
			}
		}
		
		public void CreateRemoteCommand(RemoteCommandRequestPayload payload)
		{
			ApiUrl apiUrl = GetCommandQueueCreateUrl();

			// Uses named options for retrying on auth failure and for the local error prefix;
			// other option values keep their defaults.
			HttpResponse<object> response = restClient.SendRequest<object>(apiUrl, HttpMethod.Post, payload, ConfigureApiCall, new HttpRequestOptions(retryWithAuthFailure: true, noLocalErrorPrefix: true));
			// A 409 Conflict counts as success, so posting the same command twice is not an error.
			if (response.Success || response.StatusCode == System.Net.HttpStatusCode.Conflict) // duplicate (already processed)
			{
				// Ignore duplicates since existing command will handle it
				return;
			}
			else
			{
				// The switch has no default. NotFound and every Unauthorized branch throw inside
				// it, so only other status codes reach the generic exception below.
				switch (response.StatusCode)
				{
					case System.Net.HttpStatusCode.NotFound:
						// Thrown with no message, so callers must distinguish this case by
						// exception type alone.
						throw new InvalidOperationException();
					case System.Net.HttpStatusCode.Unauthorized:
						if (response.IsInactiveAccount) throw new AccountStatusApiException("Account is inactive.", ApiKeyStatus.AccountInactive);
						else if (response.IsInactiveKey) throw new AccountStatusApiException("Product Key is inactive.", ApiKeyStatus.KeyInactive);
						else throw new AccountStatusApiException("Product Key is invalid.", ApiKeyStatus.InvalidKey);
				}
				throw new Exception("Error calling Garsavia API: "
									+ response.Message);
			}
		}
		
		public void UpdateRemoteCommand(string commandId, RemoteCommandState newStatus, string commandResults)
		{
			ApiUrl apiUrl = GetCommandUpdateUrl(commandId);

			object requestBody;
			// A null or whitespace result omits the results property, so the body then carries
			// only status.
			if (string.IsNullOrWhiteSpace(commandResults)) { requestBody = new { status = newStatus }; }
			else { requestBody = new { status = newStatus, results = commandResults }; }

			HttpResponse<object> response = restClient.SendRequest<object>(apiUrl, HttpMethod.Put, requestBody, ConfigureApiCall, 
				new HttpRequestOptions(null, true, false, true));
			// Nothing further is done on success.
			if (response.Success)
			{
			
			}
			else
			{
				if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
				{
					if (response.IsInactiveAccount)
					{
						throw new AccountStatusApiException("Account is inactive.", ApiKeyStatus.AccountInactive);
					}
					else if (response.IsInactiveKey)
					{
						throw new AccountStatusApiException("Product Key is inactive.", ApiKeyStatus.KeyInactive);
					}
					else
					{
						throw new AccountStatusApiException("Product Key is invalid.", ApiKeyStatus.InvalidKey);
					}
				}
				else
				{
					throw new Exception("Error calling Garsavia API: "
						+ response.Message);
				}
			}
		}

		public void UploadLogFilesArchive(string commandId, string zipArchiveFilename, CancellationToken cancelToken)
		{
			// The bypass flag is read once, before the provider is created, and passed straight to
			// PostFile.
			bool bypassProxy = readonlyCompositeSettingsProvider.Load()?.SharedSettings?.GarsaviaApiAccess.BypassProxy == true;
			// The upload URL is a plain string on the main API root rather than an ApiUrl, and no
			// ConfigureApiCall runs for this request.
			string url = GetLogsArchiveUploadUrl(commandId);

			// The using block disposes the provider even when PostFile throws or is cancelled.
			using (IHttpMultipartFormPostProvider provider = multipartFormPostProviderFactory())
			{
				provider.PostFile(url, zipArchiveFilename, "application/zip", bypassProxy, cancelToken);
			}
		}



		// Lower level helpers

		private HttpResponse<object> DoHealthCheck(ApiUrl apiUrl, int timeoutMs, ProxySettings proxySettings)
		{
			// Assigned inside the lambda; if the executor runs the action more than once, the last
			// attempt's response is returned. It stays null if the action never runs.
			HttpResponse<object> result = null;
			resilientActionExecutor.Execute("API_WAIT_AND_RETRY_WITH_BACKOFF"
				, $"{GetType().Name}.{nameof(DoHealthCheck)}"
				, () =>
				{
					// Health checks set only User-Agent, timeout and an optional proxy. No
					// Authorization header is added, so no API key is needed.
					result = restClient.SendRequest<object>(apiUrl, (client) =>
						{
							client.Headers["User-Agent"] = UserAgentValue;
							client.TimeoutMs = timeoutMs;

							if (proxySettings != null) client.Proxify(proxySettings);
						},
						new HttpRequestOptions(TimeSpan.Zero, false, false, false));
				});
			return result;
		}

		private void ConfigureApiCall(IWebClient client)
		{
			// Uses the stored key, timeout and proxy; passing false here means the stored proxy is
			// always applied.
			IRestClientSettings restSettings = LoadRestSettings();
			ConfigureApiCall(client, restSettings, false);
		}
		private void ConfigureApiCall(IWebClient client, IRestClientSettings restSettings, bool bypassProxy)
		{
			// When bypassProxy is true, null is passed and the final overload skips Proxify.
			ConfigureApiCall(client, restSettings.ApiKey, restSettings.TimeoutMs, !bypassProxy ? restSettings.ToProxySettings() : null);
		}
		private void ConfigureApiCall(IWebClient client, string apiKey)
		{
			IRestClientSettings restSettings = LoadRestSettings();
			// The ?? replaces only a null key, so an empty or whitespace apiKey reaches the final
			// overload and throws there.
			ConfigureApiCall(client, apiKey ?? restSettings.ApiKey, restSettings.TimeoutMs, restSettings.ToProxySettings());
		}
		private void ConfigureApiCall(IWebClient client, string apiKey, int timeoutMs, ProxySettings proxySettings)
		{
			// Checked before any header is touched, so a missing key leaves the client unmodified.
			if (string.IsNullOrWhiteSpace(apiKey))
			{
				throw new MissingApiKeyException("Missing API key in configuration.");
			}
			// The key is appended as-is after "basic " with no further encoding.
			client.Headers["Authorization"] = "basic " + apiKey;
			client.Headers["User-Agent"] = UserAgentValue;

			if (proxySettings != null) client.Proxify(proxySettings);
			client.TimeoutMs = timeoutMs;
		}

		private IRestClientSettings LoadRestSettings()
		{
			IRestClientSettings restSettings = readonlyCompositeSettingsProvider.LoadRestSettings();
			// A missing settings object stops the call before any request is built.
			if (restSettings == null)
				throw new SecurityException("Cannot read REST API transport settings.");
			return restSettings;
		}


		private ApiUrl GetHealthCheckUrl(string host = null)
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaApi
				, ( host ?? GetApiRootForGarsaviaApi() )
				+ "/health-check");
		}
		private ApiUrl GetAdHealthCheckUrl()
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi, 
				$"https://{GetApiRootForAdApi()}/health-check");
		}
		private ApiUrl GetAdTelemetryUrl()
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi, 
				$"https://{GetApiRootForAdApi()}/telemetry");
		}

		private ApiUrl GetAccountStatusUrl(string domain)
		{
			// A null or blank domain drops the query entirely; "corp.local" gives
			// "?domain=corp.local". Escaping keeps characters such as & or spaces from breaking
			// the query.
			string domainParameterString = !string.IsNullOrWhiteSpace(domain) ? $"?domain={Uri.EscapeDataString(domain)}" : string.Empty;
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi,
				$"https://{GetApiRootForAdApi()}/account-status{domainParameterString}");
		}

		private ApiUrl GetPasswordsApiUrl(string partialSha2)
		{
			// The hex prefix is placed in the query unescaped; hex digits need no escaping.
			return new ApiUrl(ExternalNetworkTypes.GarsaviaApi, 
				GetApiRootForGarsaviaApi() + $"/passwords?partial_sha256={partialSha2}");
		}
		private ApiUrl GetNtlmHashCheckApiUrl(string partialNtlm)
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaApi, 
				GetApiRootForGarsaviaApi() + $"/passwords?partial_ntlm={partialNtlm}");
		}

		private ApiUrl GetFetchUsageUrl(UsageTypeKind kind, string domain, int month, int year)
		{

			// Uri.EscapeDataString throws ArgumentNullException for a null domain, so this URL
			// requires one.
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi,
				$"https://{GetApiRootForAdApi()}/usage?domain={Uri.EscapeDataString(domain)}&usageType={(int)kind}&month={month}&year={year}");
		}
		private string GetCommandQueueBaseUrl()
		{
			// Fetch, update and create share this path; they differ only in query string and HTTP
			// method.
			return $"https://{GetApiRootForAdApi()}/command-queue";
		}
		
		private ApiUrl GetCommandQueueFetchUrl(string machineId)
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi,
				$"{GetCommandQueueBaseUrl()}?activeDirectoryServerID={Uri.EscapeDataString(machineId)}");
		}
		
		private ApiUrl GetCommandUpdateUrl(string commandId)
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi,
				$"{GetCommandQueueBaseUrl()}?id={Uri.EscapeDataString(commandId)}");
		}

		private ApiUrl GetCommandQueueCreateUrl()
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi, $"{GetCommandQueueBaseUrl()}");
		}

		private string GetLogsArchiveUploadUrl(string commandId)
		{
			// Passes ignoreAlternateEndpoint, so uploads can resolve to a different root than the
			// other main-API calls.
			return GetLogsArchiveUploadUrl(GetApiRootForGarsaviaApi(ignoreAlternateEndpoint: true), commandId);
		}
		private string GetLogsArchiveUploadUrl(string root, string commandId)
		{
			return $"{root}/ad-log-upload?commandQueueID={Uri.EscapeDataString(commandId)}";
		}

		private ApiUrl GetAdEmailSettingsUrl(string domain, string policyId)
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi,
				$"https://{GetApiRootForAdApi()}/email-branding-settings?domain={Uri.EscapeDataString(domain)}&policyId={Uri.EscapeDataString(policyId)}");
		}

		private ApiUrl GetAdCredentialEmailSettingsUrl(string domain, string policyId)
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi,
				$"https://{GetApiRootForAdApi()}/credential-email-branding-settings?domain={Uri.EscapeDataString(domain)}&policyId={Uri.EscapeDataString(policyId)}");
		}

		private ApiUrl GetAdAlertEmailTemplateUrl(string username, int action, int hoursDelay)
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi,
				$"https://{GetApiRootForAdApi()}/alert-email-template?username={Uri.EscapeDataString(username)}&action={action}&hoursDelay={hoursDelay}");
		}

		private ApiUrl GetAdCredentialAlertEmailTemplateUrl(string username, int action, int hoursDelay)
		{
			// Identical to GetAdAlertEmailTemplateUrl except for the trailing
			// isCredentialsAlert=true flag.
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi,
				$"https://{GetApiRootForAdApi()}/alert-email-template?username={Uri.EscapeDataString(username)}&action={action}&hoursDelay={hoursDelay}&isCredentialsAlert=true");
		}

		private ApiUrl GetAdEmailServerSettingsUrl(string domain)
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi,
				$"https://{GetApiRootForAdApi()}/email-server-settings?domain={Uri.EscapeDataString(domain)}");
		}

		private ApiUrl GetAdVerifyEmailServerSettingsUrl(string domain)
		{
			return new ApiUrl(ExternalNetworkTypes.GarsaviaAdApi,
				$"https://{GetApiRootForAdApi()}/email-server-settings/verify?domain={Uri.EscapeDataString(domain)}");
		}


		private string GetApiRootForGarsaviaApi(bool ignoreAlternateEndpoint = false)
		{
			// Every main-API URL and the upload URL get their root from here; testing mode can
			// change the value.
			return testingModeAdjustedValueProvider.GetEndpointUrlForGarsaviaApi(ignoreAlternateEndpoint: ignoreAlternateEndpoint);
		}

		private string GetApiRootForAdApi()
		{
			return testingModeAdjustedValueProvider.GetEndpointUrlForAdApi();
		}


		private int GetRemediationActionId(RemediationActionType actionType)
		{
			// Both ForcePasswordChangeOnLogin variants send 1, both DisableAccount variants send
			// 2, and NotifyOnly sends 3. Any other value throws ArgumentException before a request
			// is built.
			switch (actionType)
			{
				case RemediationActionType.ForcePasswordChangeOnLogin:
				case RemediationActionType.ForcePasswordChangeOnLoginDelayed:
					return 1;

				case RemediationActionType.DisableAccount:
				case RemediationActionType.DisableAccountDelayed:
					return 2;

				case RemediationActionType.NotifyOnly:
					return 3;

				default:
					throw new ArgumentException($"Unknown enum value {actionType} for type {nameof(RemediationActionType)}", nameof(actionType));
			}
		}


        // Not private so we can aim unit tests at it
        internal static string GetPartialNtlm(string fullHash)
        {
            // Returns the first ten characters; Substring throws ArgumentOutOfRangeException for
            // shorter input and NullReferenceException for null.
            return fullHash.Substring(0, 10);
        }

        internal static string GetPartialSha256(string fullHash)
        {
            // Same ten-character prefix rule as GetPartialNtlm; a 64-character SHA-256 hex digest
            // keeps only its first ten characters.
            return fullHash.Substring(0, 10);
        }
	}
}
