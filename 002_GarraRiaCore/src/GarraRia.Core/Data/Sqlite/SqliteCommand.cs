/*
 * Runs SQL text on a SqliteConnection through the native SQLite API, behind the ADO.NET DbCommand
 * surface. Statements pins a byte copy of CommandText and prepares one statement at a time,
 * yielding each handle. Both execute paths call Bind on that handle, step it, and finalize it
 * unless it was handed to a reader. ExecuteNonQuery runs every statement and totals the rows
 * changed. ExecuteDbDataReader runs statements without result columns to completion and returns a
 * SqliteDataReader over the first one that has columns. The connection must be open before any
 * execute call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace GarraRia.Core.Data.Sqlite
{
    public sealed class SqliteCommand : System.Data.Common.DbCommand
    {
        public override int CommandTimeout { get; set; } = 30;
        public override System.Data.CommandType CommandType { get; set; } = System.Data.CommandType.Text;
        public override string CommandText { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override System.Data.UpdateRowSource UpdatedRowSource { get; set; }

        public SqliteConnection Connection { get; set; }
        /// <summary>
        /// The base-class setter casts, so assigning a connection of another type throws
        /// InvalidCastException.
        /// </summary>
        protected override System.Data.Common.DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (SqliteConnection)value; }
        }

        private readonly SqliteParameterCollection _parameters = new SqliteParameterCollection();
        protected override System.Data.Common.DbParameterCollection DbParameterCollection { get { return _parameters; } }
        protected override System.Data.Common.DbTransaction DbTransaction { get; set; }

        public SqliteCommand() { }
        public SqliteCommand(string sql, SqliteConnection connection) { CommandText = sql; Connection = connection; }

        /// <summary>
        /// sqlite3_interrupt acts on the whole connection, so any step running on it, not only this
        /// command's, ends with an interrupt result code.
        /// </summary>
        public override void Cancel()
        {
            if (Connection != null && Connection.Handle != IntPtr.Zero)
                SqliteNative.sqlite3_interrupt(Connection.Handle);
        }

        /// <summary>
        /// Nothing to do here, because every execute call prepares the statements afresh from
        /// CommandText.
        /// </summary>
        public override void Prepare() { }

        protected override System.Data.Common.DbParameter CreateDbParameter() { return new SqliteParameter(); }

        /// <summary>Prepares the statements in CommandText one after another. The caller
        /// finalizes each as soon as it has run.</summary>
        private IEnumerable<IntPtr> Statements()
        {
            if (Connection == null || Connection.State != System.Data.ConnectionState.Open)
                throw new InvalidOperationException("Connection is not open.");

            IntPtr db = Connection.Handle;
            byte[] sql = SqliteNative.Utf8Z(CommandText);
            // Pinning keeps the array at one address while native code reads it and while tail
            // pointers are turned back into offsets, including across each yield.
            GCHandle pin = GCHandle.Alloc(sql, GCHandleType.Pinned);
            try
            {
                IntPtr start = pin.AddrOfPinnedObject(), tail;
                int offset = 0;
                // The final byte of the array is not treated as SQL, so the loop ends once only
                // that byte remains.
                while (offset < sql.Length - 1)
                {
                    IntPtr stmt;
                    int rc = SqliteNative.sqlite3_prepare_v2(db, start + offset, sql.Length - offset, out stmt, out tail);
                    SqliteException.Check(db, rc);
                    // tail points just past the statement that was prepared; for "SELECT 1; SELECT
                    // 2" the first pass gives offset 9, and the next prepare starts at " SELECT
                    // 2".
                    offset = (int)(tail.ToInt64() - start.ToInt64());
                    if (stmt != IntPtr.Zero) yield return stmt;      // ";;" and trailing comments leave none
                }
            }
            finally { pin.Free(); }
        }

        /// <summary>Binds each parameter by name; a name without a prefix is tried
        /// with @, : and $ in turn.</summary>
        private void Bind(IntPtr stmt)
        {
            // A parameter the statement has no slot for gets index 0 and is skipped, so one
            // collection can serve a batch whose statements use different names. Slots with no
            // matching parameter keep SQLite's default of NULL, and a later parameter bound to the
            // same slot replaces an earlier one.
            foreach (SqliteParameter p in _parameters)
            {
                int index = 0;
                string name = p.ParameterName ?? "";
                if (name.Length > 0 && "@:$".IndexOf(name[0]) >= 0)
                {
                    index = SqliteNative.sqlite3_bind_parameter_index(stmt, SqliteNative.Utf8Z(name));
                }
                else
                {
                    // For a parameter named "id" this tries "@id", then ":id", then "$id", and the
                    // first one the statement contains wins.
                    foreach (string prefix in new[] { "@", ":", "$" })
                    {
                        index = SqliteNative.sqlite3_bind_parameter_index(stmt, SqliteNative.Utf8Z(prefix + name));
                        if (index > 0) break;
                    }
                }
                if (index > 0) SqliteException.Check(Connection.Handle, BindValue(stmt, index, p.Value));
            }
        }

        /// <summary>
        /// Maps a .NET value to an SQLite storage class and returns the SQLite result code, which
        /// Bind checks. Strings, dates, GUIDs and the fallback are bound as UTF-16 text, so the
        /// byte length is twice the char count.
        /// </summary>
        private static int BindValue(IntPtr stmt, int i, object v)
        {
            if (v == null || v is DBNull) return SqliteNative.sqlite3_bind_null(stmt, i);
            if (v is string s) return SqliteNative.sqlite3_bind_text16(stmt, i, s, s.Length * 2, SqliteNative.Transient);
            if (v is bool b) return SqliteNative.sqlite3_bind_int64(stmt, i, b ? 1 : 0);
            if (v is DateTime dt)
            {
                string ds = dt.ToString(SqliteConnection.DateTimeFormat, CultureInfo.InvariantCulture);
                return SqliteNative.sqlite3_bind_text16(stmt, i, ds, ds.Length * 2, SqliteNative.Transient);
            }
            if (v is byte[] bytes) return SqliteNative.sqlite3_bind_blob(stmt, i, bytes, bytes.Length, SqliteNative.Transient);
            if (v is double d) return SqliteNative.sqlite3_bind_double(stmt, i, d);
            // float is widened to double, so 0.1f is stored as about 0.100000001490116.
            if (v is float f) return SqliteNative.sqlite3_bind_double(stmt, i, f);
            // Decimals are stored as whole cents from SqliteConnection.ToCents, and the reader
            // divides MONEY columns by 100 to turn them back.
            if (v is decimal dec) return SqliteNative.sqlite3_bind_int64(stmt, i, SqliteConnection.ToCents(dec));
            if (v is Enum e) return SqliteNative.sqlite3_bind_int64(stmt, i, Convert.ToInt64(e, CultureInfo.InvariantCulture));
            // A ulong above long.MaxValue makes Convert.ToInt64 throw OverflowException.
            if (v is sbyte || v is byte || v is short || v is ushort || v is int || v is uint || v is long || v is ulong)
                return SqliteNative.sqlite3_bind_int64(stmt, i, Convert.ToInt64(v, CultureInfo.InvariantCulture));
            if (v is Guid g) { string gs = g.ToString("N"); return SqliteNative.sqlite3_bind_text16(stmt, i, gs, gs.Length * 2, SqliteNative.Transient); }
            string t = Convert.ToString(v, CultureInfo.InvariantCulture);
            return SqliteNative.sqlite3_bind_text16(stmt, i, t, t.Length * 2, SqliteNative.Transient);
        }

        public override int ExecuteNonQuery()
        {
            int rows = 0;
            foreach (IntPtr stmt in Statements())
            {
                try
                {
                    Bind(stmt);
                    // Comparing the running total before and after stepping tells whether this
                    // statement changed any rows. In "UPDATE t SET x = 1; SELECT * FROM t" with
                    // three matched rows, the UPDATE adds 3 and the SELECT adds nothing.
                    int before = SqliteNative.sqlite3_total_changes(Connection.Handle);
                    // Result rows are stepped through and thrown away; the loop stops on the first
                    // code that is not a row.
                    int rc; do { rc = SqliteNative.sqlite3_step(stmt); } while (rc == SqliteNative.ROW);
                    SqliteException.Check(Connection.Handle, rc);
                    // sqlite3_changes still holds the last INSERT/UPDATE/DELETE's count after a query or schema statement.
                    if (SqliteNative.sqlite3_total_changes(Connection.Handle) != before) rows += SqliteNative.sqlite3_changes(Connection.Handle);
                }
                finally { SqliteNative.sqlite3_finalize(stmt); }
            }
            return rows;
        }

        public override object ExecuteScalar()
        {
            // Disposing the reader finalizes its statement. The result is null when there is no
            // row or no column, and DBNull.Value when the first value is NULL.
            using (System.Data.Common.DbDataReader reader = ExecuteDbDataReader(System.Data.CommandBehavior.Default))
                return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
        }

        protected override System.Data.Common.DbDataReader ExecuteDbDataReader(System.Data.CommandBehavior behavior)
        {
            foreach (IntPtr stmt in Statements())
            {
                // Tracks whether the statement now belongs to the returned reader, which then
                // finalizes it on Close.
                bool handed = false;
                try
                {
                    Bind(stmt);
                    if (SqliteNative.sqlite3_column_count(stmt) == 0)  // not SELECT/RETURNING
                    {
                        int rc; do { rc = SqliteNative.sqlite3_step(stmt); } while (rc == SqliteNative.ROW);
                        SqliteException.Check(Connection.Handle, rc);
                        continue;
                    }
                    handed = true;
                    // Returning leaves the foreach, which disposes the Statements iterator and
                    // unpins the SQL, so statements after this one are never prepared or run.
                    return new SqliteDataReader(Connection, stmt, (behavior & System.Data.CommandBehavior.CloseConnection) != 0);
                }
                finally
                {
                    if (!handed) SqliteNative.sqlite3_finalize(stmt);
                }
            }
            // No result-producing statement: an empty reader.
            return new SqliteDataReader(Connection, IntPtr.Zero, (behavior & System.Data.CommandBehavior.CloseConnection) != 0);
        }
    }
}
