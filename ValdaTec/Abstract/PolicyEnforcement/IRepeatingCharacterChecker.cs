/*
 * Asynchronously checks a password against a limit on consecutive repeated characters; the limit
 * is passed in on each call rather than held by the implementer.
 */
using System.Threading.Tasks;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IRepeatingCharacterChecker
	{
		/// <summary>
		///   Common usage for parameter: <c>WindowsDomainPasswordPolicySettings.MaxConsecAllowedRepeats</c>
		/// </summary>
		Task<CheckPasswordResult> CheckAsync(string passwordValue, int maxAllowedRepeats, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
	}
}
