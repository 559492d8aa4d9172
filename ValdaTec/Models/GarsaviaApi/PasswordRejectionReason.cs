namespace ValdaTec.Models.GarsaviaApi
{
    /// <summary>
    /// Why a password was rejected. The later names (Breached, Fuzzy, ...) are the names the client
    /// credential provider uses for the same reasons and carry the same values.
    /// </summary>
    public enum PasswordRejectionReason
    {
        Compromised = 0,
        FuzzyMatch = 1,
        RootMatch = 2,
        LocalDictionaryMatch = 3,
        TooSimilar = 4,
        EmailMatch = 5,
        UsernameMatch = 6,
        NameMatch = 7,
        CredentialsMatch = 8,
        RepeatingCharactersMatch = 9,
        TooShort = 10,
        TooLong = 11,
        MissingUppercaseCharacter = 12,
        MissingLowercaseCharacter = 13,
        MissingNumber = 14,
        MissingSymbol = 15,

        Breached = Compromised,
        Fuzzy = FuzzyMatch,
        RootFuzzy = RootMatch,
        CustomDictionary = LocalDictionaryMatch,
        PasswordSimilarity = TooSimilar,
        PersonalInfoEmail = EmailMatch,
        PersonalInfoUserName = UsernameMatch,
        PersonalInfoDisplayName = NameMatch
    }
}
