// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite, written for this project's
// runs on Linux. A command rewrites the few SQL Server Compact forms SQLite lacks (SqlCeDialect), binds
// the parameters its text names, and runs on its connection's SQLite connection.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand
    {
        // Parameter names in the SQL text; quoted text is matched first so that it is skipped.
        private static readonly Regex ParameterToken = new Regex(@"'(?:[^']|'')*'|@\w+", RegexOptions.CultureInvariant);

        private readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();

        public SqlCeCommand()
        {
        }

        public string CommandText { get; set; }

        public SqlCeConnection Connection { get; set; }

        /// <summary>
        /// With no transaction set the command autocommits.
        /// </summary>
        public SqlCeTransaction Transaction { get; set; }

        public SqlCeParameterCollection Parameters
        {
            get { return _parameters; }
        }

        /// <summary>
        /// Returns the number of rows changed.
        /// </summary>
        public int ExecuteNonQuery()
        {
            return Run(native => native.ExecuteNonQuery());
        }

        /// <summary>
        /// The rows are read in full before this returns; the options make no difference.
        /// </summary>
        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            return Run(native =>
            {
                using (SqliteDataReader reader = native.ExecuteReader())
                {
                    return new SqlCeResultSet(reader);
                }
            });
        }

        private T Run<T>(Func<SqliteCommand, T> work)
        {
            if (Connection == null)
            {
                throw new InvalidOperationException("The command has no Connection.");
            }
            string sql = SqlCeDialect.Rewrite(CommandText);
            List<SqliteParameter> bound = Bind(sql);
            return Connection.Run(Transaction, native =>
            {
                using (SqliteCommand command = native.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (SqliteParameter parameter in bound)
                    {
                        command.Parameters.Add(parameter);
                    }
                    return work(command);
                }
            });
        }

        /// <summary>
        /// One SQLite parameter for each name the text uses, from the parameter of that name in any case
        /// and with or without '@'. Parameters the text does not use are left out.
        /// </summary>
        private List<SqliteParameter> Bind(string sql)
        {
            var bound = new List<SqliteParameter>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match token in ParameterToken.Matches(sql ?? ""))
            {
                string name = token.Value;
                if (name[0] != '@' || !seen.Add(name))
                {
                    continue;
                }
                SqlCeParameter parameter = _parameters.Find(name);
                if (parameter == null)
                {
                    throw new SqlCeException(string.Format("A parameter is missing. [ Parameter name = {0} ]", name));
                }
                bound.Add(parameter.ToSqlite(name));
            }
            return bound;
        }
    }
}
