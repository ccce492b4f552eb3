/*
 * Opens with defaults that continue the existing table numbering, and on save adds a numbered
 * batch of square tables, then toasts the count added.
 */
using System.Linq;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
	public partial class AddTablesDialog : DialogWindow
	{
		public AddTablesDialog()
		{
			InitializeComponent();

			// Non-numeric table numbers count as 0. With "3", "7" and "A" the highest is 7, so
			// FromBox starts at 8, and with no tables it starts at 1.
			var existing = AppHost.Services.Tables.All(true)
				.Select(t => { int n; return int.TryParse(t.TableNumber, out n) ? n : 0; })
				.DefaultIfEmpty(0).Max();

			FromBox.Value = existing + 1;
			CountBox.Value = 5;
			CapacityBox.Value = 4;

			AreaBox.ItemsSource = AppHost.Services.Tables.Areas();
			AreaBox.Text = AppHost.Services.Tables.Areas().FirstOrDefault() ?? Loc.T("Tables.DefaultArea");
		}

		private void OnSave(object sender, System.Windows.RoutedEventArgs e)
		{
			int added = 0;
			// A false result from Prompt.Try returns early and keeps the dialog open.
			if (!Prompt.Try(() => added = AppHost.Services.Tables.AddRange(
				(int)(FromBox.Value ?? 1), (int)(CountBox.Value ?? 1),
				(int)(CapacityBox.Value ?? 4), AreaBox.Text, Core.Models.TableShape.Square)))
				return;
			Toast.Success(Loc.F("Tables.AddedN", added));
			Accept();
		}
	}
}
