/*
 * Lists the dining tables from the tables service and reloads the list after a dialog reports a
 * change or a delete succeeds. Add and edit both use TableDialog, given a new DiningTable or the
 * row's own table. Adding several at once goes through AddTablesDialog.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;
using GarraRia.Views.Dialogs;

namespace GarraRia.Views.Settings
{
    /// <summary>
    /// Settings → Tables: add, edit and delete restaurant tables.
    /// </summary>
    public partial class TablesSection : UserControl
    {
        public TablesSection()
        {
            InitializeComponent();
            Load();
        }

        private void Load()
        {
            var tables = AppHost.Services.Tables.All(true);
            List.ItemsSource = tables;
            // The empty message is set from the same list that is bound, so the two cannot
            // disagree.
            EmptyText.Visibility = tables.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each button sits in a row template, so its DataContext is that row's table; any other
        /// sender type throws.
        /// </summary>
        private static DiningTable Of(object sender) => (DiningTable)((FrameworkElement)sender).DataContext;

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // Only a true result from ShowModal triggers a reload.
            if (new TableDialog(new DiningTable()) { Owner = MainWindow.Current }.ShowModal()) Load();
        }

        private void OnAddSeveral(object sender, RoutedEventArgs e)
        {
            if (new AddTablesDialog { Owner = MainWindow.Current }.ShowModal()) Load();
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            if (new TableDialog(Of(sender)) { Owner = MainWindow.Current }.ShowModal()) Load();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var table = Of(sender);
            // Declining returns before any delete; the list reloads only when Prompt.Try reports
            // success.
            if (!Prompt.Confirm(Loc.F("Tables.DeleteConfirm", table.Name), Loc.T("Common.Delete"))) return;
            if (Prompt.Try(() => AppHost.Services.Tables.Delete(table.Id))) Load();
        }
    }
}
