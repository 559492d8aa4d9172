using System.Collections.Generic;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Models
{
    public class PasswordVariant
    {
        /// <summary>
        /// When rules is null, Rules becomes a one-element list holding primaryRule, so it is never
        /// empty.
        /// </summary>
        public PasswordVariant(string value, PasswordCheckMatchType primaryRule, IEnumerable<PasswordCheckMatchType> rules = null)
        {
            Value = value;
            PrimaryRule = primaryRule;
            if (rules != null)
            {
                // The sequence is kept as given, without copying, so a lazy query is re-evaluated
                // on each enumeration.
                Rules = rules;
            }
            else
            {
                Rules = new[]{primaryRule};
            }
        }

        /// <summary>
        /// The value of the password variant.
        /// </summary>
        public string Value { get; }
        
        /// <summary>
        /// The strongly correlated, top rule that caused this password variant to be produced.
        /// This value helps spot trends if needed, and it helps point to which rules produce the most common password variants.
        /// </summary>
        public PasswordCheckMatchType PrimaryRule { get; }
        
        /// <summary>
        /// All the rules that caused this variant to be produced, including duplicates.  Duplicates help indicate
        /// the overall strength of the password.
        /// </summary>
        public IEnumerable<PasswordCheckMatchType> Rules
        {
            get;
        }

        /// <summary>
        /// Equality uses Value only, case-sensitive and ordinal; rules are ignored, so
        /// deduplicating keeps whichever variant comes first.
        /// </summary>
        public static readonly IEqualityComparer<PasswordVariant> Comparer = new PasswordVariantComparer();

        private class PasswordVariantComparer : IEqualityComparer<PasswordVariant>
        {
            public bool Equals(PasswordVariant x, PasswordVariant y)
            {
                return string.Equals(x.Value, y.Value);
            }

            public int GetHashCode(PasswordVariant obj)
            {
                // Value must be non-null here, or hashing throws.
                return obj.Value.GetHashCode();
            }
        }
    }
}
