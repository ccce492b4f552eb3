/*
 * Runs the till's start-up and switches between its windows. OnStartup goes through a fixed order:
 * claim a named mutex so only one copy runs, hook the exception handlers, open the local data
 * folder, set language and theme, load the native engine, open the database, then start devices
 * and show either first-time setup or login. A failure in the folder, native or database step
 * shows a message and shuts down with exit code 1. After start-up, each window's Closed handler
 * picks what comes next, and closing without a reason to continue shuts the app down.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using GarraRia.Core.Data;
using GarraRia.Core.Native;
using GarraRia.Devices;
using GarraRia.Infrastructure;
using GarraRia.Views;

namespace GarraRia
{
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole process. It is created already owned, so a second start sees
        /// firstInstance false. Restart releases and disposes it, and OnExit disposes it.
        /// </summary>
        private Mutex? _singleInstance;

        /// <summary>
        /// When true, OnStartup returns right after base start-up and skips the mutex, the data,
        /// the devices and all windows.
        /// </summary>
        public static bool SkipStartup;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (SkipStartup) return;

            // firstInstance is false when another process already holds this mutex name; this
            // process then takes no further start-up steps.
            _singleInstance = new Mutex(true, "ELLETOR.Restaurant.SingleInstance", out bool firstInstance);
            if (!firstInstance)
            {
                // The message box appears only when no running window could be brought forward,
                // for example when the other process has no main window handle yet.
                if (!ActivateRunningInstance())
                    MessageBox.Show("TalmeRo is already running.",
                        AppInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // Exceptions on the UI thread are handled and shown by OnUnhandledException;
            // exceptions raised on other threads are only logged.
            DispatcherUnhandledException += OnUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (_, args) => Log.Error("Fatal", args.ExceptionObject as Exception);
            // Marks every window's boundary feedback as handled, which stops WPF from shifting the
            // whole window when a touch pan reaches its edge.
            EventManager.RegisterClassHandler(typeof(Window), Window.ManipulationBoundaryFeedbackEvent,
                new EventHandler<ManipulationBoundaryFeedbackEventArgs>((_, args) => args.Handled = true));

            try
            {
                // Must succeed before anything below reads AppHost.Device.
                AppHost.InitializeLocal();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cannot open the data folder:\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // First run: detect the system UI language and persist it so later
            // starts never re-detect.
            if (AppHost.Device.IsFirstRun)
            {
                AppHost.Device.Current.Language = Loc.DetectSystemLanguage();
                // A failed save is only logged, so start-up goes on with the detected language.
                try { AppHost.Device.Save(); }
                catch (Exception ex) { Log.Error("Save device settings", ex); }
                Log.Info("First run: UI culture " + CultureInfo.CurrentUICulture.Name +
                         ", language " + AppHost.Device.Current.Language);
            }

            // Apply the theme and language from this terminal's preferences.
            ThemeManager.Apply(AppHost.Device.Current.Theme);
            // The language is set before the native engine check so that the message at
            // Startup.NativeMissing is shown translated.
            Loc.SetLanguage(AppHost.Device.Current.Language);

            if (!NativeEngine.Init())
            {
                Log.Error("Native module: " + NativeEngine.LoadError, null);
                MessageBox.Show(Loc.F("Startup.NativeMissing", NativeEngine.LoadError),
                    AppInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // A null result means OpenDatabase has already shown its message and requested
            // shutdown.
            Database? db = OpenDatabase();
            if (db == null) return; // already shut down

            AppHost.UseDatabase(db);
            AppHost.Services.Printing.Labels = TicketText.Current();

            Log.Info("Started TalmeRo " + AppInfo.Version);

            DeviceManager.Start();
            CustomerDisplay.ShowClosed();

            // Automatic backup runs only for an installation that is already set up; an
            // uninitialized one goes to the setup window instead.
            if (AppHost.Services.Settings.IsInitialized)
                BackupService.AutoBackup();

            if (!AppHost.Services.Settings.IsInitialized)
            {
                // Setup becomes MainWindow; closing it before initialization is complete shuts
                // down rather than showing login.
                SetupWindow setup = new SetupWindow();
                MainWindow = setup;
                setup.Closed += (_, _) =>
                {
                    if (AppHost.Services.Settings.IsInitialized) ShowLogin();
                    else Shutdown();
                };
                setup.Show();
            }
            else
            {
                ShowLogin();
            }
        }

        /// <summary>
        /// Looks for another process with the same name that has a main window, restores it if
        /// minimized and brings it to the front. Returns the foreground result for the first such
        /// process, or false when none qualifies or the lookup throws.
        /// </summary>
        private static bool ActivateRunningInstance()
        {
            try
            {
                Process current = Process.GetCurrentProcess();
                Process[] others = Process.GetProcessesByName(current.ProcessName);
                foreach (Process process in others)
                {
                    if (process.Id == current.Id) continue;
                    if (process.MainWindowHandle == IntPtr.Zero) continue;
                    if (IsIconic(process.MainWindowHandle))
                        ShowWindow(process.MainWindowHandle, 9); // SW_RESTORE
                    return SetForegroundWindow(process.MainWindowHandle);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Activate running instance", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns null after showing a message and calling Shutdown(1). A database that is too new
        /// gets a warning saying the data was left unchanged; any other failure gets an error.
        /// </summary>
        private Database? OpenDatabase()
        {
            try
            {
                return AppHost.OpenLocalDatabase();
            }
            catch (DatabaseTooNewException ex)
            {
                Log.Error("Startup failed", ex);
                MessageBox.Show(Loc.T("Startup.DbTooNew") + "\n\n" + ex.Message + "\n\n" +
                    Loc.T("Startup.DataUnchanged"), AppInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("Startup failed", ex);
                MessageBox.Show(Loc.T("Startup.DbOpenFailed") + "\n\n" + ex.Message,
                    AppInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return null;
            }
        }

        /// <summary>
        /// The mutex is released before the new process starts; otherwise the new copy would see
        /// firstInstance false and exit. ReleaseMutex throws ApplicationException when this thread
        /// does not own the mutex, and that is ignored.
        /// </summary>
        public void Restart()
        {
            try { _singleInstance?.ReleaseMutex(); }
            catch (ApplicationException) { }
            _singleInstance?.Dispose();
            _singleInstance = null;
            Process.Start(Environment.ProcessPath!);
            Shutdown();
        }

        public void ShowLogin()
        {
            // Cleared first so the login window's Closed handler can tell a successful sign-in
            // (user set) from a plain close (user null, which shuts down).
            AppHost.CurrentUser = null;
            CustomerDisplay.ShowClosed();
            LoginWindow login = new LoginWindow();
            MainWindow = login;
            login.Closed += (_, _) =>
            {
                if (AppHost.CurrentUser == null) Shutdown();
            };
            login.Show();
        }

        public void ShowMain()
        {
            MainWindow main = new MainWindow();
            MainWindow = main;
            main.Closed += (_, _) =>
            {
                // IsLoggingOut separates logging out, which returns to login, from closing the
                // app.
                if (main.IsLoggingOut) ShowLogin();
                else Shutdown();
            };
            main.Show();
        }

        private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error("Unhandled UI exception", e.Exception);
            // Handled before showing anything, so even if both dialogs below fail the exception
            // does not end the process.
            e.Handled = true; // keep the till running
            try
            {
                Prompt.Error(e.Exception);
            }
            catch
            {
                // If the modal itself fails, fall back to a plain message box, owned by the main window when it is visible.
                Window? owner = MainWindow is { IsVisible: true } ? MainWindow : null;
                if (owner != null)
                    MessageBox.Show(owner, e.Exception.Message, AppInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    MessageBox.Show(e.Exception.Message, AppInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.Info("Exit");
            DeviceManager.Stop();
            // Services can be null when start-up shut down before UseDatabase, hence the
            // null-conditional.
            AppHost.Services?.Db.Dispose();
            _singleInstance?.Dispose();
            base.OnExit(e);
        }
    }
}
