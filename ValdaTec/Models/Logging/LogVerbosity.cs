namespace ValdaTec.Models.Logging
{
    /// <summary>
    /// Verbosity of the text debug log, read from the logging config file.
    /// </summary>
    public enum LogVerbosity
    {
        Minimal = 0,
        Normal = 1,
        Diagnostic = 2
    }
}
