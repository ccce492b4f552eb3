/*
 * Runs the data settings page: it shows the database path, app and schema versions and the newest
 * local backup, and runs backup, restore and reset. Each file operation runs inside Prompt.Try,
 * and the follow-up steps run only when that returns true. After a backup the last-backup line is
 * refreshed, after a restore the app restarts, and after a reset the open pages are reloaded.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;
using GarraRia.Views.Dialogs;

namespace GarraRia.Views.Settings
{
    /// <summary>
    /// Settings → Data: database location, backup, restore and reset.
    /// </summary>
    public partial class DataSection : UserControl
    {
        public DataSection()
        {
            InitializeComponent();
            PathText.Text = AppHost.DatabaseFile;
            VersionText.Text = Loc.F("Data.Version", AppInfo.Version, AppHost.Services.Db.SchemaVersion);
            UpdateLastBackup();
        }

        void UpdateLastBackup()
        {
            // Picks the local backup with the latest write time; when there are no backups, last
            // is null and the no-backup text is shown instead.
            var last = BackupService.ListLocal().Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
            LastBackupText.Text = last == null ? Loc.T("Data.NoBackup") : Loc.F("Data.LastBackup", last.LastWriteTime.ToString("g", Loc.Culture));
        }

        void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start("explorer.exe", "\"" + AppHost.DataDirectory + "\""); }
            catch (System.Exception ex) { Log.Error("Open folder", ex); }
        }

        void OnBackupNow(object sender, RoutedEventArgs e)
        {
            string file = null;
            // file is assigned only inside the lambda, so the toast and the refresh are reached
            // only when BackupTo ran and Prompt.Try reported success.
            if (!Prompt.Try(() => file = BackupService.BackupTo(BackupService.LocalFolder))) return;
            Toast.Success(Loc.F("Common.Saved", Path.GetFileName(file)));
            UpdateLastBackup();
        }

        void OnBackupTo(object sender, RoutedEventArgs e)
        {
            string folder = FileDialogs.PickFolder(Loc.T("Data.PickFolder"), AppHost.Device.Current.BackupFolder);
            // A null folder ends the handler before anything is written.
            if (folder == null) return;
            string file = null;
            if (!Prompt.Try(() => file = BackupService.BackupTo(folder))) return;
            // The chosen folder is stored in the device settings only after the backup into it
            // succeeds.
            AppHost.Device.Current.BackupFolder = folder;
            AppHost.Device.Save();
            Toast.Success(Loc.F("Common.Saved", Path.GetFileName(file)));
        }

        void OnRestore(object sender, RoutedEventArgs e)
        {
            string file = FileDialogs.OpenFile("ELLETOR backup (*.db)|*.db|All files|*.*");
            if (file == null) return;
            if (!Prompt.Confirm(Loc.T("Data.RestoreConfirm"), Loc.T("Data.Restore"), true, Loc.T("Data.Restore")))
                return;

            string safety = null;
            // The file name that Restore returns is shown in the done message before the app
            // restarts.
            if (!Prompt.Try(() => safety = BackupService.Restore(file))) return;

            Prompt.Info(Loc.F("Data.RestoreDone", Path.GetFileName(safety)));
            ((App)Application.Current).Restart();
        }

        void OnReset(object sender, RoutedEventArgs e)
        {
            var dialog = new ResetStoreDialog { Owner = MainWindow.Current };
            // When ShowModal returns false, nothing is logged, announced or reloaded.
            if (!dialog.ShowModal()) return;

            Log.Info("Store reset with template " + dialog.TemplateId + " by " + AppHost.CurrentUser?.Username);
            Toast.Success(Loc.T("Data.ResetDone"));
            MainWindow.Current?.ReloadPages();
        }
    }
}
