// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite, written for this project's
// runs on Linux. Parameters are found by name whatever the case and with or without the leading '@',
// as SQL Server Compact finds them; their values are turned into what SQLite should store.
using System.Collections.Generic;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeParameter
    {
        public SqlCeParameter(string parameterName, SqlDbType dbType)
            : this(parameterName, dbType, 0)
        {
        }

        public SqlCeParameter(string parameterName, SqlDbType dbType, int size)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
            HasType = true;
        }

        internal SqlCeParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public object Value { get; set; }

        internal string ParameterName { get; private set; }

        internal SqlDbType SqlDbType { get; private set; }

        /// <summary>
        /// False for AddWithValue, where the type follows the value.
        /// </summary>
        internal bool HasType { get; private set; }

        /// <summary>
        /// The name without its '@', for lookups that ignore case.
        /// </summary>
        internal static string BareName(string name)
        {
            name = name ?? "";
            return name.StartsWith("@", StringComparison.Ordinal) ? name.Substring(1) : name;
        }

        /// <summary>
        /// The SQLite parameter for this value, under the name the SQL text uses.
        /// </summary>
        internal SqliteParameter ToSqlite(string nameInSql)
        {
            object value = Value;
            if (value == null)
            {
                // SQL Server Compact wants DBNull.Value for NULL; a value never set is missing.
                throw new SqlCeException(string.Format("A parameter is missing. [ Parameter name = {0} ]", nameInSql));
            }
            var parameter = new SqliteParameter(nameInSql);
            if (value is Enum)
            {
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            }
            if (HasType && !(value is DBNull))
            {
                switch (SqlDbType)
                {
                    case SqlDbType.UniqueIdentifier:
                        parameter.DbType = DbType.Guid;
                        if (value is string)
                        {
                            value = new Guid((string)value);
                        }
                        break;
                    case SqlDbType.NChar:
                        // Fixed width in SQL Server Compact, which ignores the trailing blanks when
                        // comparing; SQLite compares them, so they are not stored.
                        parameter.DbType = DbType.String;
                        value = Convert.ToString(value, CultureInfo.InvariantCulture).TrimEnd(' ');
                        break;
                    case SqlDbType.NVarChar:
                        parameter.DbType = DbType.String;
                        value = Convert.ToString(value, CultureInfo.InvariantCulture);
                        break;
                    case SqlDbType.Image:
                        parameter.DbType = DbType.Binary;
                        break;
                    case SqlDbType.DateTime:
                        parameter.DbType = DbType.DateTime;
                        value = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                        break;
                    case SqlDbType.Int:
                        parameter.DbType = DbType.Int32;
                        value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                        break;
                }
            }
            parameter.Value = value;
            return parameter;
        }
    }

    public sealed class SqlCeParameterCollection
    {
        private readonly List<SqlCeParameter> _items = new List<SqlCeParameter>();

        internal SqlCeParameterCollection()
        {
        }

        public SqlCeParameter this[string parameterName]
        {
            get
            {
                SqlCeParameter parameter = Find(parameterName);
                if (parameter == null)
                {
                    throw new IndexOutOfRangeException(string.Format(
                        "An SqlCeParameter with ParameterName '{0}' is not contained by this SqlCeParameterCollection.", parameterName));
                }
                return parameter;
            }
        }

        public SqlCeParameter Add(SqlCeParameter value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            _items.Add(value);
            return value;
        }

        public SqlCeParameter Add(string parameterName, SqlDbType type)
        {
            return Add(new SqlCeParameter(parameterName, type));
        }

        public SqlCeParameter Add(string parameterName, SqlDbType type, int size)
        {
            return Add(new SqlCeParameter(parameterName, type, size));
        }

        public SqlCeParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlCeParameter(parameterName, value));
        }

        public void Clear()
        {
            _items.Clear();
        }

        internal SqlCeParameter Find(string parameterName)
        {
            string bare = SqlCeParameter.BareName(parameterName);
            foreach (SqlCeParameter parameter in _items)
            {
                if (string.Equals(SqlCeParameter.BareName(parameter.ParameterName), bare, StringComparison.OrdinalIgnoreCase))
                {
                    return parameter;
                }
            }
            return null;
        }
    }
}
