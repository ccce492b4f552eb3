using System;
using System.Configuration;
using System.IO;
using GarraRia.Core.Data;
using GarraRia.Core.Models;
using GarraRia.Core.Services;

namespace GarraRia.Infrastructure
{
    /// <summary>Shared application state: data folder, log, device settings, database services and the signed in user.</summary>
    public static class AppHost
    {
        /// <summary>The database file name inside the data folder.</summary>
        public const string DatabaseFileName = "elletor.restaurant.db";

        /// <summary>
        /// Null until InitializeLocal runs, so DatabaseFile and ImagesDirectory cannot be used
        /// before then: Path.Combine throws on a null path.
        /// </summary>
        public static string DataDirectory { get; private set; }
        public static string DatabaseFile => Path.Combine(DataDirectory, DatabaseFileName);
        public static string ImagesDirectory => Path.Combine(DataDirectory, "images");

        public static RestaurantServices Services { get; private set; }
        public static DeviceSettingsStore Device { get; private set; }

        /// <summary>The signed in account, null until the login completes.</summary>
        public static User CurrentUser { get; set; }

        /// <summary>
        /// These read through Services, so they throw until UseDatabase has run.
        /// </summary>
        public static Merchant Merchant => Services.Settings.Merchant;
        public static StoreSettings Store => Services.Settings.Store;

        /// <summary>Sets up paths, logging and device settings, then opens the local database.</summary>
        public static void Initialize()
        {
            // Order matters: OpenLocalDatabase needs DataDirectory, and UseDatabase needs Device,
            // and both are set by InitializeLocal.
            InitializeLocal();
            UseDatabase(OpenLocalDatabase());
        }

        /// <summary>Only paths, logging and this device's settings - nothing that reads the database.</summary>
        public static void InitializeLocal()
        {
            // A configured folder wins; otherwise the folder under the local application data is used.
            var configured = ConfigurationManager.AppSettings["DataDirectory"];
            var installed = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalmeRo");
            // Environment variables are expanded, so a configured value such as
            // %ProgramData%\TalmeRo works.
            DataDirectory = string.IsNullOrWhiteSpace(configured) ? installed : Environment.ExpandEnvironmentVariables(configured);
            // The folder must exist before the log folder, device.json and the database file are
            // created inside it.
            Directory.CreateDirectory(DataDirectory);
            Log.Initialize(Path.Combine(DataDirectory, "logs"));
            Device = new DeviceSettingsStore(Path.Combine(DataDirectory, "device.json"));
        }

        /// <summary>Opens the local database file and migrates it, logging the backup made before an upgrade.</summary>
        public static Database OpenLocalDatabase()
        {
            var db = Database.ForSqliteFile(DatabaseFile);
            // Migrate returns the backup path only when an upgrade happened; otherwise it returns
            // null and nothing is logged.
            var backup = db.Migrate(BackupService.LocalFolder);
            if (backup != null) Log.Info("Database upgraded, backup before upgrade: " + backup);
            return db;
        }

        /// <summary>Creates the services on the given database.</summary>
        public static void UseDatabase(Database db)
        {
            // Replacing Services switches every later caller to the new database. Device must
            // already be set.
            Services = new RestaurantServices(db, Device);
        }

        /// <summary>
        /// Relies on UserRole values rising with rights. With no user signed in, every check is
        /// false.
        /// </summary>
        public static bool IsAtLeast(UserRole role) => CurrentUser != null && CurrentUser.Role >= role;

        /// <summary>Reports, exports and the rest of the analysis.</summary>
        public static bool CanExport => IsAtLeast(UserRole.Manager);

        /// <summary>Daily closing and cash actions — at least manager.</summary>
        public static bool CanManage => IsAtLeast(UserRole.Manager);
    }

    /// <summary>Small monthly file log next to the database, so a problem can be seen after the fact.</summary>
    public static class Log
    {
        public static void Initialize(string dir)
        {
            _dir = dir;
            Directory.CreateDirectory(dir);
        }

        private static string _dir;
        private static readonly object Gate = new object();

        public static void Info(string message) => Write("INFO", message);

        public static void Error(string message, Exception ex = null) =>
            Write("ERROR", ex == null ? message : message + Environment.NewLine + ex);

        private static void Write(string level, string message)
        {
            // Messages written before Initialize are dropped silently.
            if (_dir == null) return;
            try
            {
                // The lock keeps writes from several threads in this process from colliding on the
                // same file.
                lock (Gate)
                {
                    // One file per month, named by the yyyy-MM pattern. Each line carries its own
                    // full timestamp.
                    File.AppendAllText(
                        Path.Combine(_dir, DateTime.Now.ToString("yyyy-MM") + ".log"),
                        string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, level, message,
                            Environment.NewLine));
                }
            }
            catch (IOException) { /* a log file that cannot be written must not stop the work */ }
        }
    }
}
