/*
 * Edits a dining table in a dialog. The constructor copies the given table into a private working
 * copy, fills the inputs from it and checks one shape radio button. OnSave writes the inputs back
 * into that copy and saves it through the table service, calling Accept only when the save reports
 * success.
 */
using System.Linq;
using System.Windows;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;
using GarraRia.Core.Models;

namespace GarraRia.Views.Dialogs
{
    public partial class TableDialog : DialogWindow
    {
        private readonly DiningTable _edit;

        public TableDialog(DiningTable table)
        {
            InitializeComponent();
            // Edits go to this separate object, so the caller's table instance is not changed by
            // OnSave.
            _edit = new DiningTable
            {
                Id = table.Id, MerchantId = table.MerchantId, TableNumber = table.TableNumber,
                DisplayName = table.DisplayName, QrCodeToken = table.QrCodeToken, Capacity = table.Capacity,
                Local = table.Local, TableShape = table.TableShape, IsActive = table.IsActive,
                Status = table.Status, CurrentSessionId = table.CurrentSessionId,
                CreatedAt = table.CreatedAt, Notes = table.Notes
            };
            // A null or empty table number is taken as a new table and picks the add title.
            Title = Loc.T(string.IsNullOrEmpty(table.TableNumber) ? "Tables.Add" : "Tables.Edit");
            NumberBox.Text = _edit.TableNumber;
            CapacityBox.Value = _edit.Capacity;
            DisplayBox.Text = _edit.DisplayName;
            AreaBox.ItemsSource = AppHost.Services.Tables.Areas();
            AreaBox.Text = _edit.Local ?? "";
            // A null shape falls back to TableShape.Square and is lowercased before being compared
            // with each button's Tag.
            string shape = (_edit.TableShape ?? TableShape.Square).ToLowerInvariant();
            foreach (var r in new[] { SquareShape, RoundShape, RectShape, BarShape })
                r.IsChecked = (string)r.Tag == shape;
            // If no Tag matched, Square is checked so that one shape is selected when the dialog
            // opens.
            if (!new[] { SquareShape, RoundShape, RectShape, BarShape }.Any(r => r.IsChecked == true))
                SquareShape.IsChecked = true;
            ActiveBox.IsChecked = _edit.IsActive;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            _edit.TableNumber = NumberBox.Text;
            // An empty capacity box falls back to 4.
            _edit.Capacity = (int)(CapacityBox.Value ?? 4);
            _edit.DisplayName = DisplayBox.Text;
            _edit.Local = AreaBox.Text;
            _edit.TableShape = (string)new[] { SquareShape, RoundShape, RectShape, BarShape }
                .First(r => r.IsChecked == true).Tag;
            _edit.IsActive = ActiveBox.IsChecked == true;
            // Accept runs only when Prompt.Try returns true for the save call.
            if (Prompt.Try(() => AppHost.Services.Tables.Save(_edit))) Accept();
        }
    }
}
