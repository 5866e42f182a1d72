// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite, written for this project's
// runs on Linux. The two option enums the callers pass; SQLite needs neither.
namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Result sets are always read-only and buffered here, so every option reads the same way.
    /// </summary>
    [Flags]
    public enum ResultSetOptions
    {
        None = 0,
        Updatable = 1,
        Scrollable = 2
    }

    /// <summary>
    /// A SQLite commit is durable when it returns, which is what Immediate asks for.
    /// </summary>
    public enum CommitMode
    {
        Immediate = 1
    }
}
