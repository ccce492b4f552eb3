/*
 * Loads the shared store settings into the checkout controls when built, and writes them back when
 * saved. Saving first checks every tip token and stops before any store field changes if one is
 * invalid. Otherwise it updates the same store object in place and persists it through the
 * settings service, then shows a success toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Services;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Settings
{
    public partial class CheckoutSection : UserControl
    {
        public CheckoutSection()
        {
            InitializeComponent();
            var s = AppHost.Store;

            TipsBox.Text = string.Join(", ", s.TipPercents);
            AutoKitchenBox.IsChecked = s.AutoPrintKitchen;
            AutoReceiptBox.IsChecked = s.AutoPrintReceipt;
            DrawerBox.IsChecked = s.OpenDrawerOnCash;
            TaxDetailBox.IsChecked = s.ReceiptTaxDetails;
            HeaderBox.Text = s.ReceiptHeader;
            FooterBox.Text = s.ReceiptFooter;
            PaperBox.ItemsSource = new List<KeyValuePair<int, string>>
            {
                new KeyValuePair<int, string>(32, Loc.T("Checkout.Paper58")),
                new KeyValuePair<int, string>(42, Loc.T("Checkout.Paper80")),
                new KeyValuePair<int, string>(48, Loc.T("Checkout.Paper80Wide")),
            };

            // A stored board span outside this list falls back to 6, so 5 selects "6 hours".
            var spans = new[] { 1, 2, 3, 6, 12, 24 };
            BoardBox.ItemsSource = spans.Select(h => new KeyValuePair<int, string>(h, Loc.F("Checkout.BoardHoursOption", h))).ToList();
            BoardBox.SelectedValue = spans.Contains(s.KanbanHours) ? s.KanbanHours : 6;

            // Offers hours 0 to 12. Zero uses the midnight label, and 7 shows as "07:00".
            DayStartBox.ItemsSource = Enumerable.Range(0, 13)
                .Select(h => new KeyValuePair<int, string>(h, h == 0 ? Loc.T("Checkout.DayStartMidnight") : h.ToString("00") + ":00")).ToList();
            DayStartBox.SelectedValue = s.DayStartHour;
            // A width other than 32, 42 or 48 falls back to 42.
            PaperBox.SelectedValue = new[] { 32, 42, 48 }.Contains(s.PaperChars) ? s.PaperChars : 42;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var tips = new List<int>();
            // Splits on ASCII and full-width commas, semicolons and spaces, dropping empty pieces.
            // Blank text gives an empty tip list.
            foreach (var t in (TipsBox.Text ?? "").Split(new[] { ',', ';', ' ', '，' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Accepts a trailing percent sign such as "15%". Any token that is not a whole
                // number from 1 to 100 aborts the whole save.
                if (!int.TryParse(t.Trim().TrimEnd('%'), out int v) || v < 1 || v > 100)
                { Prompt.Error(Loc.T("Checkout.TipInvalid")); TipsBox.Focus(); return; }
                tips.Add(v);
            }
            var store = AppHost.Store;
            // For example, "20,10,10,15,25" becomes 10, 15, 20, 25: duplicates removed, sorted,
            // first four kept.
            store.TipPercents = tips.Distinct().OrderBy(t => t).Take(4).ToList();

            store.AutoPrintKitchen = AutoKitchenBox.IsChecked == true;
            store.AutoPrintReceipt = AutoReceiptBox.IsChecked == true;
            store.OpenDrawerOnCash = DrawerBox.IsChecked == true;
            store.ReceiptTaxDetails = TaxDetailBox.IsChecked == true;
            store.ReceiptHeader = HeaderBox.Text.NullIfBlank();
            store.ReceiptFooter = FooterBox.Text.NullIfBlank();
            // These fallbacks, used when nothing is selected, match the constructor's defaults.
            store.KanbanHours = BoardBox.SelectedValue as int? ?? 6;
            store.DayStartHour = DayStartBox.SelectedValue as int? ?? 0;
            store.PaperChars = PaperBox.SelectedValue as int? ?? 42;

            if (!Prompt.Try(() => AppHost.Services.Settings.SaveStore(store))) return;
            Toast.Success(Loc.T("Common.SavedOk"));
        }
    }
}
