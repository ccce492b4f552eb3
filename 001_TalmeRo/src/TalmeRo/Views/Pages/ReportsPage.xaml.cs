/*
 * Shows a sales report for a chosen period across several tab views and exports part of it as CSV.
 * The period and tab radio buttons store their Tag in _period and _tab. Navigation, refresh,
 * period changes and custom date edits call Load, which resolves the date range, fetches the
 * report, fills the summary cards and grids, then reapplies tab visibility. Switching tabs only
 * toggles visibility and does not reload. Export reuses the report that Load last stored in
 * _report.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Pages
{
    public partial class ReportsPage : PageBase
    {
        /// <summary>
        /// Report from the most recent Load; null until the first load, and OnExport returns early
        /// while it is null.
        /// </summary>
        private SalesReport _report;
        /// <summary>
        /// Tag of the checked period button; the value "custom" also reveals the date pickers and
        /// lets date edits trigger a reload.
        /// </summary>
        private string _period = "today";
        /// <summary>
        /// Tag of the checked tab button; ShowTab makes the matching view visible and collapses the
        /// other four.
        /// </summary>
        private string _tab = "summary";

        public ReportsPage()
        {
            InitializeComponent();
            // Default range = last seven days.
            FromBox.SelectedDate = DateTime.Today.AddDays(-6);
            ToBox.SelectedDate = DateTime.Today;
        }

        public override void OnNavigatedTo() { Load(); }

        private void OnRefresh(object sender, RoutedEventArgs e) { Load(); }

        private void OnPeriod(object sender, RoutedEventArgs e)
        {
            _period = (string)((RadioButton)sender).Tag;
            CustomRange.Visibility = _period == "custom" ? Visibility.Visible : Visibility.Collapsed;
            Load();
        }

        private void OnCustomDate(object sender, RoutedEventArgs e)
        {
            // IsLoaded keeps date changes made before the page is loaded, such as the
            // constructor's default dates, from starting a load, and outside the custom period a
            // date edit causes no reload.
            if (IsLoaded && _period == "custom") Load();
        }

        private void OnTab(object sender, RoutedEventArgs e)
        {
            _tab = (string)((RadioButton)sender).Tag;
            ShowTab();
        }

        private void ShowTab()
        {
            SummaryView.Visibility = _tab == "summary" ? Visibility.Visible : Visibility.Collapsed;
            DailyView.Visibility = _tab == "daily" ? Visibility.Visible : Visibility.Collapsed;
            ItemsView.Visibility = _tab == "items" ? Visibility.Visible : Visibility.Collapsed;
            CategoriesView.Visibility = _tab == "categories" ? Visibility.Visible : Visibility.Collapsed;
            StaffView.Visibility = _tab == "staff" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Load()
        {
            // An empty picker falls back to today before the period tag and dates go to Resolve,
            // which gives optional bounds.
            Periods.Resolve(_period,
                FromBox.SelectedDate ?? DateTime.Today,
                ToBox.SelectedDate ?? DateTime.Today,
                out DateTime? from, out DateTime? to);
            // A missing bound defaults to today or the start of tomorrow, so To acts as an
            // exclusive end: with no bounds the report covers exactly today.
            _report = AppHost.Services.Reports.Sales(from ?? DateTime.Today, to ?? DateTime.Today.AddDays(1));

            RangeText.Text = Periods.Describe(_report.From, _report.To);
            SalesCard.Value = Loc.Money(_report.Total);
            // The footnote shows the subtotal after discounts, e.g. a subtotal of 100 with
            // discounts of 15 shows 85.
            SalesCard.Footnote = Loc.F("Reports.SalesNote", Loc.Money(_report.Subtotal - _report.Discounts));
            OrdersCard.Value = _report.OrderCount.ToString(Loc.Culture);
            OrdersCard.Footnote = _report.CancelledCount > 0
                ? Loc.F("Reports.CancelledNote", _report.CancelledCount) : null;
            AverageCard.Value = Loc.Money(_report.Average);
            TaxCard.Value = Loc.Money(_report.Tax);
            TipsCard.Value = Loc.Money(_report.Tips);
            DiscountCard.Value = Loc.Money(_report.Discounts);

            PaymentGrid.ItemsSource = _report.Payments
                .Select(p => new
                {
                    Method = PaymentLabel(p),
                    p.Count,
                    Total = p.Amount
                }).ToList();
            TaxGrid.ItemsSource = _report.Taxes;

            // Empty entries are filtered out before joining, so with only refunds there is no
            // leading gap, and with neither the text is empty.
            CancelledText.Text = string.Join("    ", new[]
                {
                    _report.CancelledCount > 0 ? Loc.F("Reports.CancelledLine", _report.CancelledCount, Loc.Money(_report.CancelledAmount)) : "",
                    _report.RefundCount > 0 ? Loc.F("Reports.RefundLine", _report.RefundCount, Loc.Money(_report.RefundAmount)) : ""
                }.Where(t => t.Length > 0).ToArray());

            // Daily columns: date (with day name), orders, tax, tips, sales.
            var dayPattern = Loc.Culture.DateTimeFormat.LongDatePattern;
            // Adds the short day name when the culture's long date pattern has none; because
            // "dddd" contains "ddd", a pattern with the full weekday name is left as is.
            if (!dayPattern.Contains("ddd")) dayPattern += " ddd";
            DailyGrid.ItemsSource = _report.Daily.Select(d => new
            {
                Day = d.Date.ToString(dayPattern, Loc.Culture),
                d.Orders, d.Tax, d.Tips, d.Sales
            }).ToList();
            ItemsGrid.ItemsSource = _report.TopItems;

            CategoriesGrid.ItemsSource = _report.Categories.Select(c => new
            {
                Category = string.IsNullOrEmpty(c.Name) ? Loc.T("Menu.NoCategory") : c.Name,
                c.Quantity,
                c.Amount
            }).ToList();

            StaffGrid.ItemsSource = _report.Waiters.Select(w => new
            {
                Waiter = string.IsNullOrEmpty(w.Name) ? "-" : w.Name,
                w.Orders, w.Tips, w.Sales
            }).ToList();

            // Runs after rebinding so the current tab stays the only visible view.
            ShowTab();
        }

        private static string PaymentLabel(PaymentBreakdown p)
        {
            // A foreign-currency method with a nonzero foreign amount gets that amount in its own
            // currency appended after a separator.
            return Loc.PaymentName(p.Method) +
                (p.ForeignAmount != 0m && PaymentMethod.IsForeign(p.Method)
                    ? "  ·  " + Loc.ForeignMoney(PaymentMethod.ForeignCode(p.Method), p.ForeignAmount) : "");
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            if (_report == null) return;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Csv.Join(Loc.T("Reports.Date"), Loc.T("Reports.Orders"), Loc.T("Reports.Tax"),
                Loc.T("Reports.Tips"), Loc.T("Reports.Sales")));
            foreach (var d in _report.Daily)
                sb.AppendLine(Csv.Join(d.Day, d.Orders.ToString(), Csv.Num(d.Tax), Csv.Num(d.Tips), Csv.Num(d.Sales)));
            // Blank lines separate the daily, item and payment sections within the single CSV
            // file.
            sb.AppendLine();
            sb.AppendLine(Csv.Join(Loc.T("Reports.Item"), Loc.T("Reports.Quantity"), Loc.T("Reports.Amount")));
            foreach (var it in _report.TopItems)
                sb.AppendLine(Csv.Join(it.Name, it.Quantity.ToString(), Csv.Num(it.Amount)));
            sb.AppendLine();
            sb.AppendLine(Csv.Join(Loc.T("Orders.Payment"), Loc.T("Reports.Count"), Loc.T("Reports.Amount")));
            foreach (var p in _report.Payments)
                sb.AppendLine(Csv.Join(PaymentLabel(p), p.Count.ToString(), Csv.Num(p.Amount)));

            FileDialogs.ExportCsv(
                $"sales_{_report.From:yyyyMMdd}_{_report.To.AddDays(-1):yyyyMMdd}.csv", sb.ToString());
        }
    }
}
