// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite, written for this project's
// runs on Linux. A connection opens the Data Source file with SQLite (Debian's Mono.Data.Sqlite), runs
// the commands of all threads that share it one at a time, and starts a SQLite transaction only when a
// command enlisted in a SqlCeTransaction first runs, so that commands with no transaction autocommit.
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        private readonly object _sync = new object();
        private string _connectionString;
        private SqliteConnection _native;

        /// <summary>
        /// The SqlCeTransaction that issued the pending SQLite BEGIN, or null.
        /// </summary>
        private SqlCeTransaction _pending;

        public SqlCeConnection(string connectionString)
        {
            _connectionString = connectionString;
        }

        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                lock (_sync)
                {
                    if (_native != null)
                    {
                        throw new InvalidOperationException("The connection string cannot be changed while the connection is open.");
                    }
                    _connectionString = value;
                }
            }
        }

        /// <summary>
        /// The database file path (the Data Source), as SQL Server Compact gives it.
        /// </summary>
        public string Database
        {
            get { return SqlCeDialect.DataSource(_connectionString); }
        }

        public ConnectionState State
        {
            get { return _native != null ? ConnectionState.Open : ConnectionState.Closed; }
        }

        public void Open()
        {
            lock (_sync)
            {
                if (_native != null)
                {
                    throw new InvalidOperationException("The connection is already Open (state=Open).");
                }
                string dataSource = SqlCeDialect.DataSource(_connectionString);
                string path = SqlCeDialect.NativePath(dataSource);
                // SQLite would make a new empty file; SQL Server Compact refuses to open a missing one.
                if (dataSource.Length == 0 || !File.Exists(path))
                {
                    throw new SqlCeException(string.Format(
                        "The database file cannot be found. Check the path to the database. [ Data Source = {0} ]", dataSource));
                }
                try
                {
                    _native = SqlCeDialect.OpenNative(path);
                }
                catch (SqliteException ex)
                {
                    throw new SqlCeException(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// A transaction still pending is rolled back, as SQLite does when its connection closes.
        /// </summary>
        public void Close()
        {
            lock (_sync)
            {
                if (_native == null)
                {
                    return;
                }
                _pending = null;
                SqliteConnection native = _native;
                _native = null;
                native.Dispose();
            }
        }

        public void Dispose()
        {
            Close();
        }

        public SqlCeTransaction BeginTransaction()
        {
            return BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// SQLite transactions are serializable whatever level is asked for. Nothing reaches SQLite
        /// until a command enlisted in the transaction runs.
        /// </summary>
        public SqlCeTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            lock (_sync)
            {
                if (_native == null)
                {
                    throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is Closed.");
                }
                return new SqlCeTransaction(this);
            }
        }

        /// <summary>
        /// Runs one command's work on the SQLite connection while holding it, first issuing BEGIN if
        /// the command is enlisted and no SQLite transaction is pending yet. A command that runs while
        /// a SQLite transaction is pending becomes part of it: SQLite has one transaction a connection.
        /// </summary>
        internal T Run<T>(SqlCeTransaction transaction, Func<SqliteConnection, T> work)
        {
            lock (_sync)
            {
                if (_native == null)
                {
                    throw new InvalidOperationException("The command requires an open and available Connection. The connection's current state is Closed.");
                }
                try
                {
                    if (transaction != null)
                    {
                        if (transaction.Connection != this || transaction.IsCompleted)
                        {
                            throw new InvalidOperationException("The transaction is either not associated with the current connection or has been completed.");
                        }
                        if (_pending == null)
                        {
                            // IMMEDIATE takes the write lock now (waiting out the busy timeout), so two
                            // connections cannot deadlock upgrading their read locks later.
                            SqlCeDialect.Execute(_native, "BEGIN IMMEDIATE");
                            _pending = transaction;
                        }
                    }
                    return work(_native);
                }
                catch (SqliteException ex)
                {
                    throw new SqlCeException(ex.Message, ex);
                }
            }
        }

        internal void EndTransaction(SqlCeTransaction transaction, bool commit)
        {
            lock (_sync)
            {
                if (transaction.IsCompleted)
                {
                    throw new InvalidOperationException("This SqlCeTransaction has completed; it is no longer usable.");
                }
                if (_pending == transaction && _native != null)
                {
                    if (commit)
                    {
                        try
                        {
                            SqlCeDialect.Execute(_native, "COMMIT");
                        }
                        catch (SqliteException ex)
                        {
                            // The transaction is still pending (e.g. busy): Rollback may follow.
                            throw new SqlCeException(ex.Message, ex);
                        }
                    }
                    else
                    {
                        try
                        {
                            SqlCeDialect.Execute(_native, "ROLLBACK");
                        }
                        catch (SqliteException)
                        {
                            // SQLite had already rolled it back after an error.
                        }
                    }
                    _pending = null;
                }
                transaction.IsCompleted = true;
            }
        }
    }
}
