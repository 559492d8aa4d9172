/*
 * Supplies the password-specific variants to the shared VariantGenerator base class. Each
 * transform contributes its output together with that output reversed. The raw value reversed is
 * also added as a fuzzy variant when the policy enables fuzzy matching.
 */
namespace ValdaTec.Concrete.PolicyEnforcement
{
    using System.Collections.Generic;
    using System.Linq;
    using ValdaTec.Abstract.PolicyEnforcement;
    using ValdaTec.Models;
    using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
    using ValdaTec.Models.GarsaviaApi;

    public class PasswordVariantGenerator : VariantGenerator, IPasswordVariantGenerator
    {
        public PasswordVariantGenerator(IEnumerable<IPasswordTransform> transforms) : base(transforms)
        {
        }

        /// <summary>
        /// Adds the reversed raw value as a FuzzyMatch variant only when FuzzyPasswordMatching is
        /// on, so "Pass1" yields "1ssaP". Otherwise this adds nothing.
        /// </summary>
        protected override IEnumerable<PasswordVariant> GetNonOtherVariants(string value, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            if (policy.PasswordPolicy.FuzzyPasswordMatching)
            {
                yield return new PasswordVariant(ReverseString(value), PasswordCheckMatchType.FuzzyMatch);
            }
        }
        /// <summary>
        /// Each transform is applied once, and both the result and its reverse carry the
        /// transform's own primary rule and rule set. Example: if the transform gives "summer", the
        /// variants are "summer" and "remmus".
        /// </summary>
        protected override IEnumerable<PasswordVariant> GetVariantsForTransform(string value, IPasswordTransform transform)
        {
            string transformed = transform.Transform(value);

            yield return new PasswordVariant(transformed, transform.PrimaryRule, transform.Rules);
            yield return new PasswordVariant(ReverseString(transformed), transform.PrimaryRule, transform.Rules);
        }

        /// <summary>
        /// Reverses the string one char at a time.
        /// </summary>
        private static string ReverseString(string value)
        {
            return new string(value.ToCharArray().Reverse().ToArray());
        }
    }
}
