/*
 * Asynchronous minimum and maximum length checks; each receives its bound as an int alongside the
 * password, the primary rule and the rule array.
 */
using System.Threading.Tasks;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IPasswordLengthChecker
	{
		Task<CheckPasswordResult> CheckMinimumLengthAsync(string passwordValue, int minLength, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
		Task<CheckPasswordResult> CheckMaximumLengthAsync(string passwordValue, int maxLength, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
	}
}
