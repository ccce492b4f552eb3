using System;
using System.IO;
using System.Linq;

namespace GarraRia.Infrastructure
{
    /// <summary>Database copies on this device: the daily automatic copy, manual backups and restore.</summary>
    public static class BackupService
    {
        /// <summary>
        /// Number of automatic copies kept. Only files with the automatic prefix count, so manual
        /// exports and before-restore copies are never pruned.
        /// </summary>
        public const int Keep = 14;

        /// <summary>The default folder: next to the database so that a move is applied to everything.</summary>
        public static string LocalFolder => Path.Combine(AppHost.DataDirectory, "backups");

        private const string AutoPrefix = "elletor_auto_";

        public static void AutoBackup()
        {
            // Errors are logged and swallowed, so a failed copy or prune never reaches the caller.
            try
            {
                var db = AppHost.Services.Db;
                Directory.CreateDirectory(LocalFolder);
                // One automatic copy per day.
                var today = DateTime.Now.ToString("yyyyMMdd");
                // A file name with today's date counts as done. If an earlier attempt left no
                // file, the next call tries again.
                if (Directory.GetFiles(LocalFolder, AutoPrefix + today + "_*.db").Length > 0) return;

                var file = Path.Combine(LocalFolder,
                    $"{AutoPrefix}{today}_{DateTime.Now:HHmmss}.db");
                db.BackupTo(file);
                Log.Info("Auto backup: " + file);

                // Names embed yyyyMMdd_HHmmss, so descending name order is newest first.
                // Everything after the newest Keep copies is deleted, and only after today's copy
                // exists.
                foreach (var old in Directory.GetFiles(LocalFolder, AutoPrefix + "*.db")
                             .OrderByDescending(f => f).Skip(Keep))
                    File.Delete(old);
            }
            catch (Exception ex) { Log.Error("Auto backup failed", ex); }
        }

        /// <summary>Manual export to a selected folder (for example on a USB drive).</summary>
        public static string BackupTo(string folder)
        {
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder,
                $"talmero_{DateTime.Now:yyyyMMdd_HHmmss}.db");
            AppHost.Services.Db.BackupTo(file);
            Log.Info("Backup: " + file);
            return file;
        }

        /// <summary>Replaces the database from a copy; the current data is saved as a separate copy first.
        /// Returns the path of that copy.</summary>
        public static string Restore(string backupFile)
        {
            var previous = Path.Combine(LocalFolder,
                $"elletor_before-restore_{DateTime.Now:yyyyMMdd_HHmmss}.db");
            Directory.CreateDirectory(LocalFolder);
            // Runs before RestoreFrom. If this copy throws, the restore does not start.
            AppHost.Services.Db.BackupTo(previous);          // safety net: the data replaced by the restore is not lost.

            AppHost.Services.Db.RestoreFrom(backupFile);
            AppHost.Services.Settings.Reload();
            Log.Info("Restored " + backupFile + " (previous data saved in " + previous + ")");
            return previous;
        }

        public static string[] ListLocal()
        {
            // Sorted by file name, so copies group by prefix and are newest first within each
            // prefix. A missing folder gives an empty array.
            return Directory.Exists(LocalFolder)
                ? Directory.GetFiles(LocalFolder, "*.db").OrderByDescending(f => f).ToArray()
                : new string[0];
        }
    }
}
