/*
 * Blocks a new password that is too close to the user's previous one, judged by a distance figure
 * from the injected calculator. The check runs only when the policy's similarity blocking is
 * enabled and an old password is supplied. When the policy asks for it, both passwords are first
 * passed through the injected normalizer and a hit is reported as a fuzzy match. Otherwise the raw
 * strings are compared and a hit is reported as an exact match.
 */
namespace ValdaTec.Concrete.PolicyEnforcement
{
    using ValdaTec.Abstract.PolicyEnforcement;
    using ValdaTec.Models;
    using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
    using ValdaTec.Models.GarsaviaApi;
    using System;
    using System.Threading.Tasks;

    public class PasswordSimilarityChecker : IPasswordSimilarityChecker
    {
        private readonly IPasswordDifferenceCalculator passwordDifferenceCalculator;
        private readonly IPasswordNormalizer passwordNormalizer;

        public PasswordSimilarityChecker(IPasswordDifferenceCalculator passwordDifferenceCalculator,
            IPasswordNormalizer passwordNormalizer)
        {
            this.passwordDifferenceCalculator = passwordDifferenceCalculator;
            this.passwordNormalizer = passwordNormalizer;
        }

        /// <summary>
        /// The synchronous comparison is wrapped in Task.Run, so the calculator and normalizer run
        /// on a thread-pool thread. Every returned result carries the PasswordSimilarity detection
        /// method.
        /// </summary>
        public async Task<CheckPasswordResult> CheckAsync(SelmeRioSharedSettingsV5.MonitoringPolicy policy,
            string oldPassword, string password)
        {
            return await Task.Run(() =>
            {
                // If blocking is disabled, or the old password is null, empty or whitespace, the
                // password is reported as not compromised without calling the calculator.
                if (policy.PasswordPolicy.PasswordSimilarityBlockingPolicy.Enabled && !string.IsNullOrWhiteSpace(oldPassword))
                {
                    // Both passwords go through the same normalizer before comparing, so the
                    // distance is measured between the normalized forms. A hit on this path is
                    // labelled FuzzyMatch rather than ExactMatch.
                    if (policy.PasswordPolicy.PasswordSimilarityBlockingPolicy.NormalizePasswordFirst)
                    {
                        string normalizedPassword = passwordNormalizer.Normalize(password);
                        string normalizedOldPassword = passwordNormalizer.Normalize(oldPassword);

                        return ExecuteCheck(policy, normalizedPassword, normalizedOldPassword, PasswordCheckMatchType.FuzzyMatch,
                            new []{ PasswordCheckMatchType.FuzzyMatch });
                    }
                    return ExecuteCheck(policy, password, oldPassword, PasswordCheckMatchType.ExactMatch, new []{ PasswordCheckMatchType.ExactMatch });
                }

                return new CheckPasswordResult()
                {
                    DetectionMethod = CompromiseDetectionMethod.PasswordSimilarity,
                    PasswordIntegrity = PasswordIntegrityStatus.NotCompromised,
                    RevealedInExposure = false
                };
            });
        }

        /// <summary>
        /// The password is flagged only when the distance is strictly below
        /// MinimumRequiredDistance. Example: with a minimum of 3, a distance of 2 is Compromised,
        /// while a distance of 3 passes. A Compromised result sets PrimaryMatchType and MatchTypes,
        /// but it sets no MatchAttributes.
        /// </summary>
        private CheckPasswordResult ExecuteCheck(SelmeRioSharedSettingsV5.MonitoringPolicy policy, string oldPasswordValue, string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            int distance = passwordDifferenceCalculator.Calculate(oldPasswordValue, passwordValue);

            return distance < policy.PasswordPolicy.PasswordSimilarityBlockingPolicy.MinimumRequiredDistance
                ? new CheckPasswordResult()
                {
                    PasswordIntegrity = PasswordIntegrityStatus.Compromised,
                    RevealedInExposure = false,
                    PrimaryMatchType = primaryRule,
                    MatchTypes = rules,
                    DetectionMethod = CompromiseDetectionMethod.PasswordSimilarity
                }
                : new CheckPasswordResult()
                {
                    DetectionMethod = CompromiseDetectionMethod.PasswordSimilarity,
                    PasswordIntegrity = PasswordIntegrityStatus.NotCompromised,
                    RevealedInExposure = false
                };
        }
    }
}
