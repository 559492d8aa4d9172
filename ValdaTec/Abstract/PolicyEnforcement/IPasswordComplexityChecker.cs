/*
 * Contract for four character-class checks on a password: uppercase, lowercase, digit and symbol.
 * Each is asynchronous, takes the password plus a primary rule and an array of rules, and returns
 * a CheckPasswordResult.
 */
using System.Threading.Tasks;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface IPasswordComplexityChecker
	{
		Task<CheckPasswordResult> CheckForAtLeastOneUppercaseCharacterAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
		Task<CheckPasswordResult> CheckForAtLeastOneLowercaseCharacterAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
		Task<CheckPasswordResult> CheckForAtLeastOneNumberAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
		Task<CheckPasswordResult> CheckForAtLeastOneSymbolAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules);
	}
}
