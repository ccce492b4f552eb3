/*
 * Shows every table as a card list that can be filtered by area and status, with a side panel for
 * the selected table. Load wraps the table service's data in TableCard objects. BuildFilters
 * rebuilds the segment buttons with counts. ApplyFilter narrows the list and restores the
 * selection by Id. ShowDetail fills the panel with the table's open order, grouped by submission
 * round, and sets which action buttons apply. The _building flag mutes selection and click
 * handlers while the code itself changes the list. Each action handler calls a service and then
 * reloads everything through Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;
using GarraRia.Views.Dialogs;

namespace GarraRia.Views.Pages
{
    /// <summary>Masalar.</summary>
    public partial class TablesPage : PageBase
    {
        /// <summary>
        /// Ticks every 30 seconds, and only between Loaded and Unloaded, so elapsed times keep
        /// moving while the page is shown.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Holds every card from the last Load. Filtering and counting run over this list, not over
        /// the service.
        /// </summary>
        private List<TableCard> _all = new();
        /// <summary>
        /// The selection is kept as an Id rather than a card because Load creates new TableCard
        /// objects. ApplyFilter can then find the same table again after a reload. Null means no
        /// table is selected.
        /// </summary>
        private string? _selectedId;
        /// <summary>
        /// Set only when the shown table is active and has an open order. OnPay reads it, so it
        /// must match the table currently in the panel.
        /// </summary>
        private Order? _selectedOrder;
        /// <summary>
        /// An empty string means all areas, and the filter code tests for "" throughout.
        /// </summary>
        private string _area = "";
        /// <summary>
        /// One of ALL, AVAILABLE, ACTIVE or RESERVED. ApplyFilter compares any value except ALL
        /// directly with TableCard.Status.
        /// </summary>
        private string _status = "ALL";
        /// <summary>
        /// True while the list or its selection is changed in code. OnSelected, OnCloseDetail and
        /// the segment Click handler check it so that these programmatic changes are not taken as
        /// user picks.
        /// </summary>
        private bool _building;

        public TablesPage()
        {
            InitializeComponent();
            _timer.Tick += (_, _) => RefreshTimes();
            Loaded += (_, _) => _timer.Start();
            Unloaded += (_, _) => _timer.Stop();

            // In narrow mode the detail stack shrinks; track column width with window width.
            SizeChanged += (_, _) =>
            {
                // Resizes only while the panel is open. Otherwise the column keeps the zero width
                // set by CloseDetail.
                if (DetailPanel.Visibility == Visibility.Visible)
                    DetailColumn.Width = new GridLength(DetailWidth);
            };
        }

        /// <summary>Detail column width = responsive detail panel width (390 normally, 300 in narrow).</summary>
        private double DetailWidth => ActualWidth > 0 && ActualWidth < 1100 ? 300.0 : 390.0;

        /// <summary>
        /// Every navigation reloads from the service, so changes made on other pages appear here.
        /// </summary>
        public override void OnNavigatedTo() => Load();

        private void OnRefresh(object sender, RoutedEventArgs e) => Load();

        private void RefreshTimes()
        {
            foreach (var c in _all) c.RefreshTime();
            var d = _all.FirstOrDefault(t => t.Id == _selectedId);
            // Builds the same badge text as ShowDetail. When TimeText is empty, only the status is
            // shown, with no dangling separator.
            if (d != null && DetailPanel.Visibility == Visibility.Visible) DetailBadgeText.Text = d.TimeText.Length > 0 ? d.StatusText + " · " + d.TimeText : d.StatusText;
        }

        private void Load()
        {
            _all = AppHost.Services.Tables.All().Select(t => new TableCard(t)).ToList();
            BuildFilters();
            ApplyFilter();
        }

        private void BuildFilters()
        {
            // Blank areas are dropped, so tables without an area appear only under the all-areas
            // segment.
            var areas = _all.Select(t => t.Area).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().OrderBy(a => a).ToList();
            // If the chosen area is gone after a reload, fall back to all areas. Otherwise the
            // list would be empty and no segment would be checked.
            if (_area != "" && !areas.Contains(_area)) _area = "";

            AreaPanel.Children.Clear();
            // The area bar is built but hidden when there are fewer than two areas, because then
            // it has nothing to choose between.
            AreaPanel.Visibility = areas.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            AddSegment(AreaPanel, "Area", Loc.T("Tables.AllAreas"), "", _area == "",
                v => { _area = v; ApplyFilter(); });
            foreach (var a in areas)
                AddSegment(AreaPanel, "Area", a, a, _area == a, v => { _area = v; ApplyFilter(); });

            // Status counts cover only the chosen area. For example, an area with 5 tables, 2 of
            // them active, shows All 5 and Occupied 2.
            var pool = _all.Where(t => _area == "" || t.Area == _area).ToList();

            StatusPanel.Children.Clear();
            AddSegment(StatusPanel, "Status", Loc.F("Tables.FilterAll", pool.Count), "ALL", _status == "ALL",
                v => { _status = v; ApplyFilter(); });
            AddSegment(StatusPanel, "Status", Loc.F("Tables.FilterAvailable", pool.Count(t => t.IsAvailable)), "AVAILABLE", _status == "AVAILABLE",
                v => { _status = v; ApplyFilter(); }, "Brush.Success");
            AddSegment(StatusPanel, "Status", Loc.F("Tables.FilterOccupied", pool.Count(t => t.IsActive)), "ACTIVE", _status == "ACTIVE",
                v => { _status = v; ApplyFilter(); }, "Brush.Accent");
            AddSegment(StatusPanel, "Status", Loc.F("Tables.FilterReserved", pool.Count(t => t.IsReserved)), "RESERVED", _status == "RESERVED",
                v => { _status = v; ApplyFilter(); }, "Brush.Warning");
        }

        private void AddSegment(Panel panel, string group, string text, string value, bool selected, Action<string> pick, string? dotBrush = null)
        {
            object content = text;
            if (dotBrush != null)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 10, Height = 10, Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center, StrokeThickness = 1.5,
                };
                // A resource reference rather than a fixed brush, so the dot recolors if the theme
                // resources change.
                dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, dotBrush);
                dot.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Brush.Card");
                row.Children.Add(dot);
                row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
                content = row;
            }

            var rb = new RadioButton
            {
                Style = (Style)FindResource("Segment"),
                GroupName = group,
                Content = content,
                IsChecked = selected,
            };
            // pick stores the value and calls ApplyFilter. BuildFilters then recreates both
            // panels, so the status counts follow a new area and the checked states match the
            // stored values.
            rb.Click += (_, _) => { if (_building) return; pick(value); BuildFilters(); };
            panel.Children.Add(rb);
        }

        private void ApplyFilter()
        {
            // Setting ItemsSource and SelectedItem raises SelectionChanged. Without this flag,
            // OnSelected would overwrite _selectedId during the rebuild.
            _building = true;
            var items = _all.Where(t => (_area == "" || t.Area == _area)
                                     && (_status == "ALL" || t.Status == _status)).ToList();
            TableList.ItemsSource = items;
            EmptyBox.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // If the selected table no longer passes the filter, keep is null. CloseDetail then
            // clears _selectedId, so switching the filter back does not restore that selection.
            var keep = items.FirstOrDefault(t => t.Id == _selectedId);
            TableList.SelectedItem = keep;
            _building = false;

            // Runs after the flag is cleared. ShowDetail fetches the order again, so the panel
            // reflects the reloaded data.
            if (keep != null) ShowDetail(keep); else CloseDetail();
        }

        /// <summary>Card click → show the detail panel.</summary>
        private void OnSelected(object sender, SelectionChangedEventArgs e)
        {
            if (_building) return;
            // A cleared selection is not handled here. Closing the panel goes through
            // OnCloseDetail or ApplyFilter.
            if (TableList.SelectedItem is TableCard t)
            {
                _selectedId = t.Id;
                ShowDetail(t);
            }
        }

        private void CloseDetail()
        {
            _selectedId = null;
            DetailPanel.Visibility = Visibility.Collapsed;
            // A zero-width column lets the list take the whole width while no table is selected.
            DetailColumn.Width = new GridLength(0);
        }

        private void OnCloseDetail(object sender, RoutedEventArgs e)
        {
            // Clearing SelectedItem raises SelectionChanged. The flag stops OnSelected from
            // reacting before CloseDetail runs.
            _building = true;
            TableList.SelectedItem = null;
            _building = false;
            CloseDetail();
        }

        private void ShowDetail(TableCard card)
        {
            DetailPanel.Visibility = Visibility.Visible;
            DetailColumn.Width = new GridLength(DetailWidth);
            DetailTitle.Text = Loc.F("Tables.TableN", card.Name);
            // Empty parts are skipped, so a table without an area shows only its remaining parts,
            // joined by the separator.
            DetailInfo.Text = string.Join("  ·  ", new[] { card.Area, card.SeatsText, Loc.T("Tables.Shape." + card.Shape) }.Where(t => !string.IsNullOrEmpty(t)));

            DetailBadgeText.Text = card.TimeText.Length > 0 ? card.StatusText + " · " + card.TimeText : card.StatusText;
            // Active takes precedence over reserved. Any other table gets the success style.
            DetailBadge.SetResourceReference(FrameworkElement.StyleProperty,
                card.IsActive ? "Badge.Info" : card.IsReserved ? "Badge.Warning" : "Badge.Success");
            // Head tint follows state, so state is still readable through color alone.
            DetailHeader.SetResourceReference(Border.BackgroundProperty,
                card.IsActive ? "Brush.PrimarySoft" : card.IsReserved ? "Brush.WarningSoft" : "Brush.SuccessSoft");

            // ---------------- order
            _selectedOrder = card.IsActive ? AppHost.Services.Orders.OpenOrderOfTable(card.Id) : null;
            // Clears the previous table's order elements before building the new ones.
            OrderHost.Children.Clear();

            if (_selectedOrder != null)
            {
                NoOrderBox.Visibility = Visibility.Collapsed;
                OrderHost.Children.Add(AmountCard(_selectedOrder));

                // Rounds are listed in ascending order of SubmissionRound. Each round gets a
                // caption and its own bordered list of items.
                foreach (var round in _selectedOrder.Items.GroupBy(i => i.SubmissionRound).OrderBy(g => g.Key))
                {
                    var caption = new TextBlock
                    {
                        Text = Loc.F("Order.RoundN", round.Key),
                        Margin = new Thickness(2, 14, 0, 6),
                    };
                    caption.SetResourceReference(FrameworkElement.StyleProperty, "Caption");
                    OrderHost.Children.Add(caption);

                    var list = new Border
                    {
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(12, 4, 12, 4),
                    };
                    list.SetResourceReference(Border.BackgroundProperty, "Brush.Subtle");
                    list.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");

                    var stack = new StackPanel();
                    // Voided items are left out of the list. The round's caption and box are still
                    // added.
                    foreach (var i in round.Where(i => !i.IsVoided))
                        stack.Children.Add(Line(i.ItemName, Loc.Money(i.LineTotal), i.ModifierText, i.Quantity));
                    list.Child = stack;
                    OrderHost.Children.Add(list);
                }
            }
            else
            {
                NoOrderBox.Visibility = Visibility.Visible;
                // A reserved table and a free table each get their own hint text, colors and icon.
                NoOrderText.Text = Loc.T(card.IsReserved ? "Tables.ReservedHint" : "Tables.NoOrderHint");
                NoOrderCircle.SetResourceReference(Border.BackgroundProperty, card.IsReserved ? "Brush.WarningSoft" : "Brush.SuccessSoft");
                NoOrderIcon.SetResourceReference(Control.ForegroundProperty, card.IsReserved ? "Brush.WarningText" : "Brush.SuccessText");
                NoOrderIcon.Data = (Geometry)FindResource(card.IsReserved ? "Icon.Calendar" : "Icon.Utensils");
            }

            // ---------------- actions
            OrderButtonText.Text = Loc.T(card.IsActive ? "Tables.AddItems" : "Tables.StartOrder");
            OrderButton.IsEnabled = !card.IsReserved; // must release first
            // Paying is offered only when an open order was found for the table.
            PayButton.Visibility = _selectedOrder != null ? Visibility.Visible : Visibility.Collapsed;
            ReserveButtonText.Text = Loc.T(card.IsReserved ? "Tables.Release" : "Tables.Reserve");
            // Reserve or release is offered only for tables that are not active. Reset is offered
            // only for active tables.
            ReserveButton.Visibility = card.IsActive ? Visibility.Collapsed : Visibility.Visible;
            ResetButton.Visibility = card.IsActive ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Prominent amount header card for the detail panel (accent background).</summary>
        private static FrameworkElement AmountCard(Order order)
        {
            var box = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 12, 16, 14),
            };
            box.SetResourceReference(Border.BackgroundProperty, "Brush.Accent");

            var stack = new StackPanel();
            var label = new TextBlock
            {
                Text = Loc.T("Dashboard.OpenOrdersLabel"),
                FontSize = 14,
                FontWeight = FontWeights.Medium,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OnAccentMuted");
            stack.Children.Add(label);

            var amount = new TextBlock
            {
                Text = Loc.Money(order.TotalAmount),
                FontSize = 34,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 2, 0, 0),
            };
            amount.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OnAccent");
            amount.SetResourceReference(TextBlock.FontFamilyProperty, "AppFontDisplay");
            stack.Children.Add(amount);

            var count = new TextBlock
            {
                Text = Loc.F("Tables.DishCount", order.ItemCount),
                FontSize = 13,
            };
            count.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OnAccentMuted");
            stack.Children.Add(count);

            box.Child = stack;
            return box;
        }

        private static FrameworkElement Line(string name, string amount, string? detail, int quantity)
        {
            // A DockPanel is used so the item name can take whatever width the quantity badge and
            // amount leave over.
            var row = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };

            var qty = new Border { Margin = new Thickness(0, 0, 12, 0) };
            qty.SetResourceReference(FrameworkElement.StyleProperty, "QtyBadge");
            var qtyText = new TextBlock { Text = quantity.ToString() };
            qtyText.SetResourceReference(FrameworkElement.StyleProperty, "QtyBadgeText");
            qty.Child = qtyText;
            DockPanel.SetDock(qty, Dock.Left);
            row.Children.Add(qty);

            var total = new TextBlock
            {
                Text = amount,
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(total, Dock.Right);

            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.Medium, FontSize = 15, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(detail))
            {
                var mod = new TextBlock { Text = detail };
                mod.SetResourceReference(FrameworkElement.StyleProperty, "Hint");
                names.Children.Add(mod);
            }

            // The amount is added before the names. This makes the names the last child, which
            // fills the middle space and wraps long item names.
            row.Children.Add(total);
            row.Children.Add(names);
            return row;
        }

        private void OnOrder(object sender, RoutedEventArgs e)
        {
            // The same call serves both cases: it starts a new order on a free table and adds
            // items to an active one, as the button label says.
            if (_selectedId != null) MainWindow.Current.StartOrder(_selectedId);
        }

        private void OnPay(object sender, RoutedEventArgs e)
        {
            // Uses the order loaded by ShowDetail for the table shown in the panel.
            if (_selectedOrder != null) Flows.Pay(_selectedOrder.Id);
        }

        private void OnReserve(object sender, RoutedEventArgs e)
        {
            if (_selectedId == null) return;
            string? result = null;
            // The lambda stores the new state in result. If Prompt.Try returns false, no toast is
            // shown and nothing is reloaded.
            if (!Prompt.Try(() => result = AppHost.Services.Tables.ToggleReserved(_selectedId, AppHost.CurrentUser)))
                return;

            // The toast depends on the returned state: RESERVED means the table was just reserved,
            // and anything else means it was released.
            Toast.Show(Loc.T(result == "RESERVED" ? "Tables.ReservedDone" : "Tables.ReleasedDone"), ToastKind.Info);
            // The reload refreshes the card, the counts and the panel. The selection survives
            // because it is matched by Id.
            Load();
        }

        private void OnReset(object sender, RoutedEventArgs e)
        {
            // Looks up the card from the last Load, so its Name is the one shown on screen.
            var card = _all.FirstOrDefault(t => t.Id == _selectedId);
            if (card == null) return;
            if (!Prompt.Confirm(Loc.F("Tables.ResetConfirm", card.Name), Loc.F("Tables.ResetTitle", card.Name), true, Loc.T("Tables.Reset")))
                return;

            // A table with an open bill may only be reset with a manager's PIN, and the reset is then
            // recorded under that manager. A table without an open bill is reset by the signed-in user.
            User? resetBy = AppHost.CurrentUser;
            // Whether a bill is open is asked from the service at this moment, not taken from the
            // card.
            if (AppHost.Services.Tables.HasOpenBill(card.Id))
            {
                resetBy = ManagerPinDialog.Authorize(Loc.F("Tables.ResetNeedsManager", card.Name));
                // If the manager PIN dialog gives no user, the reset is abandoned without any
                // message.
                if (resetBy == null) return;
            }

            if (Prompt.Try(() => AppHost.Services.Tables.Reset(card.Id, resetBy!)))
            {
                // Logs both the user the reset was recorded under and the signed-in user. The two
                // differ when a manager's PIN was used.
                Log.Info($"Table {card.Name} reset by {resetBy?.Username} (signed in: {AppHost.CurrentUser?.Username})");
                Toast.Success(Loc.F("Tables.ResetDone", card.Name));
                Load();
            }
        }
    }
}
