/*
 * Fuzzy-matching transform that lowercases a password and maps common digit and symbol look-alikes
 * back to letters, so "P@$$w0rd" becomes "password". It runs only when the policy enables fuzzy
 * matching, and it reports FuzzyMatch as both its primary and only rule.
 */
using System.Collections.Generic;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class LeetSpeakPasswordTransform : IPasswordTransform, ILeetSpeakPasswordTransform
    {
        public PasswordCheckMatchType PrimaryRule => PasswordCheckMatchType.FuzzyMatch;
        /// <summary>
        /// Each read returns a new array, so one caller cannot alter the rules another caller sees.
        /// </summary>
        public IEnumerable<PasswordCheckMatchType> Rules => new[] { PasswordCheckMatchType.FuzzyMatch };

        public bool ShouldPerform(SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            return policy.PasswordPolicy.FuzzyPasswordMatching;
        }

        public string Transform(string value)
        {
            return PerformReplacements(value.ToLower(), GetReplacements());
        }

        private string PerformReplacements(string value, Dictionary<char, char> replacementDict)
        {
            var result = value;
            // The order of replacement does not matter, because no replacement letter is itself a
            // key, so no pass reintroduces a mapped character.
            foreach (var replacement in replacementDict)
            {
                result = result.Replace(replacement.Key, replacement.Value);
            }

            return result;
        }

        private Dictionary<char, char> GetReplacements()
        {
            // A fresh map is built on every call; '4' and '@' both map to 'a', and '$' and '5'
            // both map to 's', so different inputs can normalize to the same text.
            return new Dictionary<char, char>
            {
                {'$', 's'},
                {'@', 'a'},
                {'0', 'o'},
                {'1', 'i'},
                {'3', 'e'},
                {'4', 'a'},
                {'5', 's'},
                {'6', 'g'},
                {'7', 't'},
                {'8', 'b'}
            };
        }
    }
}
