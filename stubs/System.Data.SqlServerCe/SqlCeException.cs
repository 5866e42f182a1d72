// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite, written for this project's
// runs on Linux. The provider's exception: SQLite errors and the engine's own refusals come out as this
// type, which the callers catch.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public class SqlCeException : DbException
    {
        internal SqlCeException(string message)
            : base(message)
        {
        }

        internal SqlCeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
