namespace ValdaTec.Models.DataStorage.Local.Database.Connection
{
    /// <summary>
    /// Provider-independent kind of a database error.
    /// </summary>
    public enum DbError
    {
        Unknown = 0,
        UniqueKey,
        Locked
    }
}
