/*
 * Fuzzy-matching transform that only lowercases the password, so "Secret" becomes "secret". It is
 * enabled by the same policy flag as the leet-speak transform and reports FuzzyMatch as its only
 * rule.
 */
using System.Collections.Generic;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class LowercasePasswordTransform : IPasswordTransform
    {
        public PasswordCheckMatchType PrimaryRule => PasswordCheckMatchType.FuzzyMatch;
        public IEnumerable<PasswordCheckMatchType> Rules => new[] { PasswordCheckMatchType.FuzzyMatch };

        public bool ShouldPerform(SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            return policy.PasswordPolicy.FuzzyPasswordMatching;
        }

        public string Transform(string value)
        {
            return value.ToLower();
        }
    }
}
