// Stand-in for SQL Server Compact (System.Data.SqlServerCe) over SQLite, written for this project's
// runs on Linux. A result set is read whole when the command runs and the SQLite statement is then
// released, so a result set the caller never closes holds no lock. Values come back as SQL Server
// Compact gives them: Int32 for int columns and counts, Guid, DateTime, byte[], DBNull for NULL.
using System.Collections.Generic;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeDataReader
    {
        private readonly string[] _names;
        private List<object[]> _rows;
        private int _position = -1;

        internal SqlCeDataReader(SqliteDataReader reader)
        {
            _names = new string[reader.FieldCount];
            for (int i = 0; i < _names.Length; i++)
            {
                _names[i] = reader.GetName(i);
            }
            _rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[_names.Length];
                for (int i = 0; i < row.Length; i++)
                {
                    object value = reader.GetValue(i);
                    // SQLite integers are 64-bit; SQL Server Compact gives int columns and COUNT as Int32.
                    if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
                    {
                        value = (int)(long)value;
                    }
                    row[i] = value ?? DBNull.Value;
                }
                _rows.Add(row);
            }
        }

        public bool HasRows
        {
            get { return Rows.Count > 0; }
        }

        public object this[int ordinal]
        {
            get
            {
                object[] row = CurrentRow;
                if (ordinal < 0 || ordinal >= row.Length)
                {
                    throw new IndexOutOfRangeException(ordinal.ToString(CultureInfo.InvariantCulture));
                }
                return row[ordinal];
            }
        }

        public object this[string name]
        {
            get { return this[GetOrdinal(name)]; }
        }

        public bool Read()
        {
            List<object[]> rows = Rows;
            if (_position < rows.Count)
            {
                _position++;
            }
            return _position < rows.Count;
        }

        /// <summary>
        /// Column names are matched without regard to case.
        /// </summary>
        public int GetOrdinal(string name)
        {
            for (int i = 0; i < _names.Length; i++)
            {
                if (string.Equals(_names[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException(name);
        }

        public string GetString(int ordinal)
        {
            return (string)this[ordinal];
        }

        public int GetInt32(int ordinal)
        {
            object value = this[ordinal];
            if (value is int)
            {
                return (int)value;
            }
            if (value is DBNull)
            {
                throw new InvalidCastException("The value is NULL.");
            }
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public Guid GetGuid(int ordinal)
        {
            object value = this[ordinal];
            if (value is string)
            {
                return new Guid((string)value);
            }
            if (value is byte[] && ((byte[])value).Length == 16)
            {
                return new Guid((byte[])value);
            }
            return (Guid)value;
        }

        public DateTime GetDateTime(int ordinal)
        {
            object value = this[ordinal];
            if (value is string)
            {
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            }
            return (DateTime)value;
        }

        public void Close()
        {
            _rows = null;
        }

        internal void MoveBeforeFirst()
        {
            _position = -1;
        }

        private List<object[]> Rows
        {
            get
            {
                if (_rows == null)
                {
                    throw new InvalidOperationException("The reader is closed.");
                }
                return _rows;
            }
        }

        private object[] CurrentRow
        {
            get
            {
                List<object[]> rows = Rows;
                if (_position < 0 || _position >= rows.Count)
                {
                    throw new InvalidOperationException("No data exists for the row/column.");
                }
                return rows[_position];
            }
        }
    }

    public sealed class SqlCeResultSet : SqlCeDataReader
    {
        internal SqlCeResultSet(SqliteDataReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// Moves to the first row; false when there is none.
        /// </summary>
        public bool ReadFirst()
        {
            MoveBeforeFirst();
            return Read();
        }
    }
}
