using ValdaTec.Abstract.DataStorage.Local.Database.Connection;
using ValdaTec.Models.DataStorage.Local.Database;
using ValdaTec.Models.DataStorage.Local.Database.Connection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace ValdaTec.Concrete.DataStorage.Local.Database.Connection
{
    public class DbConnectionContext<TConnection, TCommand, TDataAdapter, TParameter> : IDbConnectionContext
        where TConnection : DbConnection
        where TCommand : DbCommand
        where TDataAdapter : DbDataAdapter
        where TParameter : DbParameter
    {
        #region Fields
        private readonly Func<string, TConnection, TCommand> commandFactory;
        private readonly Func<string, TConnection> connectionFactory;
        private readonly string connectionString;
        private readonly Func<TDataAdapter> dataAdapterFactory;
        private readonly IDbErrorMapper errorMapper;
        private readonly Func<TParameter> parameterFactory;

        /// <summary>
        /// The underlying open connection.
        /// </summary>
        private TConnection connection;

        /// <summary>
        /// Whether the object has been disposed.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// How many times this context has been opened minus how many
        /// times closed. The physical connection is only _actually_ 
        /// opened exactly once: on the OpenCount increment from 0 to 1.
        /// It is only closed on decrements from 1 to 0.
        /// </summary>
        private int openCount;

        /// <summary>
        /// Synchronization object.
        /// </summary>
        private readonly object sync = new object();
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="DbConnectionContext"/> class.
        /// </summary>
        /// <param name="databaseKind">The database kind.</param>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="connectionFactory">The connection factory.</param>
        /// <param name="commandFactory">The command factory.</param>
        /// <param name="dataAdapterFactory">The data adapter factory.</param>
        /// <param name="parameterFactory">The parameter factory.</param>
        public DbConnectionContext(
            DatabaseKind databaseKind,
            string connectionString,

            Func<string, TConnection> connectionFactory,
            Func<string, TConnection, TCommand> commandFactory,
            Func<TDataAdapter> dataAdapterFactory,
            Func<TParameter> parameterFactory,
            Func<DatabaseKind, IProviderDataHelper> providerDataHelperFactory,
            Func<DatabaseKind, IDbErrorMapper> errorMapperFactory)
        {
            this.Kind = databaseKind;
            this.connectionString = connectionString;
            this.connectionFactory = connectionFactory;
            this.commandFactory = commandFactory;
            this.dataAdapterFactory = dataAdapterFactory;
            this.parameterFactory = parameterFactory;
            this.ProviderDataHelper = providerDataHelperFactory(this.Kind);
            this.errorMapper = errorMapperFactory(this.Kind);
        }

        /// <summary>
        /// <see cref="DbConnectionContext"/> finalizer.
        /// </summary>
        ~DbConnectionContext()
        {
            this.Dispose(false);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the kind of database we are connected to.
        /// </summary>
        public DatabaseKind Kind { get; }

        /// <summary>
        /// Gets the provider specific data helper.
        /// </summary>
        public IProviderDataHelper ProviderDataHelper { get; }

        /// <summary>
        /// Gets the current state of this instance.
        /// </summary>
        /// <returns>The <see cref="System.Data.ConnectionState"/> value.</returns>
        public ConnectionState State => this.Connection.State;

        /// <summary>
        /// Gets the db connection for the context.
        /// </summary>
        protected TConnection Connection
        {
            get
            {
                // This is done to avoid a nasty bug in the MS provider for SQLite
                // where some properties cannot be set (e.g. ConnectionString) if
                // the connection had been opened before.
                // Since we only create the connection on demand, we ensure always
                // new-and-unopened connection instances, except if the AdoContext
                // is abused. 
                if (this.connection == null)
                {
                    this.connection = this.connectionFactory(this.connectionString);
                }
                return this.connection;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Closes the connection, if possible. Since this implementation 
        /// allows nested pairs of calls to <see cref="Open"/> and 
        /// <see cref="Close"/> methods, the actual physical connection 
        /// will be closed only when the innermost pair of 
        /// <see cref="Open"/> and <see cref="Close"/> methods is 
        /// encountered.
        /// 
        /// Caution: the implicity of this solution might lead to problems 
        /// if an exception occurs while an open <see cref="IDbTransaction"/>
        /// is active.
        /// </summary>
        public void Close()
        {
            lock (this.sync)
            {
                if (this.openCount > 0)
                {
                    this.openCount--;
                    if (this.openCount == 0)
                    {
                        this.Connection.Close();
                    }
                }
            }
        }

        /// <summary>
        ///  Creates a new <see cref="IDbTransaction"/> instance using 
        ///  the given <paramref name="isolationLevel">isolation 
        /// level</paramref>. Obtains a new connection for this transaction. 
        /// </summary>
        /// <param name="isolationLevel">The <see cref="IsolationLevel"/>
        /// value.</param>
        /// <returns>The new instance of <see cref="IDbTransaction"/>.</returns>
        /// <remarks>
        /// This technique does not follow exactly the ADO/ADO.NET transaction
        /// rules as I've always observed an ajoining connection to be created 
        /// for these transactions. However, this creates some problems in the 
        /// SQLite provider where the database file might become locked. To be
        /// honest, such a behavior might not be correct in cross-database 
        /// environment transactions too.
        /// </remarks>
        public IDbTransaction CreateTransaction(IsolationLevel isolationLevel = IsolationLevel.Unspecified)
        {
            return this.Connection.BeginTransaction(isolationLevel);
        }

        /// <summary>
        /// Disposes the <see cref="DbConnectionContext"/> instance.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            this.Dispose(true);
        }

        /// <summary>
        /// Executes a custom SQL statement which does not return any rows.
        /// </summary>
        /// <param name="sqlText">The SQL statement to execute.</param>
        /// <returns> The number of rows affected.</returns>
        public int ExecuteNonQuery(string sqlText)
        {
            return this.ExecuteNonQuery(sqlText, null);
        }

        /// <summary>
        /// Executes a custom SQL statement with parameters which does not
        /// return any rows.
        /// </summary>
        /// <param name="sqlText">The SQL statement to execute.</param>
        /// <param name="parameterData">The parameters with data.</param>
        /// <returns> The number of rows affected.</returns>
        public int ExecuteNonQuery(
            string sqlText,
            DbParameterDataList parameterData)
        {
            this.Open();
            try
            {
                using (TCommand command = this.commandFactory(sqlText, this.Connection))
                {
                    this.AddParameterDataToCommand(command, parameterData);
                    return command.ExecuteNonQuery();
                }
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// Executes a custom SQL statement which returns a tabular result.
        /// </summary>
        /// <param name="sqlText">The SQL statement to execute.</param>
        /// <param name="readerAction">The action used to read the table.</param>
        public void ExecuteQuery(string sqlText, Action<DataTable> readerAction)
        {
            this.ExecuteQuery(sqlText, null, readerAction);
        }

        /// <summary>
        /// Executes a custom SQL statement with parameters which returns a tabular result.
        /// </summary>
        /// <param name="sqlText">The SQL statement to execute.</param>
        /// <param name="parameterData">The parameters with data.</param>
        /// <param name="readerAction">The action used to read the table.</param>
        public void ExecuteQuery(
            string sqlText,
            DbParameterDataList parameterData,
            Action<DataTable> readerAction)
        {
            this.Open();
            try
            {
                using (var dataSet = new DataSet())
                using (var dataAdapter = this.dataAdapterFactory())
                using (TCommand command = this.commandFactory(sqlText, this.Connection))
                {
                    dataAdapter.SelectCommand = command;
                    try
                    {
                        this.AddParameterDataToCommand(dataAdapter.SelectCommand, parameterData);
                        dataAdapter.Fill(dataSet);
                        if (dataSet.Tables.Count == 1)
                        {
                            readerAction?.Invoke(dataSet.Tables[0]);
                        }
                    }
                    finally
                    {
                        dataAdapter.SelectCommand = null;
                    }
                }
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// Executes a custom SQL statement which returns a single scalar value.
        /// </summary>
        /// <typeparam name="T">The expected result type.</typeparam>
        /// <param name="sqlText">The SQL statement to execute.</param>
        /// <returns>The resulting scalar value.</returns>
        public T ExecuteScalar<T>(string sqlText)
        {
            return this.ExecuteScalar<T>(sqlText, null);
        }

        /// <summary>
        /// Executes a custom SQL statement with parameters which returns a single scalar value.
        /// </summary>
        /// <typeparam name="T">The expected result type.</typeparam>
        /// <param name="sqlText">The SQL statement to execute.</param>
        /// <param name="parameterData">The parameters with data.</param>
        /// <returns>The resulting scalar value.</returns>
        public T ExecuteScalar<T>(
            string sqlText,
            DbParameterDataList parameterData)
        {
            this.Open();
            try
            {
                using (TCommand command = this.commandFactory(sqlText, this.Connection))
                {
                    this.AddParameterDataToCommand(command, parameterData);
                    var result = command.ExecuteScalar();
                    if (result == null || result == DBNull.Value)
                        return default(T);
                    return (T)result;
                }
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// Gets the id of the last row inserted to the database for
        /// synthetic identifier columns.
        /// </summary>
        /// <returns>The id.</returns>
        /// <remarks>
        /// Use this method only after a successful <see cref="ExecuteNonQuery"/> 
        /// or <see cref="ExecuteScalar{T}"/> invocation using an INSERT statement.
        /// </remarks>
        public long GetLastInsertedId()
        {
            return this.ProviderDataHelper.GetLastInsertedId(this);
        }

        /// <summary>
        /// Maps the database error to an <see cref="DbError"/>.
        /// </summary>
        /// <param name="exception">The exception to inspect.</param>
        /// <returns>The <see cref="DbError"/> value.</returns>
        public DbError MapError(Exception exception)
        {
            return this.errorMapper.MapError(exception);
        }

        /// <summary>
        /// Physically opens the db connection if it is not opened already, 
        /// including transitions from Broken, Closed and Connecting to 
        /// Connection.
        /// </summary>
        /// <remarks>
        /// This method allows nested pairing of calls made to 
        /// <see cref="Open"/> and <see cref="Close"/>. Thus,
        /// the connection will physically be opened only on the first
        /// call the this method and it will be closed when the number
        /// of <see cref="Close"/> calls matches the number of the 
        /// <see cref="Open"/> calls.
        /// </remarks>
        public void Open()
        {
            lock (this.sync)
            {
                this.openCount++;
                if (this.openCount == 1)
                {
                    try
                    {
                        this.Connection.Open();
                    }
                    catch
                    {
                        this.openCount--;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the <see cref="DbConnectionContext"/> instance.
        /// </summary>
        /// <param name="disposing"><True/> is menaged resources are
        /// to be disposed, <false/> otherwise.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (this.connection != null)
                {
                    this.connection.Dispose();
                    this.connection = null;
                }
                this.disposed = true;
            }
        }

        /// <summary>
        /// Passes parameter values to the database <see cref="DbCommand"/>
        /// </summary>
        /// <param name="command">The current command, it must not be null</param>
        /// <param name="parameterData">The parameter data to add to the command</param>
        private void AddParameterDataToCommand(DbCommand command, List<DbParameterData> parameterData)
        {
            if (parameterData != null && parameterData.Count > 0)
            {
                var dbParameters = this.CreateDbParameters(parameterData);
                foreach (TParameter dParameter in dbParameters)
                {
                    command.Parameters.Add(dParameter);
                }
            }
        }

        /// <summary>
        /// Creates a TParameter for use with a TCommand from a Shared Model DbParamterData object
        /// </summary>
        /// <param name="parameterData">The parameter data to add to the command</param>
        /// <returns>A new parameter of the implementing type</returns>
        /// <remarks>
        /// The caller needs to handle disposal via "using" block 
        /// </remarks>
        private TParameter CreateDbParameter(DbParameterData parameterData)
        {
            var dbParameter = this.parameterFactory();
            dbParameter.ParameterName = parameterData.Name;
            this.SetDbParameterValueAndTypeData(dbParameter, parameterData);
            return dbParameter;
        }

        /// <summary>
        /// Crates a list of DB Parameters for use with the command object
        /// </summary>
        /// <param name="parameterData">A list of parameter data to add to the command</param>
        /// <returns>A List of DbParamters</returns>
        /// <remarks>
        /// The caller needs to handle disposal via "using" block 
        /// </remarks>
        private List<TParameter> CreateDbParameters(List<DbParameterData> parameterData)
        {
            var parameters = new List<TParameter>();
            foreach (DbParameterData data in parameterData)
            {
                parameters.Add(this.CreateDbParameter(data));
            }
            return parameters;
        }

        private void SetDbParameterValueAndTypeData(TParameter databaseParameter, DbParameterData parameterData)
        {
            if (parameterData.Value != null)
            {
                databaseParameter.Value = parameterData.Value;
            }
            else
            {
                databaseParameter.Value = DBNull.Value;
            }
            if (parameterData.DataType.HasValue)
            {
                databaseParameter.DbType = parameterData.DataType.Value;
            }

            if (parameterData.DataSize.HasValue)
            {
                databaseParameter.Size = parameterData.DataSize.Value;
            }
        }
        #endregion
    }
}
