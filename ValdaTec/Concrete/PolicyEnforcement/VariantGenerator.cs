/*
 * Base class that produces the password variants to check. A subclass may first add its own
 * variants, and then each transform enabled by the policy contributes variants through the
 * subclass's per-transform hook. The input is null-guarded and trimmed first, and blank values and
 * duplicates are filtered from the combined sequence. Everything is evaluated lazily, so
 * transforms run only when the caller enumerates the result, and again on each enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public abstract class VariantGenerator : IVariantGenerator
    {
        private readonly IEnumerable<IPasswordTransform> transforms;

        protected VariantGenerator(IEnumerable<IPasswordTransform> transforms)
        {
            // Copies the injected sequence into a list once, so the set of transforms is fixed at
            // construction.
            this.transforms = new List<IPasswordTransform>(transforms);
        }

        public IEnumerable<PasswordVariant> GenerateVariants(string value, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            // Null becomes empty and surrounding whitespace is removed before any subclass sees
            // the value, so "  Pass1 " arrives as "Pass1". Distinct keeps the first occurrence, so
            // subclass variants win over equal transform variants.
            return GenerateVariantsInternal((value ?? string.Empty).Trim(), policy)
                .Where(x => !string.IsNullOrWhiteSpace(x.Value)) // Don't use empty or whitespace-only variants
                .Distinct(PasswordVariant.Comparer); // Don't return duplicate variants
        }

        private IEnumerable<PasswordVariant> GenerateVariantsInternal(string value, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            // Subclass variants come first, and a null return is skipped.
            var otherVariants = GetNonOtherVariants(value, policy);
            if (otherVariants != null)
            {
                foreach (var otherVariant in otherVariants)
                {
                    yield return otherVariant;
                }
            }

            foreach (var transform in transforms)
            {
                // Transforms run in their injected order, and one disabled by the policy
                // contributes nothing.
                if (transform.ShouldPerform(policy))
                {
                    var variants = GetVariantsForTransform(value, transform);
                    // A null result from the subclass hook means this transform adds no variants.
                    if (variants == null) continue;

                    foreach (var variant in variants)
                    {
                        yield return variant;
                    }
                }
            }
        }

        /// <summary>
        /// Allows derived classes to add any variants that are unique to it and would never be produced by a transform
        /// </summary>
        protected virtual IEnumerable<PasswordVariant> GetNonOtherVariants(string value, SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            return Enumerable.Empty<PasswordVariant>();
        }

        protected abstract IEnumerable<PasswordVariant> GetVariantsForTransform(string value, IPasswordTransform transform);
    }
}
