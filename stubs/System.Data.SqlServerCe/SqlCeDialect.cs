// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite, written for this project's
// runs on Linux. This file holds what lies between the two engines: the connection-string reading, the
// few SQL Server Compact forms that SQLite lacks, and the SQL functions registered with SQLite.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeDialect
    {
        private static readonly object RegisterLock = new object();
        private static bool _functionsRegistered;

        /// <summary>
        /// SQLite binds registered functions when a connection opens, so this runs before every open.
        /// </summary>
        internal static void RegisterFunctions()
        {
            lock (RegisterLock)
            {
                if (_functionsRegistered)
                {
                    return;
                }
                SqliteFunction.RegisterFunction(typeof(GetDateFunction));
                SqliteFunction.RegisterFunction(typeof(DataLengthFunction));
                SqliteFunction.RegisterFunction(typeof(UpperFunction));
                _functionsRegistered = true;
            }
        }

        #region Connection strings

        /// <summary>
        /// The Data Source part of a SQL Server Compact connection string. Password, max database size
        /// and LCID mean nothing to SQLite and are left out.
        /// </summary>
        internal static string DataSource(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return "";
            }
            foreach (string part in connectionString.Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                string key = part.Substring(0, equals).Trim();
                if (string.Equals(key, "Data Source", StringComparison.OrdinalIgnoreCase))
                {
                    return part.Substring(equals + 1).Trim().Trim('"', '\'');
                }
            }
            return "";
        }

        /// <summary>
        /// The file SQLite opens. The callers build Windows paths with backslashes; with MONO_IOMAP set,
        /// Mono's own file calls read them as '/', and SQLite, which is native, must be handed the same
        /// file.
        /// </summary>
        internal static string NativePath(string dataSource)
        {
            if (Path.DirectorySeparatorChar == '/' && dataSource.IndexOf('\\') >= 0
                && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_IOMAP")))
            {
                return dataSource.Replace('\\', '/');
            }
            return dataSource;
        }

        internal static SqliteConnection OpenNative(string path)
        {
            RegisterFunctions();
            // SQL Server Compact takes no part in an ambient System.Transactions transaction.
            var native = new SqliteConnection("Data Source=" + path + ";Enlist=N");
            native.Open();
            try
            {
                // Several connections (pooled and not) reach the same file: wait for a lock instead of
                // failing at once.
                Execute(native, "PRAGMA busy_timeout = 30000");
            }
            catch
            {
                native.Dispose();
                throw;
            }
            return native;
        }

        internal static void Execute(SqliteConnection native, string sql)
        {
            using (SqliteCommand command = native.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        #endregion

        #region SQL rewriting

        // "DELETE table" and "DELETE table WHERE ..." at the start of a statement.
        private static readonly Regex DeleteWithoutFrom =
            new Regex(@"(^|;)(\s*)DELETE\s+(?!FROM\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex DateDiffCall =
            new Regex(@"\bDATEDIFF\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex ConvertCall =
            new Regex(@"\bCONVERT\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex CreateTable =
            new Regex(@"^\s*CREATE\s+TABLE\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex IdentityColumn =
            new Regex(@"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex TextColumn =
            new Regex(@"\bn(var)?char\b(\s*\(\s*\d+\s*\))?|\bntext\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex TenCharText =
            new Regex(@"^\s*n?varchar\s*\(\s*10\s*\)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Turns the SQL Server Compact forms SQLite lacks into SQLite forms; everything else is left as
        /// written. GETDATE(), DataLength() and UPPER() need no rewriting: they are registered functions.
        /// </summary>
        internal static string Rewrite(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return sql;
            }
            if (CreateTable.IsMatch(sql))
            {
                // SQLite numbers an INTEGER PRIMARY KEY by itself, from 1 up, as IDENTITY(1,1) does;
                // SQL Server Compact compares text without case.
                sql = IdentityColumn.Replace(sql, "INTEGER");
                sql = TextColumn.Replace(sql, "$0 COLLATE NOCASE");
            }
            sql = DeleteWithoutFrom.Replace(sql, "$1$2DELETE FROM ");
            sql = RewriteCalls(sql, DateDiffCall, DateDiff);
            sql = RewriteCalls(sql, ConvertCall, ConvertStyle101);
            return sql;
        }

        /// <summary>
        /// DATEDIFF(s, a, b) and DATEDIFF(d, a, b): the count of second or midnight boundaries between
        /// a and b, as T-SQL counts them. Other date parts are left alone.
        /// </summary>
        private static string DateDiff(List<string> args)
        {
            if (args.Count != 3)
            {
                return null;
            }
            string part = args[0].Trim().ToLowerInvariant();
            string start = args[1].Trim();
            string end = args[2].Trim();
            if (part == "s")
            {
                return string.Format("(CAST(strftime('%s',{1}) AS INTEGER)-CAST(strftime('%s',{0}) AS INTEGER))", start, end);
            }
            if (part == "d")
            {
                return string.Format("CAST(julianday(date({1}))-julianday(date({0})) AS INTEGER)", start, end);
            }
            return null;
        }

        /// <summary>
        /// CONVERT(nvarchar(10), x, 101): the date as mm/dd/yyyy.
        /// </summary>
        private static string ConvertStyle101(List<string> args)
        {
            if (args.Count != 3 || !TenCharText.IsMatch(args[0]) || args[2].Trim() != "101")
            {
                return null;
            }
            return string.Format("strftime('%m/%d/%Y',{0})", args[1].Trim());
        }

        /// <summary>
        /// Finds each call that <paramref name="call"/> matches (up to its opening parenthesis), splits
        /// its arguments at the top-level commas, and puts in what <paramref name="replace"/> returns
        /// (null leaves the call as written).
        /// </summary>
        private static string RewriteCalls(string sql, Regex call, Func<List<string>, string> replace)
        {
            var result = new StringBuilder();
            int position = 0;
            Match match = call.Match(sql, position);
            while (match.Success)
            {
                int open = match.Index + match.Length - 1;
                List<string> args;
                int close = SplitArguments(sql, open, out args);
                string replacement = close < 0 ? null : replace(args);
                if (replacement == null)
                {
                    result.Append(sql, position, open + 1 - position);
                    position = open + 1;
                }
                else
                {
                    result.Append(sql, position, match.Index - position);
                    result.Append(replacement);
                    position = close + 1;
                }
                match = call.Match(sql, position);
            }
            result.Append(sql, position, sql.Length - position);
            return result.ToString();
        }

        /// <summary>
        /// Returns the index of the parenthesis that closes the one at <paramref name="open"/>, or -1.
        /// Quoted text is skipped.
        /// </summary>
        private static int SplitArguments(string sql, int open, out List<string> args)
        {
            args = new List<string>();
            int depth = 0;
            int start = open + 1;
            for (int i = open; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    int endQuote = sql.IndexOf('\'', i + 1);
                    if (endQuote < 0)
                    {
                        return -1;
                    }
                    i = endQuote;
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        args.Add(sql.Substring(start, i - start));
                        return i;
                    }
                }
                else if (c == ',' && depth == 1)
                {
                    args.Add(sql.Substring(start, i - start));
                    start = i + 1;
                }
            }
            return -1;
        }

        #endregion

        #region Functions registered with SQLite

        /// <summary>
        /// The local time, in the text form the provider writes datetime values in, so that SQLite's
        /// date functions and the result readers take it like any stored date.
        /// </summary>
        [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        private sealed class GetDateFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The length of a blob, NULL for NULL.
        /// </summary>
        [SqliteFunction(Name = "datalength", Arguments = 1, FuncType = FunctionType.Scalar)]
        private sealed class DataLengthFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                byte[] bytes = args[0] as byte[];
                return bytes == null ? (object)DBNull.Value : (long)bytes.Length;
            }
        }

        /// <summary>
        /// SQLite's own UPPER changes ASCII letters only; the callers upper-case the other side of the
        /// comparison with .NET, so accented letters must go the same way.
        /// </summary>
        [SqliteFunction(Name = "upper", Arguments = 1, FuncType = FunctionType.Scalar)]
        private sealed class UpperFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                string text = args[0] as string;
                if (text != null)
                {
                    return text.ToUpper(CultureInfo.CurrentCulture);
                }
                return args[0] ?? DBNull.Value;
            }
        }

        #endregion
    }
}
