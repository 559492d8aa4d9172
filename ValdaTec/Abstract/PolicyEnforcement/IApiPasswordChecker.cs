/*
 * Contract for asynchronous API-backed password checks over three kinds of input: a plain
 * password, an NTLM hash as bytes, or a username and password pair. Each call takes its REST
 * settings directly, plus a primary rule and an array of rules.
 */
using System;
using System.Threading.Tasks;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IApiPasswordChecker
	{
		Task<CheckPasswordResult> CheckAsync(IRestClientSettings restSettings, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);

		Task<CheckPasswordResult> CheckNtlmHashAsync(IRestClientSettings restSettings, byte[] ntlmHash, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);

		/// <summary>
		/// lastCheckForUser is nullable, so a user with no earlier check is passed as null.
		/// </summary>
		Task<CheckPasswordResult> CheckCredentialAsync(IRestClientSettings restSettings, string username, string passwordValue, DateTime? lastCheckForUser, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
	}
}
