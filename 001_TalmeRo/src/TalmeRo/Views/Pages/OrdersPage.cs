/*
 * Lists orders for the chosen status and period, either as a grid or as four kanban columns
 * grouped by status, and can print a receipt or export the listed rows to CSV. Every filter click,
 * pause in typing, Enter key, refresh, view switch and closed detail dialog goes through Load.
 * Load rebuilds _rows from the order service and feeds both views from that one list. Export and
 * print work on whatever the last Load produced, so they follow the filters in force at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;
using GarraRia.Views.Dialogs;

namespace GarraRia.Views.Pages
{
    public partial class OrdersPage : PageBase
    {
        /// <summary>
        /// Status filter taken from the clicked button's Tag; defaults to all statuses and is
        /// ignored while the kanban view is on.
        /// </summary>
        private string _status = "ALL";
        private string _period = "today";
        private bool _kanban;
        private List<OrderRow> _rows = new List<OrderRow>();

        /// <summary>
        /// Debounces typing: each text change restarts the timer, so Load runs once, 300 ms after
        /// the last keystroke.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchDelay =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };

        public OrdersPage()
        {
            InitializeComponent();
            _searchDelay.Tick += (s, e) => Load();
            SearchBox.TextChanged += (s, e) => { _searchDelay.Stop(); _searchDelay.Start(); };
        }

        public override void OnNavigatedTo() { Load(); }

        private void Load()
        {
            DateTime? from, to;
            if (_kanban)
            {
                // Kanban uses a rolling window instead of the period: with KanbanHours 12 at 14:00
                // it shows orders created since 02:00, up to a year ahead.
                from = DateTime.Now.AddHours(-AppHost.Store.KanbanHours);
                to = DateTime.Now.AddYears(1);
            }
            else Periods.Resolve(_period, DateTime.Today, DateTime.Today, out from, out to);
            // Stopping here keeps a pending debounce tick from reloading again after an Enter, a
            // button click or a view switch has already loaded.
            _searchDelay.Stop();

            // Kanban needs every status to fill its four columns, so the status filter is forced
            // to all.
            var status = _kanban ? "ALL" : _status;
            // IncludeOpen is true only when the status is ALL or LIVE.
            var filter = new Core.Services.OrderFilter
            {
                Status = status, From = from, To = to, Search = SearchBox.Text,
                IncludeOpen = status == "ALL" || status == "LIVE"
            };
            _rows = AppHost.Services.Orders.Search(filter).Select(o => new OrderRow(o)).ToList();
            Grid.ItemsSource = _rows;
            EmptyBox.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Columns match exact status strings, so a row whose status is none of these four
            // appears only in the grid.
            PendingList.ItemsSource = _rows.Where(r => r.Status == "PENDING").ToList();
            ConfirmedList.ItemsSource = _rows.Where(r => r.Status == "CONFIRMED").ToList();
            CompletedList.ItemsSource = _rows.Where(r => r.Status == "COMPLETED").ToList();
            CancelledList.ItemsSource = _rows.Where(r => r.Status == "CANCELLED").ToList();
            // These casts hold because each ItemsSource was just set to a List above.
            PendingCount.Text = ((List<OrderRow>)PendingList.ItemsSource).Count.ToString();
            ConfirmedCount.Text = ((List<OrderRow>)ConfirmedList.ItemsSource).Count.ToString();
            CompletedCount.Text = ((List<OrderRow>)CompletedList.ItemsSource).Count.ToString();
            CancelledCount.Text = ((List<OrderRow>)CancelledList.ItemsSource).Count.ToString();
        }

        private void OnRefresh(object sender, RoutedEventArgs e) { Load(); }
        /// <summary>
        /// Enter loads at once without waiting for the debounce timer.
        /// </summary>
        private void OnSearchKey(object sender, KeyEventArgs e) { if (e.Key == Key.Return) Load(); }

        private void OnFilter(object sender, RoutedEventArgs e)
        {
            // The sender's Tag must be a string, or this cast throws.
            _status = (string)((FrameworkElement)sender).Tag;
            Load();
        }

        private void OnPeriod(object sender, RoutedEventArgs e)
        {
            _period = (string)((FrameworkElement)sender).Tag;
            Load();
        }

        private void OnViewMode(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; comparing with true treats an indeterminate state as list
            // mode.
            _kanban = KanbanMode.IsChecked == true;
            ListView.Visibility = _kanban ? Visibility.Collapsed : Visibility.Visible;
            KanbanView.Visibility = _kanban ? Visibility.Visible : Visibility.Collapsed;
            FilterBar.Visibility = _kanban ? Visibility.Collapsed : Visibility.Visible;
            Load();
        }

        private void OnOpen(object sender, RoutedEventArgs e)
        {
            Open((OrderRow)((FrameworkElement)sender).DataContext);
        }

        private void OnRowClick(object sender, CustomControl.RowClickEventArgs e)
        {
            if (e.Item is OrderRow row) Open(row);
        }

        private void Open(OrderRow row)
        {
            // Reloads once Show returns, so any change to the order appears in the list and the
            // columns.
            OrderDetailDialog.Show(row.Id);
            Load();
        }

        private void OnPrint(object sender, RoutedEventArgs e)
        {
            var row = (OrderRow)((FrameworkElement)sender).DataContext;
            PrintJobs.Receipt(row.Id, true, false);
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            // Header columns must stay in the same order as the values joined for each row below.
            sb.AppendLine(Loc.T("Orders.Number") + "," + Loc.T("Orders.Table") + "," + Loc.T("Orders.Time") + "," +
                          Loc.T("Order.Subtotal") + "," + Loc.T("Order.Discount") + "," + Loc.T("Order.Tax") + "," +
                          Loc.T("Order.Tip") + "," + Loc.T("Orders.Total") + "," + Loc.T("Orders.Payment") + "," +
                          Loc.T("Orders.Waiter") + "," + Loc.T("Orders.Status"));
            foreach (var r in _rows)
            {
                var o = r.Order;
                // Times are written as year-month-day hour:minute, amounts with two decimals, and
                // the status as its localized text.
                sb.AppendLine(Core.Csv.Join(o.OrderNumber, r.TableLabel, o.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                    o.Subtotal.ToString("0.00"), o.DiscountAmount.ToString("0.00"), o.TaxAmount.ToString("0.00"),
                    o.TipAmount.ToString("0.00"), o.TotalAmount.ToString("0.00"), r.PaymentText, o.CreatedByName,
                    Loc.OrderStatus(o.Status)));
            }
            FileDialogs.ExportCsv($"orders_{DateTime.Now:yyyyMMdd_HHmm}.csv", sb.ToString());
        }
    }
}
