// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite, written for this project's
// runs on Linux. Creating a database makes a new SQLite file; compacting is SQLite's VACUUM. Passwords
// have no SQLite counterpart here (Mono.Data.Sqlite has no encryption), so a compact that only changes
// the password compacts in place.
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Fails when the file already exists, as SQL Server Compact does.
        /// </summary>
        public void CreateDatabase()
        {
            string dataSource = SqlCeDialect.DataSource(_connectionString);
            string path = SqlCeDialect.NativePath(dataSource);
            if (dataSource.Length == 0)
            {
                throw new SqlCeException("The connection string has no Data Source.");
            }
            if (File.Exists(path))
            {
                throw new SqlCeException(string.Format(
                    "File already exists. Try using a different database name. [ File name = {0} ]", dataSource));
            }
            try
            {
                using (SqliteConnection native = SqlCeDialect.OpenNative(path))
                {
                    // Writes the first page, so the file is a complete SQLite database.
                    SqlCeDialect.Execute(native, "PRAGMA user_version = 1");
                }
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Compacts the database in place; the project calls it only to change the password, which
        /// SQLite does not keep.
        /// </summary>
        public void Compact(string connectionString)
        {
            string dataSource = SqlCeDialect.DataSource(_connectionString);
            string path = SqlCeDialect.NativePath(dataSource);
            if (dataSource.Length == 0 || !File.Exists(path))
            {
                throw new SqlCeException(string.Format(
                    "The database file cannot be found. Check the path to the database. [ Data Source = {0} ]", dataSource));
            }
            try
            {
                using (SqliteConnection native = SqlCeDialect.OpenNative(path))
                {
                    SqlCeDialect.Execute(native, "VACUUM");
                }
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        public void Dispose()
        {
        }
    }
}
