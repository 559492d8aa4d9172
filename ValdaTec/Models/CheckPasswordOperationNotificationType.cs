namespace ValdaTec.Models
{
    /// <summary>
    /// Kind of a message emitted while a password is being checked.
    /// </summary>
    public enum CheckPasswordOperationNotificationType
    {
        Information = 0,
        Warning = 1,
        Error = 2,
        Debug = 3,
        Trace = 4,
        LogDebugUIInformation = 5,
        PasswordCompromised = 6,
        PasswordNotCompromised = 7
    }
}
