/*
 * Flags a password as compromised when one character appears in a consecutive run longer than a
 * limit. It builds a regular expression from that limit and runs it inside a task, and only a
 * match carries the caller's rule types into the result.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class RepeatingCharacterChecker : IRepeatingCharacterChecker
    {
        public Task<CheckPasswordResult> CheckAsync(string passwordValue, int maxAllowedRepeats, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            return Task.Run<CheckPasswordResult>(() =>
            {
                // A captured character followed by at least maxAllowedRepeats copies of itself.
                // For example, with 2, "aaa" matches but "aa" does not, and with 0 any non-empty
                // value matches.
                var regexPattern = "(.)\\1{" + $"{maxAllowedRepeats}" + ",}";

                var regex = new Regex(regexPattern);

                if (regex.IsMatch(passwordValue))
                {
                    return new CheckPasswordResult
                    {
                        PasswordIntegrity = PasswordIntegrityStatus.Compromised,
                        RevealedInExposure = false,
                        PrimaryMatchType = primaryRule,
                        MatchTypes = rules,
                        DetectionMethod = CompromiseDetectionMethod.RepeatingCharacters
                    };
                }

                // The primary match type and match types are left unset here.
                return new CheckPasswordResult
                {
                    DetectionMethod = CompromiseDetectionMethod.RepeatingCharacters,
                    PasswordIntegrity = PasswordIntegrityStatus.NotCompromised,
                    RevealedInExposure = false
                };
            });
        }
    }
}
