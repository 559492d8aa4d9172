/*
 * Wraps two external compromise checks: a password or NTLM-hash lookup through the injected API
 * client, and a username-plus-password lookup through the SDK. Both outcomes become
 * CheckPasswordResult values. The blocking client calls run on the thread pool via Task.Run, while
 * the credential check awaits the SDK directly. When a result is compromised, the caller's primary
 * rule and rule list are stamped onto it. Exceptions never escape; each one becomes a result with
 * Unknown integrity that carries the exception message.
 */
using System;
using System.Threading.Tasks;
using ValdaTec.Abstract;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class ApiPasswordChecker : IApiPasswordChecker
    {
        /// <summary>
        /// Performs the blocking password and hash lookups; it is called only inside Task.Run so
        /// that callers get an awaitable.
        /// </summary>
        private readonly ICheckPlainTextPasswordOrHashApiClient apiClient;
        /// <summary>
        /// Used only by CheckCredentialAsync for the combined username and password lookup.
        /// </summary>
        private readonly IGarsaviaSdk garsaviaSdk;

        /// <summary>
        /// Creates an instance of <see cref="ApiPasswordChecker"/>
        /// </summary>
        public ApiPasswordChecker(ICheckPlainTextPasswordOrHashApiClient apiClient, IGarsaviaSdk garsaviaSdk)
        {
            this.apiClient = apiClient;
            this.garsaviaSdk = garsaviaSdk;
        }

        /// <summary>
        /// Checks a password via the API
        /// </summary>
        public Task<CheckPasswordResult> CheckAsync(IRestClientSettings restSettings, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            // Task.Run moves the blocking client call off the caller's thread, and the catch
            // inside the lambda means the returned task completes with a result instead of
            // faulting when the client throws.
            return Task.Run(() =>
            {
                try
                {
                    var apiResult = apiClient.CheckPassword(passwordValue, restSettings);
                    // Only compromised results are annotated; NotCompromised or Unknown results
                    // are returned exactly as the client built them.
                    if (apiResult.PasswordIntegrity == PasswordIntegrityStatus.Compromised)
                    {
                        apiResult.DetectionMethod = CompromiseDetectionMethod.GarsaviaPasswordsApi;
                        apiResult.PrimaryMatchType = primaryRule;
                        apiResult.MatchTypes = rules;
                        // Match attributes depend on the primary rule and on the plain text, which
                        // is why the hash path cannot set them.
                        apiResult.MatchAttributes = Utilities.GetNonExactMatchAttributesIfApplicable(primaryRule, passwordValue);
                    }
                    return apiResult;
                }
                catch (Exception ex)
                {
                    // Unknown integrity means the password could be neither confirmed nor cleared,
                    // and FailureMessage carries the exception text to the caller.
                    return new CheckPasswordResult
                    {
                        FailureMessage = ex.Message,
                        DetectionMethod = CompromiseDetectionMethod.GarsaviaPasswordsApi,
                        PasswordIntegrity = PasswordIntegrityStatus.Unknown,
                    };
                }
            });
        }

        /// <summary>
        /// Checks an ntlm hash via the API
        /// </summary>
        public Task<CheckPasswordResult> CheckNtlmHashAsync(IRestClientSettings restSettings, byte[] ntlmHash, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            return Task.Run(() =>
            {
                try
                {
                    var apiResult = apiClient.CheckNtlmHash(ntlmHash, restSettings);
                    if (apiResult.PasswordIntegrity == PasswordIntegrityStatus.Compromised)
                    {
                        apiResult.DetectionMethod = CompromiseDetectionMethod.GarsaviaPasswordsApi;
                        apiResult.PrimaryMatchType = primaryRule;
                        // Unlike CheckAsync, no match attributes are set here because only the
                        // hash is available, not the plain text.
                        apiResult.MatchTypes = rules;
                    }
                    return apiResult;
                }
                catch (Exception ex)
                {
                    return new CheckPasswordResult
                    {
                        FailureMessage = ex.Message,
                        DetectionMethod = CompromiseDetectionMethod.GarsaviaPasswordsApi,
                        PasswordIntegrity = PasswordIntegrityStatus.Unknown,
                    };
                }
            });
        }

        /// <summary>
        /// Checks a credential
        /// </summary>
        public async Task<CheckPasswordResult> CheckCredentialAsync(IRestClientSettings restSettings, string username, string passwordValue, DateTime? lastCheckForUser, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            try
            {
                // The SDK call is awaited directly rather than wrapped in Task.Run; its third
                // argument is null, and lastCheckForUser is not passed on.
                var isCompromised = await garsaviaSdk.CheckCredentials(username, passwordValue, null);
                if (isCompromised)
                {
                    // RevealedInExposure is set explicitly only on this path; the password and
                    // hash paths keep whatever the client returned.
                    return new CheckPasswordResult
                    {
                        DetectionMethod = CompromiseDetectionMethod.GarsaviaCredentialsApi,
                        PasswordIntegrity = PasswordIntegrityStatus.Compromised,
                        PrimaryMatchType = primaryRule,
                        MatchTypes = rules,
                        RevealedInExposure = true,
                        MatchAttributes = Utilities.GetNonExactMatchAttributesIfApplicable(primaryRule, passwordValue)
                    };
                }
                else
                {
                    // A clean result carries no match types or attributes.
                    return new CheckPasswordResult
                    {
                        DetectionMethod = CompromiseDetectionMethod.GarsaviaCredentialsApi,
                        PasswordIntegrity = PasswordIntegrityStatus.NotCompromised
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception from the SDK or from computing match attributes becomes an Unknown
                // result, so the task completes rather than faulting.
                return new CheckPasswordResult
                {
                    FailureMessage = ex.Message,
                    DetectionMethod = CompromiseDetectionMethod.GarsaviaPasswordsApi,
                    PasswordIntegrity = PasswordIntegrityStatus.Unknown,
                };
            }
        }
    }
}
