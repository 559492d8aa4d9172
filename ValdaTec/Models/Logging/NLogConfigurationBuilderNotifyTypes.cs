namespace ValdaTec.Models.Logging
{
    /// <summary>
    /// Severity of a notification raised by the NLog configuration builder.
    /// </summary>
    public enum NLogConfigurationBuilderNotifyTypes
    {
        Info = 0,
        Error,
        Critical
    }
}
