/*
 * Edits a receipt printer on a field-by-field copy of the passed object, so the form only ever
 * writes to its own instance. The constructor fills the controls from the copy, and Collect writes
 * them back. Both the test print and the save call Collect first, so each acts on what is on
 * screen. The connection radios only switch which panel is visible, and Collect still writes back
 * the hidden panel's values.
 */
using System;
using System.Linq;
using System.Windows;
using GarraRia.Core.Models;
using GarraRia.Core.Printing;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    /// <summary>Printer 小票打印机编辑。</summary>
    public partial class PrinterDialog : DialogWindow
    {
        private readonly Printer _edit;

        public PrinterDialog(Printer printer)
        {
            InitializeComponent();
            _edit = new Printer
            {
                Id = printer.Id, MerchantId = printer.MerchantId, Name = printer.Name,
                Location = printer.Location, ConnectionType = printer.ConnectionType,
                IpAddress = printer.IpAddress, Port = printer.Port,
                UsbSystemName = printer.UsbSystemName,
                IsAutoPrint = printer.IsAutoPrint, IsActive = printer.IsActive,
                CharacterSet = printer.CharacterSet, CreatedAt = printer.CreatedAt
            };
            // An empty name counts as a new printer and picks the add title; any other name picks
            // the edit title.
            Title = Loc.T(string.IsNullOrEmpty(printer.Name) ? "Printer.Add" : "Printer.Edit");

            NameBox.Text = _edit.Name;
            foreach (var r in new[] { FrontRadio, KitchenRadio, BarRadio, DessertRadio })
                r.IsChecked = (string)r.Tag == _edit.Location;
            // If the stored location matches no radio tag, FrontRadio is checked, so the First
            // call in Collect always finds a checked radio.
            if (!new[] { FrontRadio, KitchenRadio, BarRadio, DessertRadio }.Any(r => r.IsChecked == true))
                FrontRadio.IsChecked = true;

            NetworkRadio.IsChecked = _edit.IsNetwork;
            UsbRadio.IsChecked = !_edit.IsNetwork;
            AddressBox.Text = _edit.IpAddress;
            PortBox.Text = string.IsNullOrWhiteSpace(_edit.Port) ? "9100" : _edit.Port;
            // Listing installed queues can throw; the failure is ignored and the box is left
            // without choices, while the stored name is still put into its text below.
            try { QueueBox.ItemsSource = RawPrinter.InstalledPrinters(); }
            catch (Exception) { }
            QueueBox.Text = _edit.UsbSystemName ?? "";
            CharsetBox.ItemsSource = PrinterCharsets.All;
            CharsetBox.SelectedValue = PrinterCharsets.Find(_edit.CharacterSet).Name;
            AutoBox.IsChecked = _edit.IsAutoPrint;
            ActiveBox.IsChecked = _edit.IsActive;
            // Called once by hand so the panel visibility matches the loaded connection type
            // before the user touches a radio.
            OnConnection(null, null);
        }

        private void OnConnection(object sender, RoutedEventArgs e)
        {
            var network = NetworkRadio.IsChecked == true;
            NetworkPanel.Visibility = network ? Visibility.Visible : Visibility.Collapsed;
            UsbPanel.Visibility = network ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Collect()
        {
            _edit.Name = NameBox.Text;
            _edit.Location = (string)new[] { FrontRadio, KitchenRadio, BarRadio, DessertRadio }
                .First(r => r.IsChecked == true).Tag;
            _edit.ConnectionType = NetworkRadio.IsChecked == true ? "NETWORK" : "USB";
            _edit.IpAddress = AddressBox.Text;
            _edit.Port = PortBox.Text;
            _edit.UsbSystemName = QueueBox.Text;
            _edit.CharacterSet = (string)CharsetBox.SelectedValue ?? "windows-1252";
            _edit.IsAutoPrint = AutoBox.IsChecked == true;
            _edit.IsActive = ActiveBox.IsChecked == true;
        }

        private void OnTest(object sender, RoutedEventArgs e)
        {
            Collect();
            // The placeholder name is only for the test print; OnSave's Collect writes
            // NameBox.Text back again.
            if (string.IsNullOrWhiteSpace(_edit.Name)) _edit.Name = Loc.T("Printer.Title");
            PrintJobs.Test(_edit);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            Collect();
            if (Prompt.Try(() => AppHost.Services.Printing.Save(_edit))) Accept();
        }
    }
}
