/*
 * Result of checking one password, plus the candidate hashes returned by a hash lookup.
 * CheckPasswordResult starts with an empty match-type array.
 */
namespace ValdaTec.Models.GarsaviaApi
{
    public class CheckPasswordResult
    {
        public CheckPasswordResult()
        {
            MatchTypes = new PasswordCheckMatchType[0];
        }

        public PasswordIntegrityStatus PasswordIntegrity { get; set; }
        public bool RevealedInExposure { get; set; }
        public int? RelativeExposureFrequency { get; set; }
        public PasswordCheckMatchType PrimaryMatchType { get; set; }
        public PasswordCheckMatchType[] MatchTypes { get; set; }
        public CompromiseDetectionMethod DetectionMethod { get; set; }
        public Models.PolicyEnforcement.MatchAttributesBase MatchAttributes { get; set; }
        public string FailureMessage { get; set; }
        /// <summary>
        /// Returns the attributes as T when they are of that type. Otherwise, including null input,
        /// it returns null.
        /// </summary>
        public static T GetMatchAttributesAs<T>(Models.PolicyEnforcement.MatchAttributesBase attributes) where T : Models.PolicyEnforcement.MatchAttributesBase
        {
            if (attributes is T castAttributes)
                return castAttributes;

            return default(T);
        }

        /// <summary>
        /// Every instance returns the same hash, so hash-based collections keep them all in one
        /// bucket and fall back on Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return -1;
        }
    }

    public class PasswordCandidate
    {
        /// <summary>
        /// Lowercase property names serialize unchanged, so JSON fields read md5, sha1, sha256 and
        /// ntlm.
        /// </summary>
        public string md5 { get; set; }
        public string sha1 { get; set; }
        public string sha256 { get; set; }
    	public string ntlm { get; set; }
    	public bool revealedInExposure { get; set; }
    	public int? relativeExposureFrequency { get; set; }
    }

    public class PasswordsResponse
    {
        public PasswordCandidate[] candidates { get; set; }
    }
}
