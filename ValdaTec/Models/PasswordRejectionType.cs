namespace ValdaTec.Models
{
    /// <summary>
    /// Whether a rejected password is known to be compromised, or only breaks the policy's rules.
    /// </summary>
    public enum PasswordRejectionType
    {
        Compromised = 0,
        OutOfPolicy = 1
    }
}
