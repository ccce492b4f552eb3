/*
 * A settings section for devices, with one PeripheralEditor per device role, each seeded from the
 * role's current stored settings. Saving and testing both pass every editor to
 * PeripheralPages.Save. A rescan reloads the device catalog, calls Apply, rebuilds each editor and
 * refreshes the scan summary and profile-error text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Devices;
using GarraRia.Devices;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Settings
{
    public partial class DevicesSection
    {
        private static readonly string[] Roles = DeviceRoles.All;

        public DevicesSection()
        {
            InitializeComponent();

            foreach (var role in Roles)
            {
                var editor = new PeripheralEditor(role, Devices.DeviceManager.Store.Current.Role(role));
                // A test request saves all editors, not just this one, and tests this role only if
                // that save succeeds; the lambda captures this iteration's role.
                editor.TestRequested += (s, args) =>
                {
                    if (PeripheralPages.Save(Editors.Children.OfType<PeripheralEditor>()))
                        PeripheralPages.Test(role);
                };
                Editors.Children.Add(editor);
            }

            UpdateScanInfo();
        }

        private void UpdateScanInfo()
        {
            ScanText.Text = Loc.F("Devices.Scanned", Devices.DeviceManager.Catalog.All.Count(),
                Core.DefaultFiles.Folder("devices"), Devices.DeviceManager.ProfileFolder);

            var errors = PeripheralPages.ProfileErrors();
            ProfileErrors.Text = errors ?? "";
            // Only a null result hides the error text; any string, even an empty one, leaves it
            // visible.
            ProfileErrors.Visibility = errors == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (PeripheralPages.Save(Editors.Children.OfType<PeripheralEditor>()))
                Toast.Success(Loc.T("Common.SavedOk"));
        }

        private void OnRescan(object sender, RoutedEventArgs e)
        {
            Devices.DeviceManager.ReloadCatalog();
            Devices.DeviceManager.Apply();

            // Editors rebuild only after the catalog reload and Apply, so they read the reloaded
            // state.
            foreach (var editor in Editors.Children.OfType<PeripheralEditor>())
                editor.Build();

            UpdateScanInfo();
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            Prompt.Try(() =>
            {
                // The folder is created first so Explorer is never given a missing path.
                System.IO.Directory.CreateDirectory(Devices.DeviceManager.ProfileFolder);
                // The quotes keep a path with spaces as a single argument.
                System.Diagnostics.Process.Start("explorer.exe", $"\"{Devices.DeviceManager.ProfileFolder}\"");
            });
        }
    }
}
