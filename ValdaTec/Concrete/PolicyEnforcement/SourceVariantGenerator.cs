using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    /// <summary>
    /// Generator for source passwords.
    /// </summary>
    public class SourceVariantGenerator : VariantGenerator, ISourceVariantGenerator
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="transforms">The password transforms on which to base the variant generator.</param>
        public SourceVariantGenerator(IEnumerable<IPasswordTransform> transforms) : base(transforms.Where(t => t.PrimaryRule == PasswordCheckMatchType.FuzzyMatch)) { }

        /// <summary>
        /// Gets all variants based off a given value and password transform.
        /// </summary>
        /// <param name="value">The value to build variants from.</param>
        /// <param name="transform">The transform to apply to the value.</param>
        /// <returns>A collection of password variants.</returns>
        protected override IEnumerable<PasswordVariant> GetVariantsForTransform(string value, IPasswordTransform transform)
        {
            // Only FuzzyMatch transforms reach here, because the constructor filters the rest out.
            // The transform runs lazily, when the sequence is enumerated.
            var transformed = transform.Transform(value);

            // Each transform yields exactly one variant and carries its own rules, so callers can
            // tell which transform produced a match.
            yield return new PasswordVariant(transformed, transform.PrimaryRule, transform.Rules);
        }
    }
}
