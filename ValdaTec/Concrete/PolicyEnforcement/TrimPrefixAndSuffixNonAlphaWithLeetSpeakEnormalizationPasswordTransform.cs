/*
 * Extends the root transform with leetspeak normalization through the injected transform. It runs
 * only when both fuzzy matching and root detection are enabled in the policy. Its variants are
 * tagged with both RootPasswordMatch and FuzzyMatch.
 */
namespace ValdaTec.Concrete.PolicyEnforcement
{
    using System.Collections.Generic;
    using ValdaTec.Abstract.PolicyEnforcement;
    using ValdaTec.Models;
    using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
    using ValdaTec.Models.GarsaviaApi;

    public class TrimPrefixAndSuffixNonAlphaWithLeetNormalizationPasswordTransform : TrimPrefixAndSuffixNonAlphaPasswordTransform
    {
        private readonly ILeetSpeakPasswordTransform leetSpeakTransform;

        public TrimPrefixAndSuffixNonAlphaWithLeetNormalizationPasswordTransform(ILeetSpeakPasswordTransform leetSpeakTransform)
        {
            this.leetSpeakTransform = leetSpeakTransform;
        }

        public override PasswordCheckMatchType PrimaryRule => PasswordCheckMatchType.RootPasswordMatch;

        public override IEnumerable<PasswordCheckMatchType> Rules => new [] {PasswordCheckMatchType.RootPasswordMatch, PasswordCheckMatchType.FuzzyMatch};

        public override bool ShouldPerform(SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            return policy.PasswordPolicy.FuzzyPasswordMatching && policy.PasswordPolicy.RootPasswordDetection;
        }

        /// <summary>
        /// Trimming runs before the leet conversion, so symbols or digits at either end are removed
        /// before they could be mapped to letters. Example: "4pple1" is first trimmed to "pple".
        /// </summary>
        public override string Transform(string value)
        {
            string prefixSufixProcessed = base.Transform(value);

            string leetProcessed = leetSpeakTransform.Transform(prefixSufixProcessed);

            return leetProcessed;
        }
    }
}
