/*
 * Turns exceptions into the program's DbError categories. Only a SQLiteException supplies a result
 * code; any other exception is treated as Unknown.
 */
using ValdaTec.Abstract.DataStorage.Local.Database.Connection;
using ValdaTec.Models.DataStorage.Local.Database.Connection;
using System;
using System.Data.SQLite;

namespace ValdaTec.Concrete.DataStorage.Local.Database.Connection.Sqlite
{
    public class SqliteErrorMapper : IDbErrorMapper
    {
        public DbError MapError(Exception exception)
        {
            SQLiteErrorCode sqliteErrorCode = GetSqliteErrorCode(exception);
            switch (sqliteErrorCode)
            {
                // Foreign-key, primary-key and unique violations all fall through to UniqueKey, so
                // callers cannot tell them apart. Any code not listed, such as Busy, gives
                // Unknown.
                case (SQLiteErrorCode.Constraint_ForeignKey):
                case (SQLiteErrorCode.Constraint_PrimaryKey):
                case (SQLiteErrorCode.Constraint_Unique):
                    return DbError.UniqueKey;
                case (SQLiteErrorCode.Locked):
                    return DbError.Locked;
                default:
                    return DbError.Unknown;
            }
        }

        private SQLiteErrorCode GetSqliteErrorCode(Exception exception)
        {
            if (exception is SQLiteException)
            {
                // ResultCode is returned as given, so a code that matches no case in the switch
                // above maps to Unknown.
                return ((SQLiteException)exception).ResultCode;
            }

            return SQLiteErrorCode.Unknown;
        }
    }
}
