/*
 * Reads the rows of one prepared statement that it owns and finalizes on Close, converting each
 * column to a .NET type. The constructor steps once to learn HasRows and keeps that row for the
 * first Read. A column's type comes from its declared SQL type, or, for expression columns, from
 * the storage class of the row current at the first lookup, and it is cached in _types. GetValue
 * turns the native value into that type. Most typed getters convert GetValue's result, while
 * GetString, GetBytes and GetChars read raw text or bytes.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;

namespace GarraRia.Core.Data.Sqlite
{
    public sealed class SqliteDataReader : DbDataReader
    {
        private readonly SqliteConnection _connection;
        private readonly bool _closeConnection;
        private IntPtr _stmt;
        private bool _pendingRow;       // one row already stepped by the constructor
        private readonly bool _hasRows;
        /// <summary>
        /// Filled lazily per column by GetFieldType, so a column's type is fixed by the first call
        /// and is not revisited for later rows.
        /// </summary>
        private System.Type[] _types;

        /// <summary>
        /// Tried by ParseExact; each "FFFFFFF" accepts zero to seven fraction digits, and the last
        /// form also accepts a trailing offset or Z.
        /// </summary>
        static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFFK",
        };

        internal SqliteDataReader(SqliteConnection connection, IntPtr stmt, bool closeConnection)
        {
            _connection = connection;
            _stmt = stmt;
            _closeConnection = closeConnection;

            // A zero handle makes an empty reader that is closed, with no rows and no fields.
            if (stmt != IntPtr.Zero)
            {
                int rc = SqliteNative.sqlite3_step(stmt);
                // On a step error the statement is finalized and the handle cleared before Check
                // runs, so the statement is released even if Check throws.
                if (rc != SqliteNative.ROW && rc != SqliteNative.DONE)
                {
                    SqliteNative.sqlite3_finalize(stmt);
                    _stmt = IntPtr.Zero;
                    SqliteException.Check(connection.Handle, rc);
                }
                _pendingRow = _hasRows = rc == SqliteNative.ROW;
            }
        }

        public override int Depth { get { return 0; } }
        public override int FieldCount { get { return _stmt == IntPtr.Zero ? 0 : SqliteNative.sqlite3_column_count(_stmt); } }
        public override bool HasRows { get { return _hasRows; } }
        public override bool IsClosed { get { return _stmt == IntPtr.Zero; } }
        public override int RecordsAffected { get { return -1; } }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        public override bool Read()
        {
            if (_stmt == IntPtr.Zero) return false;
            // Hands out the row the constructor already stepped, without stepping again.
            if (_pendingRow) { _pendingRow = false; return true; }
            int rc = SqliteNative.sqlite3_step(_stmt);
            if (rc == SqliteNative.ROW) return true;
            SqliteException.Check(_connection.Handle, rc);
            return false;
        }

        public override bool NextResult() { return false; }

        /// <summary>
        /// Closing twice finalizes the statement only once, but with CloseConnection set it calls
        /// Close on the connection again each time.
        /// </summary>
        public override void Close()
        {
            if (_stmt != IntPtr.Zero)
            {
                SqliteNative.sqlite3_finalize(_stmt);
                _stmt = IntPtr.Zero;
            }
            if (_closeConnection) _connection.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        public override string GetName(int ordinal) { return SqliteNative.Uni(SqliteNative.sqlite3_column_name16(_stmt, ordinal)); }
        public override int GetOrdinal(string name)
        {
            // A case-insensitive linear search: the first of several duplicate names wins, and a
            // missing name throws IndexOutOfRangeException.
            for (int i = 0; i < FieldCount; i++)
                if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException(name);
        }
        /// <summary>
        /// Falls back to the .NET type's name, so a COUNT(*) column reports "Int64".
        /// </summary>
        public override string GetDataTypeName(int ordinal) { return SqliteNative.Uni(SqliteNative.sqlite3_column_decltype16(_stmt, ordinal)) ?? GetFieldType(ordinal).Name; }

        public override System.Type GetFieldType(int ordinal)
        {
            if (_types == null) _types = new System.Type[FieldCount];
            return _types[ordinal] ?? (_types[ordinal] = ResolveType(ordinal));
        }

        /// <summary>
        /// The checks run in order and the first match wins, so a declaration containing both BOOL
        /// and INT resolves to bool. "DATETIME" and "TIMESTAMP" give DateTime, "VARCHAR(20)" gives
        /// string, and an unmatched name such as "NUMERIC" also gives string.
        /// </summary>
        private System.Type ResolveType(int i)
        {
            string decl = (SqliteNative.Uni(SqliteNative.sqlite3_column_decltype16(_stmt, i)) ?? "").ToUpperInvariant();
            if (decl.Length == 0)                            // expression column ("SELECT COUNT(*)")
            {
                switch (SqliteNative.sqlite3_column_type(_stmt, i))
                {
                    case SqliteNative.TEXT: return typeof(string);
                    case SqliteNative.BLOB: return typeof(byte[]);
                    case SqliteNative.INTEGER: return typeof(long);
                    case SqliteNative.NULL: return typeof(object);  // no value to type it by: each row gives its own
                    default: return typeof(double);
                }
            }
            if (decl.Contains("BOOL")) return typeof(bool);
            if (decl.Contains("DATE") || decl.Contains("TIME")) return typeof(DateTime);
            if (decl.Contains("MONEY")) return typeof(decimal);
            if (decl.Contains("INT")) return typeof(long);
            if (decl.Contains("CHAR") || decl.Contains("TEXT") || decl.Contains("CLOB")) return typeof(string);
            if (decl.Contains("REAL") || decl.Contains("FLOA") || decl.Contains("DOUB")) return typeof(double);
            if (decl.Contains("BLOB")) return typeof(byte[]);
            return typeof(string);
        }

        public override bool IsDBNull(int ordinal) { return SqliteNative.sqlite3_column_type(_stmt, ordinal) == SqliteNative.NULL; }

        public override object GetValue(int ordinal)
        {
            // NULL is checked by storage class first, so it yields DBNull.Value whatever the
            // column's resolved type.
            int type = SqliteNative.sqlite3_column_type(_stmt, ordinal);
            if (type == SqliteNative.NULL) return DBNull.Value;

            System.Type t = GetFieldType(ordinal);
            if (t == typeof(string)) return ReadText(ordinal);
            if (t == typeof(byte[])) return ReadBlob(ordinal);
            // A stored integer of 86400, for example, becomes 1970-01-02 00:00:00.
            if (t == typeof(DateTime))
                // Text is parsed; any other value is read as seconds since 1970-01-01.
                return type == SqliteNative.TEXT
                    ? DateTime.ParseExact(ReadText(ordinal), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None)
                    : new DateTime(1970, 1, 1).AddSeconds(SqliteNative.sqlite3_column_double(_stmt, ordinal));

            // Text and blob storage both come out as a string here; a blob is read as bytes only
            // on the object path below.
            object native = type == SqliteNative.INTEGER ? SqliteNative.sqlite3_column_int64(_stmt, ordinal)
                          : type == SqliteNative.FLOAT ? (object)SqliteNative.sqlite3_column_double(_stmt, ordinal)
                          : ReadText(ordinal);
            if (t == typeof(object)) return type == SqliteNative.BLOB ? ReadBlob(ordinal) : native;
            if (t == typeof(bool))
            {
                string s = native as string;
                // Text counts as true only for "1" or "true" in any case, so "yes" is false;
                // numbers are true when not zero.
                return s != null ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)
                                 : Convert.ToDouble(native) != 0;
            }
            // Integers are cents, so 1999 becomes 19.99. Text or real values are divided by 100 as
            // well, so "12.5" gives 0.125, which rounds away from zero to 0.13.
            if (t == typeof(decimal)) return Math.Round((native is long cents ? cents : Convert.ToDecimal(native, CultureInfo.InvariantCulture)) / 100m, 2, MidpointRounding.AwayFromZero);
            // Convert.ToInt64 rounds a double half to even, so 2.5 reads as 2, and non-numeric
            // text throws FormatException.
            if (t == typeof(long)) return Convert.ToInt64(native, CultureInfo.InvariantCulture);
            // Rounding to ten decimals turns 0.30000000000000004 into 0.3.
            return Math.Round(Convert.ToDouble(native, CultureInfo.InvariantCulture), 10);   // kill REAL noise
        }

        private string ReadText(int i)
        {
            // sqlite3_column_bytes16 returns a byte count, halved here to get chars. It is called
            // after column_text16 so it measures the UTF-16 form. Non-text storage is converted by
            // SQLite, so an integer 42 reads as "42".
            IntPtr p = SqliteNative.sqlite3_column_text16(_stmt, i);
            return p == IntPtr.Zero ? "" : Marshal.PtrToStringUni(p, SqliteNative.sqlite3_column_bytes16(_stmt, i) / 2);
        }

        private byte[] ReadBlob(int i)
        {
            IntPtr p = SqliteNative.sqlite3_column_blob(_stmt, i);
            // For a zero-length blob the copy is skipped, so the pointer is never read.
            var bytes = new byte[SqliteNative.sqlite3_column_bytes(_stmt, i)];
            if (bytes.Length > 0) Marshal.Copy(p, bytes, 0, bytes.Length);
            return bytes;
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        /// <summary>
        /// These convert GetValue's result, so they follow the resolved column type. GetBoolean on
        /// a long column gives true for any nonzero value, and GetDateTime throws
        /// InvalidCastException unless the column resolved to DateTime.
        /// </summary>
        public override bool     GetBoolean(int ordinal)   { return Convert.ToBoolean(GetValue(ordinal)); }
        public override byte     GetByte(int ordinal)      { return Convert.ToByte(GetValue(ordinal)); }
        public override char     GetChar(int ordinal)      { return Convert.ToChar(GetValue(ordinal)); }
        public override DateTime GetDateTime(int ordinal)  { return (DateTime)GetValue(ordinal); }
        public override decimal  GetDecimal(int ordinal)   { return Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override double   GetDouble(int ordinal)    { return Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override float    GetFloat(int ordinal)     { return Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Parses the raw text, which accepts the 32-digit "N" form that the command's binder
        /// writes.
        /// </summary>
        public override Guid     GetGuid(int ordinal)      { return Guid.Parse(GetString(ordinal)); }
        public override short    GetInt16(int ordinal)     { return Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override int      GetInt32(int ordinal)     { return Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override long     GetInt64(int ordinal)     { return Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads the stored text directly and skips type conversion, so a MONEY column holding 1999
        /// gives "1999", not "19.99".
        /// </summary>
        public override string   GetString(int ordinal)    { return ReadText(ordinal); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            // The whole blob is copied on every call, and a null buffer asks only for the total
            // length.
            byte[] data = ReadBlob(ordinal);
            if (buffer == null) return data.Length;
            // Copies at most what remains after dataOffset. With 10 bytes, dataOffset 8 and length
            // 5, n is 2; an offset past the end gives 0.
            int n = (int)Math.Max(0L, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string s = ReadText(ordinal);
            if (buffer == null) return s.Length;
            int n = (int)Math.Max(0L, Math.Min(length, s.Length - dataOffset));
            s.CopyTo((int)dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

        /// <summary>
        /// Only the name, ordinal and .NET type are reported for each column.
        /// </summary>
        public override DataTable GetSchemaTable()
        {
            var table = new DataTable("SchemaTable");
            table.Columns.Add("ColumnName", typeof(string));
            table.Columns.Add("ColumnOrdinal", typeof(int));
            table.Columns.Add("DataType", typeof(System.Type));
            for (int i = 0; i < FieldCount; i++)
                table.Rows.Add(GetName(i), i, GetFieldType(i));
            return table;
        }
    }
}
