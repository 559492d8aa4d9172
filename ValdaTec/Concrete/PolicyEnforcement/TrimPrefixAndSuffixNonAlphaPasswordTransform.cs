/*
 * Reduces a password to its root for root-password matching. The password is lowercased, then
 * every non-letter before the first letter and after the last letter is removed. Non-letters
 * between letters are kept. The members are virtual so a subclass can extend the transform and
 * change which policy flags enable it.
 */
namespace ValdaTec.Concrete.PolicyEnforcement
{
    using System.Collections.Generic;
    using System.Text;
    using ValdaTec.Abstract.PolicyEnforcement;
    using ValdaTec.Models;
    using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
    using ValdaTec.Models.GarsaviaApi;

    public class TrimPrefixAndSuffixNonAlphaPasswordTransform : IPasswordTransform
    {
        public virtual PasswordCheckMatchType PrimaryRule => PasswordCheckMatchType.RootPasswordMatch;

        public virtual IEnumerable<PasswordCheckMatchType> Rules =>
            new PasswordCheckMatchType[] {PasswordCheckMatchType.RootPasswordMatch};

        public virtual bool ShouldPerform(SelmeRioSharedSettingsV5.MonitoringPolicy policy)
        {
            return policy.PasswordPolicy.RootPasswordDetection;
        }

        /// <summary>
        /// Lowercasing happens before trimming, and the prefix is trimmed before the suffix.
        /// Example: "123Summer2024!" becomes "summer". "!P4ss!" becomes "p4ss", because the inner
        /// digit lies between letters. A value with no letters becomes an empty string.
        /// </summary>
        public virtual string Transform(string value)
        {
            string prefixProcessed = TrimNonAlphaPrefix(value.ToLower());

            string suffixProcessed = TrimNonAlphaSuffix(prefixProcessed);

            return suffixProcessed;
        }

        /// <summary>
        /// Skips characters until the first letter. From then on it copies every character, letter
        /// or not, to the end of the string.
        /// </summary>
        private string TrimNonAlphaPrefix(string value)
        {
            bool started = false;
            StringBuilder results = new StringBuilder(value.Length);

            for (int i = 0; i < value.Length; i++)
            {
                if (!started)
                {
                    if (!char.IsLetter(value[i])) continue;
                    started = true;
                }

                results.Append(value[i]);
            }

            return results.ToString();
        }

        /// <summary>
        /// Scans from the end and skips characters until the last letter. From there it prepends
        /// each character, so the original order is rebuilt.
        /// </summary>
        private string TrimNonAlphaSuffix(string value)
        {
            bool started = false;
            string suffixProcessed = string.Empty;
            for (int i = value.Length - 1; i >= 0; i--)
            {
                if (!started)
                {
                    if (!char.IsLetter(value[i])) continue;
                    started = true;
                }

                suffixProcessed = value[i].ToString() + suffixProcessed;
            }

            return suffixProcessed;
        }
    }
}
