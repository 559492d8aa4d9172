namespace ValdaTec.Models.RemoteCommands
{
    /// <summary>
    /// Kind of a command queued for a domain controller by the cloud console (JSON "commandType").
    /// </summary>
    public enum RemoteCommandKind
    {
        PullLogs
    }
}
