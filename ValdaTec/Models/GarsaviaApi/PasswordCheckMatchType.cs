namespace ValdaTec.Models.GarsaviaApi
{
    /// <summary>
    /// The rule by which a password (or one of its variants) was matched.
    /// </summary>
    public enum PasswordCheckMatchType
    {
        /// <summary>The password itself matched.</summary>
        ExactMatch = 0,

        /// <summary>A fuzzy variant of the password matched (leet speak, lowercase, reversed).</summary>
        FuzzyMatch = 1,

        /// <summary>The root of the password (non-alpha prefix and suffix removed) matched.</summary>
        RootPasswordMatch = 2
    }
}
