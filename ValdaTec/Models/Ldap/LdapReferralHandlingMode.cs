namespace ValdaTec.Models.Ldap
{
    /// <summary>
    /// How LDAP sessions treat referrals returned by a server.
    /// </summary>
    public enum LdapReferralHandlingMode
    {
        /// <summary>
        /// No special handling: the library's own referral settings apply.
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Searches ask the server not to return referrals to other domains (domain scope control).
        /// </summary>
        Block = 1,

        /// <summary>
        /// Referrals are chased and each one is logged.
        /// </summary>
        Log = 2
    }
}
