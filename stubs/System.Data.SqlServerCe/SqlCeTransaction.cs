// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite, written for this project's
// runs on Linux. A transaction reaches SQLite only once a command enlisted in it runs (see
// SqlCeConnection); until then Commit and Rollback have nothing to do.
namespace System.Data.SqlServerCe
{
    public sealed class SqlCeTransaction
    {
        internal SqlCeTransaction(SqlCeConnection connection)
        {
            Connection = connection;
        }

        internal SqlCeConnection Connection { get; private set; }

        internal bool IsCompleted { get; set; }

        public void Commit(CommitMode mode)
        {
            Connection.EndTransaction(this, true);
        }

        public void Rollback()
        {
            Connection.EndTransaction(this, false);
        }
    }
}
