namespace ValdaTec.Models
{
    /// <summary>
    /// Outcome of a password check.
    /// </summary>
    public enum PasswordIntegrityStatus
    {
        Unknown = 0,
        NotCompromised = 1,
        Compromised = 2,

        PasswordNotCompromised = NotCompromised,
        PasswordSecure = NotCompromised,
        PasswordCompromised = Compromised
    }
}
