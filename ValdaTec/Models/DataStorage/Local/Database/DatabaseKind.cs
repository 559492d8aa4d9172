namespace ValdaTec.Models.DataStorage.Local.Database
{
    /// <summary>
    /// Database engine behind an <c>IDbConnectionContext</c>; used as the Autofac key of the provider-specific parts.
    /// </summary>
    public enum DatabaseKind
    {
        Sqlite = 0
    }
}
