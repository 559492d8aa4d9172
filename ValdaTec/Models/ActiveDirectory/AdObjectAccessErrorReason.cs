namespace ValdaTec.Models.ActiveDirectory
{
    /// <summary>
    /// Why an access to an AD object failed.
    /// </summary>
    public enum AdObjectAccessErrorReason
    {
        Unknown = 0,
        DoesNotExist = 1,
        AlreadyExists = 2,
        EndOfDataReached = 3
    }
}
