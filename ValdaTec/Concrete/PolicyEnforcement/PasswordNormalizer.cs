/*
 * Normalizes a password by delegating to the leet-speak transform, so "H3ll0" becomes "hello"; the
 * fuzzy-matching policy flag is not consulted here.
 */
using ValdaTec.Abstract.PolicyEnforcement;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class PasswordNormalizer : IPasswordNormalizer
    {
        private readonly ILeetSpeakPasswordTransform leetspeakTransform;

        public PasswordNormalizer(ILeetSpeakPasswordTransform leetspeakTransform)
        {
            this.leetspeakTransform = leetspeakTransform;
        }

        public string Normalize(string value)
        {
            return leetspeakTransform.Transform(value);
        }
    }
}
