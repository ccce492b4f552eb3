using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;

namespace GarraRia.Core.Data.Sqlite
{
    /// <summary>
    /// A minimal ADO.NET connection over the native SQLite engine. Dapper
    /// drives every query in this client and talks only to the Db* base types.
    /// </summary>
    public sealed class SqliteConnection : DbConnection
    {
        // Storage format for dates. SQLite has no datetime type; this form
        // sorts and compares correctly as text.
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private const int OpenReadOnly = 1;
        private const int OpenReadWriteCreate = 6;
        private const int OpenFullMutex = 0x10000;

        private string _connectionString;
        private ConnectionState _state = ConnectionState.Closed;
        private string _dataSource;
        private bool _readOnly;

        /// <summary>
        /// SQL expression for the sum of a column holding cents, in currency
        /// units; zero when there are no rows.
        /// </summary>
        public static string SumMoney(string column) => $"(COALESCE(SUM({column}), 0) / 100.0)";

        /// <summary>
        /// Values are rounded half away from zero, so 12.345 becomes 1235 and -0.005 becomes -1.
        /// Amounts beyond the long range throw OverflowException.
        /// </summary>
        public static long ToCents(decimal amount) =>
            (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
        private int _busyTimeout = 5000;
        private bool _foreignKeys = true;

        public SqliteConnection() { }
        public SqliteConnection(string connectionString) => ConnectionString = connectionString;

        // ----------------------------------------------------------------
        // Connection string - "Key=Value;" pairs:
        //   Data Source=path
        //   Read Only=True
        //   Busy Timeout=5000      ms of lock contention before a prepare fails
        //   Foreign Keys=True      PRAGMA foreign_keys afterwards. Off by
        //                          default in SQLite for historical reasons.
        // ----------------------------------------------------------------
        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                // Settings take effect only at Open, so changing them on an open connection is
                // refused.
                if (_state != ConnectionState.Closed)
                    throw new InvalidOperationException("Connection is open.");
                _connectionString = value ?? "";

                // Keys ignore case and spaces. Values split at the first '=', so they may contain
                // '='. Entries without '=' and unknown keys are skipped, and a later duplicate
                // wins. Bad bool or int values throw.
                foreach (var pair in _connectionString.Split(';'))
                {
                    var kv = pair.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    switch (kv[0].Trim().ToLowerInvariant().Replace(" ", ""))
                    {
                        case "datasource":
                        case "filename":
                            _dataSource = kv[1].Trim();
                            break;
                        case "readonly":
                            _readOnly = bool.Parse(kv[1].Trim());
                            break;
                        case "busytimeout":
                            _busyTimeout = int.Parse(kv[1].Trim(), CultureInfo.InvariantCulture);
                            break;
                        case "foreignkeys":
                            _foreignKeys = bool.Parse(kv[1].Trim());
                            break;
                    }
                }
            }
        }

        public override string Database => "main";
        public override string DataSource => _dataSource;
        // Version of the loaded native library.
        public override string ServerVersion => Marshal.PtrToStringAnsi(SqliteNative.sqlite3_libversion());
        public override ConnectionState State => _state;

        internal IntPtr Handle { get; private set; }
        internal SqliteTransaction CurrentTransaction { get; set; }

        // ----------------------------------------------------------------
        // Open / Close
        // ----------------------------------------------------------------
        public override void Open()
        {
            if (_state == ConnectionState.Open) return;
            SqliteNative.EnsureLoaded();
            int flags = (_readOnly ? OpenReadOnly : OpenReadWriteCreate)
                      | OpenFullMutex;

            int rc;
            IntPtr db;
            rc = SqliteNative.sqlite3_open_v2(SqliteNative.Utf8Z(_dataSource), out db, flags, IntPtr.Zero);

            if (rc != SqliteNative.SQLITE_OK)
            {
                string msg = SqliteNative.ErrorMessage(db, rc);
                // sqlite3_open_v2 can return a handle even when it fails. The message is read from
                // it first, and then it is closed so it does not leak.
                if (db != IntPtr.Zero) SqliteNative.sqlite3_close_v2(db);
                throw new SqliteException($"Cannot open database '{_dataSource}': {msg}", rc);
            }

            Handle = db;
            _state = ConnectionState.Open;

            // Wait for a lock held by another connection or process instead of
            // failing at once.
            SqliteNative.sqlite3_busy_timeout(db, _busyTimeout);
            if (_foreignKeys) Execute("PRAGMA foreign_keys = ON");
        }

        public override void Close()
        {
            if (_state == ConnectionState.Closed) return;
            // This must run while _state is still Open. SqliteTransaction.Dispose rolls back only
            // on an open connection, so an unfinished transaction is rolled back before the handle
            // closes.
            CurrentTransaction?.Dispose();
            SqliteNative.sqlite3_close_v2(Handle);
            Handle = IntPtr.Zero;
            _state = ConnectionState.Closed;
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }

        // ----------------------------------------------------------------
        // Transactions
        // ----------------------------------------------------------------
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Each connection allows only one transaction, tracked in CurrentTransaction until
            // Commit or Rollback clears it.
            if (CurrentTransaction != null)
                throw new InvalidOperationException("SQLite does not support nested transactions.");
            // IMMEDIATE takes the write lock now, so lock waits and busy failures happen here
            // rather than at the first write. The isolationLevel argument is ignored.
            Execute("BEGIN IMMEDIATE");
            return CurrentTransaction = new SqliteTransaction(this);
        }

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        protected override DbCommand CreateDbCommand() => new SqliteCommand { Connection = this };

        // Runs a statement that returns no rows.
        internal void Execute(string sql)
        {
            using var cmd = new SqliteCommand(sql, this);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Copies this database into another using SQLite's backup API. This
        /// is what Database.BackupTo runs - a plain file copy of a live
        /// WAL-mode database would miss whatever is still sitting in the
        /// -wal file.
        /// </summary>
        public void BackupTo(SqliteConnection destination)
        {
            var name = SqliteNative.Utf8Z("main");
            var backup = SqliteNative.sqlite3_backup_init(destination.Handle, name, Handle, name);
            if (backup == IntPtr.Zero)
                SqliteException.Check(destination.Handle, SqliteNative.SQLITE_ERROR);
            // Passing -1 copies every page in one step. Any error from the step is reported by
            // backup_finish.
            SqliteNative.sqlite3_backup_step(backup, -1);
            SqliteException.Check(destination.Handle, SqliteNative.sqlite3_backup_finish(backup));
        }
    }

    public sealed class SqliteTransaction : DbTransaction
    {
        private SqliteConnection _connection;
        internal SqliteTransaction(SqliteConnection connection) => _connection = connection;

        protected override DbConnection DbConnection => _connection;
        public override IsolationLevel IsolationLevel => IsolationLevel.Serializable;

        public override void Commit() => End("COMMIT");
        public override void Rollback() => End("ROLLBACK");

        private void End(string sql)
        {
            if (_connection == null) throw new InvalidOperationException("Transaction already completed.");
            var cn = _connection;
            // A COMMIT that fails (busy, a deferred constraint) leaves SQLite's transaction open, still this one's to roll back.
            if (sql == "COMMIT") cn.Execute(sql);
            // Clearing the owner before ROLLBACK ends this transaction even if ROLLBACK throws. A
            // second Rollback then throws "already completed", and the connection can begin again.
            _connection = null;
            cn.CurrentTransaction = null;
            if (sql != "COMMIT") cn.Execute(sql);
        }

        protected override void Dispose(bool disposing)
        {
            // This rolls back only a transaction that is still pending on an open connection.
            // Disposing after Commit or Rollback does nothing.
            if (disposing && _connection != null && _connection.State == ConnectionState.Open)
                Rollback();
            base.Dispose(disposing);
        }
    }
}
