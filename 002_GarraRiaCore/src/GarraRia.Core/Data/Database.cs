using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Dapper;
using GarraRia.Core.Data.Sqlite;

namespace GarraRia.Core.Data
{
    public class Database : IDisposable
    {
        // Open handles kept for reuse; any beyond this are closed when returned.
        private const int MaxIdleConnections = 4;

        private readonly Func<DbConnection> _factory;
        private readonly Stack<DbConnection> _idle = new Stack<DbConnection>();
        private bool _disposed;

        static Database()
        {
            // Maps snake_case columns (item_group) to PascalCase properties (ItemGroup)
            // for every generic Dapper query.
            DefaultTypeMap.MatchNamesWithUnderscores = true;
        }

        public Database(Func<DbConnection> connectionFactory)
        {
            _factory = connectionFactory;
        }

        /// <summary>Full path of the database file, when opened from one.</summary>
        public string FilePath { get; private set; }

        /// <summary>Opens (creating if necessary) a Sqlite file and turns on foreign keys and a busy timeout.</summary>
        public static Database ForSqliteFile(string path)
        {
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var cs = "Data Source=" + path + ";Busy Timeout=5000;Foreign Keys=True";

            var db = new Database(() => new SqliteConnection(cs)) { FilePath = path };

            // Write-ahead logging lets readers work while another connection
            // writes. The mode is stored in the file, so every later handle
            // sees it.
            db.Run(cn => cn.Execute("PRAGMA journal_mode = WAL"));

            return db;
        }

        public DbConnection Open()
        {
            var cn = _factory();
            cn.Open();
            return cn;
        }

        // Hands out an idle open handle when one is pooled, otherwise opens a
        // new one.
        private DbConnection Rent()
        {
            lock (_idle)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(Database));
                if (_idle.Count > 0)
                    return _idle.Pop();
            }
            return Open();
        }

        private void Return(DbConnection cn)
        {
            if (cn.State == ConnectionState.Open
                && !(cn is SqliteConnection sqlite && sqlite.CurrentTransaction != null))
            {
                lock (_idle)
                {
                    if (!_disposed && _idle.Count < MaxIdleConnections)
                    {
                        _idle.Push(cn);
                        return;
                    }
                }
            }
            cn.Dispose();
        }

        /// <summary>Closes every idle pooled handle.</summary>
        public void ClearPool()
        {
            lock (_idle)
            {
                while (_idle.Count > 0)
                    _idle.Pop().Dispose();
            }
        }

        public void Dispose()
        {
            lock (_idle) _disposed = true;
            ClearPool();
        }

        public T Run<T>(Func<IDbConnection, T> work)
        {
            var cn = Rent();
            try { return work(cn); }
            finally { Return(cn); }
        }

        public void Run(Action<IDbConnection> work)
        {
            Run<object>(cn => { work(cn); return null; });
        }

        public T InTransaction<T>(Func<IDbConnection, IDbTransaction, T> work)
        {
            var cn = Rent();
            try
            {
                using var tx = cn.BeginTransaction();
                var r = work(cn, tx);
                tx.Commit();
                return r;
            }
            finally { Return(cn); }
        }

        public void InTransaction(Action<IDbConnection, IDbTransaction> work)
        {
            InTransaction<object>((cn, tx) => { work(cn, tx); return null; });
        }

        // ============================================================
        // Versioning and upgrade of a live Sqlite file.
        //
        //   - A schema_migrations table records every applied version, so the
        //     same script never runs twice.
        //   - Each script runs in a transaction, so failure is all-or-nothing.
        //   - Before running any script on an existing file, the file is
        //     copied wholesale via the backup API.
        // ============================================================

        /// <summary>Highest version this build knows about.</summary>
        public int SchemaVersion => LoadScripts().Select(s => s.Version).DefaultIfEmpty(0).Max();

        public static string AppVersion =>
            typeof(Database).Assembly.GetName().Version.ToString(3);

        /// <summary>Creates a brand-new Sqlite file from scratch. Used by first-run setup.</summary>
        public static void CreateFile(string path)
        {
            path = Path.GetFullPath(path);
            foreach (var p in new[] { path, path + "-wal", path + "-shm" })
                if (File.Exists(p)) File.Delete(p);

            using var db = ForSqliteFile(path);
            db.Migrate();
            // Fold the WAL back into the file and compact it, so the file
            // stands on its own without a -wal beside it.
            db.Run(cn => cn.Execute("PRAGMA journal_mode = DELETE"));
            db.Run(cn => cn.Execute("VACUUM"));
        }

        public string DatabaseAppVersion => GetInfo("AppVersion");

        private void EnsureInfoTable()
        {
            Run(cn => cn.Execute(
                "CREATE TABLE IF NOT EXISTS db_info (" +
                "info_key VARCHAR(100) NOT NULL PRIMARY KEY, " +
                "info_value VARCHAR(200))"));
        }

        private string GetInfo(string key)
        {
            EnsureInfoTable();
            return Run(cn => cn.QueryFirstOrDefault<string>(
                "SELECT info_value FROM db_info WHERE info_key = @key", new { key }));
        }

        private static void SetInfo(IDbConnection cn, IDbTransaction tx, string key, string value, bool onlyIfMissing = false)
        {
            var existing = cn.QueryFirstOrDefault<string>(
                "SELECT info_key FROM db_info WHERE info_key = @key", new { key }, tx);
            if (existing == null)
                cn.Execute("INSERT INTO db_info (info_key, info_value) VALUES (@key, @value)",
                    new { key, value }, tx);
            else if (!onlyIfMissing)
                cn.Execute("UPDATE db_info SET info_value = @value WHERE info_key = @key",
                    new { key, value }, tx);
        }

        /// <summary>Applies every script whose version is above what the file already records.</summary>
        /// <param name="backupFolder">Where to take a wholesale copy first. null skips the copy.</param>
        /// <param name="upToVersion">Stop here. Tests use it to build an old-version file to upgrade.</param>
        public string Migrate(string backupFolder = null, int? upToVersion = null)
        {
            Run(cn => cn.Execute(
                "CREATE TABLE IF NOT EXISTS schema_migrations (version INTEGER NOT NULL PRIMARY KEY, " +
                "name VARCHAR(200) NOT NULL, applied_at VARCHAR(30) NOT NULL)"));

            var applied = new HashSet<int>(Run(cn => cn.Query<int>("SELECT version FROM schema_migrations")));

            var scripts = LoadScripts().ToList();
            var dbAppVersion = GetInfo("AppVersion");
            var scriptMax = scripts.Select(s => s.Version).DefaultIfEmpty(0).Max();
            var dbMax = applied.DefaultIfEmpty(0).Max();

            if (dbMax > scriptMax)
                throw new DatabaseTooNewException(dbMax, scriptMax, dbAppVersion);

            var pending = scripts
                .Where(s => !applied.Contains(s.Version) && (upToVersion == null || s.Version <= upToVersion))
                .OrderBy(s => s.Version)
                .ToList();

            string backup = null;
            if (pending.Count > 0 && applied.Count > 0 && backupFolder != null)
            {
                Directory.CreateDirectory(backupFolder);
                var fromApp = dbAppVersion ?? "v" + dbMax;
                backup = Path.Combine(backupFolder,
                    $"elletor_{DateTime.Now:yyyyMMdd_HHmmss}_before-upgrade-{fromApp}-to-{AppVersion}.db");
                BackupTo(backup);
            }

            foreach (var script in pending)
            {
                InTransaction((cn, tx) =>
                {
                    foreach (var stmt in SplitStatements(script.Sql))
                        cn.Execute(stmt, transaction: tx);

                    cn.Execute("INSERT INTO schema_migrations (version, name, applied_at) VALUES (@Version, @Name, @AppliedAt)",
                        new { script.Version, script.Name, AppliedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                        transaction: tx);
                });
            }

            if (dbAppVersion != AppVersion || pending.Count > 0)
            {
                InTransaction((cn, tx) =>
                {
                    // A new file was created by this build; an existing file
                    // without a recorded version is marked "unknown" rather
                    // than stamped with the current build.
                    SetInfo(cn, tx, "CreatedVersion", applied.Count == 0 ? AppVersion : dbAppVersion ?? "unknown", true);
                    SetInfo(cn, tx, "AppVersion", AppVersion);
                    SetInfo(cn, tx, "UpgradedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                });
            }

            return backup;
        }

        // ----------------------------------------------------------------
        // Script discovery: Migrations/Sqlite/001_<name>.sql, numbered, no gaps.
        // ----------------------------------------------------------------

        internal class Script
        {
            public int Version;
            public string Name;
            public string Sql;
        }

        private static IEnumerable<Script> LoadScripts() => LoadAllScripts();

        /// <summary>
        /// All numbered scripts embedded in this assembly, ordered, without gaps.
        /// </summary>
        internal static List<Script> LoadAllScripts()
        {
            var asm = Assembly.GetExecutingAssembly();
            var prefix = typeof(Database).Namespace + ".Migrations.Sqlite.";
            var scripts = new List<Script>();

            foreach (var res in asm.GetManifestResourceNames())
            {
                if (!res.StartsWith(prefix) || !res.EndsWith(".sql")) continue;
                var name = res.Substring(prefix.Length).TrimStart('_');
                var versionStr = new string(name.TakeWhile(char.IsDigit).ToArray());
                var v = int.Parse(versionStr);

                using var r = new StreamReader(asm.GetManifestResourceStream(res));
                scripts.Add(new Script { Version = v, Name = name, Sql = r.ReadToEnd() });
            }

            scripts.Sort((a, b) => a.Version.CompareTo(b.Version));

            for (int i = 0; i < scripts.Count; i++)
                if (scripts[i].Version != i + 1)
                    throw new InvalidOperationException(
                        "Migration scripts must be numbered 1, 2, 3... without gaps or duplicates: " +
                        string.Join(", ", scripts.Select(s => s.Name)));

            return scripts;
        }

        /// <summary>
        /// Splits a script into statements at lines that end in a semicolon.
        /// Lines starting with -- are dropped.
        /// </summary>
        internal static IEnumerable<string> SplitStatements(string sql)
        {
            var lines = sql.Replace("\r\n", "\n")
                .Split('\n')
                .Where(l => !l.TrimStart().StartsWith("--"));

            var current = new StringBuilder();
            foreach (var line in lines)
            {
                current.AppendLine(line);
                if (line.TrimEnd().EndsWith(";"))
                {
                    var stmt = current.ToString().Trim().TrimEnd(';').Trim();
                    if (stmt.Length > 0) yield return stmt;
                    current.Clear();
                }
            }
            var tail = current.ToString().Trim();
            if (tail.Length > 0) yield return tail;
        }

        /// <summary>
        /// Copies the whole database into a new file via SQLite's backup API,
        /// including whatever is still in the WAL.
        /// </summary>
        public void BackupTo(string destinationFile)
        {
            if (File.Exists(destinationFile))
                File.Delete(destinationFile);
            using (var cn = (SqliteConnection)Open())
            using (var target = new SqliteConnection("Data Source=" + destinationFile + ";Foreign Keys=False"))
            {
                target.Open();
                cn.BackupTo(target);
            }
        }

        /// <summary>Restores from a file produced by <see cref="BackupTo"/>, after
        /// confirming it is an ELLETOR Restaurant file and not a newer schema than
        /// this build supports. The caller is responsible for making sure that no
        /// other <see cref="Database"/> instance on the same file is still
        /// open.</summary>
        public void RestoreFrom(string backupFile)
        {
            using (var src = new SqliteConnection("Data Source=" + backupFile + ";Read Only=True;Foreign Keys=False"))
            {
                src.Open();
                // No such table at all here means this is not one of ours.
                if (src.ExecuteScalar<long>(
                        "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'schema_migrations'") == 0)
                    throw new InvalidOperationException("Not an ELLETOR Restaurant backup.");

                var backupVersion = src.Query<int?>("SELECT MAX(version) FROM schema_migrations").FirstOrDefault() ?? 0;
                if (backupVersion > SchemaVersion)
                    throw new DatabaseTooNewException(backupVersion, SchemaVersion);

                ClearPool();
                using (var cn = (SqliteConnection)Open())
                    src.BackupTo(cn);
            }
            Migrate(); // brings a backup from an older version up to the current schema.
        }
    }
}
