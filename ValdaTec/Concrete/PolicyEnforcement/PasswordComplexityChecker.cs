/*
 * Checks whether a password contains at least one uppercase letter, lowercase letter, decimal
 * digit or listed symbol, using one shared compiled regex per check. Each public method passes its
 * regex and detection method to ApplyMatchAsync, which runs the match on the thread pool and
 * builds the result.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValdaTec.Abstract;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.PolicyEnforcement
{
	public class PasswordComplexityChecker : IPasswordComplexityChecker
	{
		/// <summary>
		/// Unicode categories are used, so letters and digits outside ASCII also count. The lazy
		/// "+?" means a single matching character is enough for IsMatch to succeed.
		/// </summary>
		static Regex UppercaseRegex = new Regex(@"\p{Lu}+?", RegexOptions.Compiled);
		static Regex LowercaseRegex = new Regex(@"\p{Ll}+?", RegexOptions.Compiled);
		static Regex NumberRegex = new Regex(@"\p{Nd}+?", RegexOptions.Compiled);
		/// <summary>
		/// A single character class of escaped code points; the password passes if any one of them
		/// appears anywhere in it.
		/// </summary>
		static Regex SymbolRegex = new Regex(@"[\u0021\u0040\u0023\u0024\u0025\u005e\u0026\u002a\u0028\u0029\u002d\u002b\u003d\u005f\u005b\u005d\u005c\u007b\u007d\u007c\u003b\u0027\u003a\u0022\u0060\u007e\u002c\u002e\u002f\u003c\u003e\u003f]+?", RegexOptions.Compiled);

		public Task<CheckPasswordResult> CheckForAtLeastOneUppercaseCharacterAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
		{
			return ApplyMatchAsync(UppercaseRegex, CompromiseDetectionMethod.AtLeastOneUppercaseCharacter, passwordValue, primaryRule, rules);
		}

		public Task<CheckPasswordResult> CheckForAtLeastOneLowercaseCharacterAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
		{
			return ApplyMatchAsync(LowercaseRegex, CompromiseDetectionMethod.AtLeastOneLowercaseCharacter, passwordValue, primaryRule, rules);
		}

		public Task<CheckPasswordResult> CheckForAtLeastOneNumberAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
		{
			return ApplyMatchAsync(NumberRegex, CompromiseDetectionMethod.AtLeastOneNumber, passwordValue, primaryRule, rules);
		}

		public Task<CheckPasswordResult> CheckForAtLeastOneSymbolAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
		{
			return ApplyMatchAsync(SymbolRegex, CompromiseDetectionMethod.AtLeastOneSymbol, passwordValue, primaryRule, rules);
		}

		/// <summary>
		/// Match types are copied onto the result only when the check fails; a passing result
		/// leaves them at their defaults, and RevealedInExposure is always false. A null password
		/// makes IsMatch throw inside Task.Run, so the returned task faults instead of reporting
		/// Unknown.
		/// </summary>
		static Task<CheckPasswordResult> ApplyMatchAsync(Regex regEx, CompromiseDetectionMethod detectionMethod, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
		{
			return Task.Run(() =>
			{
				var result = new CheckPasswordResult
				{
					DetectionMethod = detectionMethod,
					RevealedInExposure = false
				};

				if (regEx.IsMatch(passwordValue))
				{
					result.PasswordIntegrity = PasswordIntegrityStatus.NotCompromised;
				}
				else
				{
					result.PasswordIntegrity = PasswordIntegrityStatus.Compromised;
					result.PrimaryMatchType = primaryRule;
					result.MatchTypes = rules;
				}

				return result;
			});
		}
	}
}
