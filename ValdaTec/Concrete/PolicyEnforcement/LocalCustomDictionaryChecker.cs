/*
 * Checks whether a password contains any entry of a locally configured word list, reporting
 * Compromised with the matched entries or NotCompromised otherwise. LoadDictionary must run before
 * CheckAsync, and until it does, or when the loaded list is empty, every password passes. The
 * password is lowercased before the substring search, so entries need to be lowercase, as the
 * loader produces them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class LocalCustomDictionaryChecker : ILocalCustomDictionaryChecker
    {
        private readonly ILocalCustomDictionaryLoader dictionaryLoader;
        /// <summary>
        /// Null until LoadDictionary runs, then replaced wholesale on each load.
        /// </summary>
        private List<string> dictionary;

        public LocalCustomDictionaryChecker(ILocalCustomDictionaryLoader dictionaryLoader)
        {
            this.dictionaryLoader = dictionaryLoader;
        }

        public void LoadDictionary(SelmeRioSharedSettings settings)
        {
            dictionary = dictionaryLoader.Load(settings);
        }

        public Task<CheckPasswordResult> CheckAsync(string passwordValue, PasswordCheckMatchType primaryRule, PasswordCheckMatchType[] rules)
        {
            return Task.Run(() =>
            {
                // The null-conditional test treats an unloaded dictionary the same as an empty
                // one.
                if (dictionary?.Any() == true)
                {
                    var passswordValueLower = passwordValue.ToLower();
                    // Matching is by substring, not whole word: the entry "summer" matches
                    // "MySummer99!" after lowercasing, and every matching entry is collected, not
                    // just the first.
                    var matchedEntries = dictionary.Where(x => passswordValueLower.Contains(x)).ToArray();
                    if (matchedEntries.Length > 0)
                    {
                        return new CheckPasswordResult
                        {
                            PasswordIntegrity = PasswordIntegrityStatus.Compromised,
                            RevealedInExposure = false,
                            PrimaryMatchType = primaryRule,
                            MatchTypes = rules,
                            DetectionMethod = CompromiseDetectionMethod.LocalDictionary,
                            MatchAttributes = new LocalDictionaryMatchAttributes(matchedEntries)
                        };
                    }
                }
                // Reached both when nothing matched and when no dictionary is loaded, so the
                // caller cannot tell the two cases apart.
                return new CheckPasswordResult
                {
                    DetectionMethod = CompromiseDetectionMethod.LocalDictionary,
                    PasswordIntegrity = PasswordIntegrityStatus.NotCompromised,
                    RevealedInExposure = false
                };
            });
        }
    }
}
