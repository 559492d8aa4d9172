/*
 * Wraps one database connection: it opens and closes, runs SQL with optional parameter lists,
 * starts transactions and maps exceptions, and it is disposable.
 */
using System;
using System.Data;
using ValdaTec.Models.DataStorage.Local.Database;
using ValdaTec.Models.DataStorage.Local.Database.Connection;

namespace ValdaTec.Abstract.DataStorage.Local.Database.Connection
{
    public interface IDbConnectionContext : IDisposable
    {
        DatabaseKind Kind { get; }
        IProviderDataHelper ProviderDataHelper { get; }
        ConnectionState State { get; }
        void Close();
        IDbTransaction CreateTransaction(IsolationLevel isolationLevel = IsolationLevel.Unspecified);
        int ExecuteNonQuery(string sqlText);
        int ExecuteNonQuery(string sqlText, DbParameterDataList parameterData);
        /// <summary>
        /// Query results arrive through a callback that takes a DataTable, not through a return
        /// value.
        /// </summary>
        void ExecuteQuery(string sqlText, Action<DataTable> readerAction);
        void ExecuteQuery(string sqlText, DbParameterDataList parameterData, Action<DataTable> readerAction);
        T ExecuteScalar<T>(string sqlText);
        T ExecuteScalar<T>(string sqlText, DbParameterDataList parameterData);
        long GetLastInsertedId();
        /// <summary>
        /// Has the same signature as IDbErrorMapper.MapError and turns an exception into a DbError.
        /// </summary>
        DbError MapError(Exception exception);
        void Open();
    }
}
