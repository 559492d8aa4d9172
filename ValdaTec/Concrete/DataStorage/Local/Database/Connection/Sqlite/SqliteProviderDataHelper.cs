using ValdaTec.Abstract.DataStorage.Local.Database.Connection;

namespace ValdaTec.Concrete.DataStorage.Local.Database.Connection.Sqlite
{
    public class SqliteProviderDataHelper : IProviderDataHelper
    {
        /// <summary>
        /// This must run on the connection that did the insert; SQLite returns 0 if that connection
        /// has inserted nothing.
        /// </summary>
        public long GetLastInsertedId(IDbConnectionContext context)
        {
            // SQLite specific solution: the following statement will return
            // the ROW ID of the last row inseted on the connection.
            return context.ExecuteScalar<long>("SELECT last_insert_rowid()");
        }
    }
}
