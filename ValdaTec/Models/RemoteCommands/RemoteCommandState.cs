namespace ValdaTec.Models.RemoteCommands
{
    /// <summary>
    /// State of a command in the cloud command queue (JSON "commandState" / "status").
    /// </summary>
    public enum RemoteCommandState
    {
        Pending = 0,
        InProgress = 1,
        Completed = 2,
        Failed = 3
    }
}
