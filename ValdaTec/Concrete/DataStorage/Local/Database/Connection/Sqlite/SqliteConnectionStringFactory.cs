/*
 * Builds a SQLite connection string for a file path. When mustExist is true, opening fails if the
 * file is missing, and dates are stored as Unix epoch values.
 */
using System.Data.SQLite;

namespace ValdaTec.Concrete.DataStorage.Local.Database.Connection.Sqlite
{
    public static class SqliteConnectionStringFactory
    {
        public static string Build(string filename, bool mustExist)
        {
            var builder = new SQLiteConnectionStringBuilder();

            builder.DataSource = filename;
            builder.FailIfMissing = mustExist;
            builder.DateTimeFormat = SQLiteDateFormats.UnixEpoch;

            return builder.ToString();
        }
    }
}
