/*
 * Settings panel that lists printers and lets the user add, edit, delete or test them, open the
 * cash drawer, and choose this device's receipt printer. Each successful add, edit or delete
 * rebuilds both lists through Load, which raises a flag so the selection change it causes is not
 * saved back.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;
using GarraRia.Views.Dialogs;

namespace GarraRia.Views.Settings
{
    /// <summary>
    /// Yazıcılar — kısa kenarda "araçlar", ekranın geri kalanı yazıcı listesi.
    /// </summary>
    public partial class PrinterSection : UserControl
    {
        /// <summary>
        /// True while Load refills the controls, so OnReceiptPrinter ignores the SelectionChanged
        /// events raised by that refill.
        /// </summary>
        private bool _loading;

        public PrinterSection()
        {
            InitializeComponent();
            Load();
        }

        private void Load()
        {
            _loading = true;

            var printers = AppHost.Services.Printing.Printers();
            List.ItemsSource = printers;
            EmptyText.Visibility = printers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // adisyon — aktif yazıcıların yanına "otomatik" eklenir
            var choices = new System.Collections.Generic.List<Printer>
            {
                new Printer { Id = "", Name = Loc.T("Printer.Automatic") }
            };
            // Only active printers follow the leading automatic entry, so inactive printers cannot
            // be chosen for receipts.
            choices.AddRange(printers.Where(p => p.IsActive));
            ReceiptBox.ItemsSource = choices;
            ReceiptBox.SelectedValue = AppHost.Device.Current.ReceiptPrinterId ?? "";
            // If the stored id matches no entry, for example a deleted or inactive printer,
            // nothing is selected and index 0 falls back to automatic.
            if (ReceiptBox.SelectedItem == null) ReceiptBox.SelectedIndex = 0;

            _loading = false;
        }

        /// <summary>
        /// Row buttons carry their Printer as DataContext; the casts throw if a handler is attached
        /// elsewhere.
        /// </summary>
        private static Printer Of(object sender)
            => (Printer)((FrameworkElement)sender).DataContext;

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            var dlg = new PrinterDialog(new Printer()) { Owner = MainWindow.Current };
            // The list is rebuilt only when the dialog reports a save.
            if (dlg.ShowModal()) Load();
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            var dlg = new PrinterDialog(Of(sender)) { Owner = MainWindow.Current };
            if (dlg.ShowModal()) Load();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var printer = Of(sender);
            if (!Prompt.Confirm(Loc.F("Printer.DeleteConfirm", printer.Name),
                                Loc.T("Common.Delete"), danger: true)) return;

            // Load runs only when Prompt.Try returns true for the delete.
            if (Prompt.Try(() => AppHost.Services.Printing.Delete(printer.Id)))
                Load();
        }

        private void OnTest(object sender, RoutedEventArgs e)
            => PrintJobs.Test(Of(sender));

        /// <summary>
        /// Adisyon yazıcısı seçildi. Bu cihazın ayarıdır — her ekranda ayrı kaydedilir.
        /// Boş = otomatik.
        /// </summary>
        private void OnReceiptPrinter(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || !(ReceiptBox.SelectedValue is string id)) return;

            // The automatic entry's empty id is stored as null.
            AppHost.Device.Current.ReceiptPrinterId = id.Length == 0 ? null : id;
            if (Prompt.Try(() => AppHost.Device.Save()))
                Toast.Success(Loc.T("Common.SavedOk"));
        }

        private void OnDrawer(object sender, RoutedEventArgs e) => PrintJobs.Drawer();
    }
}
