/*
 * Compares a password's length against a minimum or a maximum and reports the outcome
 * synchronously as an already completed task. Both methods fill in the detection method and match
 * types up front, so these are present whatever the outcome.
 */
using System;
using System.Threading.Tasks;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.PolicyEnforcement
{
	public class PasswordLengthChecker : IPasswordLengthChecker
	{
		public Task<CheckPasswordResult> CheckMinimumLengthAsync(string passwordValue, int minLength, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
		{
			var result = new CheckPasswordResult
			{
				DetectionMethod = CompromiseDetectionMethod.MinimumLength,
				PrimaryMatchType = primaryRule,
				MatchTypes = rules
			};

			try
			{
				// Null, empty or whitespace-only passwords are turned into an exception. The catch
				// then reports Unknown with that exception's message instead of a length verdict.
				if (string.IsNullOrWhiteSpace(passwordValue))
				{
					throw new ArgumentNullException(nameof(passwordValue));
				}

				// The bound is inclusive: with minLength 8, a length of 8 passes and a length of 7
				// is Compromised.
				result.PasswordIntegrity = (passwordValue.Length >= minLength) ? PasswordIntegrityStatus.NotCompromised : PasswordIntegrityStatus.Compromised;
			}
			catch (Exception ex)
			{
				result.PasswordIntegrity = PasswordIntegrityStatus.Unknown;
				result.FailureMessage = ex.Message;
			}

			return Task.FromResult(result);
		}

		public Task<CheckPasswordResult> CheckMaximumLengthAsync(string passwordValue, int maxLength, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
		{
			var result = new CheckPasswordResult
			{
				DetectionMethod = CompromiseDetectionMethod.MaximumLength,
				PrimaryMatchType = primaryRule,
				MatchTypes = rules
			};

			try
			{
				if (string.IsNullOrWhiteSpace(passwordValue))
				{
					throw new ArgumentNullException(nameof(passwordValue));
				}

				// This bound is inclusive too: with maxLength 16, a length of 16 passes and a
				// length of 17 is Compromised.
				result.PasswordIntegrity = (passwordValue.Length <= maxLength) ? PasswordIntegrityStatus.NotCompromised : PasswordIntegrityStatus.Compromised;
			}
			catch (Exception ex)
			{
				result.PasswordIntegrity = PasswordIntegrityStatus.Unknown;
				result.FailureMessage = ex.Message;
			}

			return Task.FromResult(result);
		}
	}
}
