/*
 * Shows one order's full detail in a modal dialog and lets staff act on it: confirm a pending
 * order, start payment, cancel it, refund it, void single lines and reprint kitchen or receipt
 * slips. Reload is the single refresh path; it fetches the order again by id and rebuilds the
 * heading, line list, totals, payments and button states, and every action calls it after the
 * service reports success. Cancel, refund and void each need a confirmation and a manager PIN
 * before the service call. Payment is not started here: the dialog sets a flag and closes, and
 * Show starts checkout only after the modal has returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Models;
using GarraRia.CustomControl;
using GarraRia.Devices;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;

namespace GarraRia.Views.Dialogs;

/// <summary>
/// Tab detail for one order: lines, totals, payments and the actions that
/// fit its status.
/// </summary>
public partial class OrderDetailDialog
{
    /// <summary>
    /// Id the dialog was opened with; each service call and print job uses it rather than the
    /// loaded order object.
    /// </summary>
    private readonly string _orderId;
    /// <summary>
    /// Snapshot from the last Reload, replaced on every refresh so status checks and labels match
    /// the stored order.
    /// </summary>
    private Order _order;
    /// <summary>
    /// Set only by OnPrimary when an open order is to be paid; Show reads it after the dialog
    /// closes.
    /// </summary>
    private bool _pay;

    private OrderDetailDialog(string orderId)
    {
        InitializeComponent();
        _orderId = orderId;
        Reload();
    }

    /// <summary>Shows the tab and, if the user asks to pay, moves on to checkout.</summary>
    public static void Show(string orderId)
    {
        // ShowModal blocks until the dialog closes, so the payment flow below starts only after
        // this window is gone, never on top of it.
        var dialog = new OrderDetailDialog(orderId) { Owner = MainWindow.Current };
        dialog.ShowModal();
        if (dialog._pay) Flows.Pay(orderId);
    }

    private void Reload()
    {
        // The order is fetched again on each call, so state changed by a confirm, cancel, refund
        // or void shows without any local patching.
        _order = AppHost.Services.Orders.Get(_orderId);
        if (_order == null) { Close(); return; }
        var row = new OrderRow(_order);

        TitleText.Text = row.TableLabel;
        // Builds a line such as "#123  ·  <date and time>  ·  <creator>", leaving out the creator
        // part when no name is stored.
        SubtitleText.Text = "#" + _order.OrderNumber + "  ·  " + _order.CreatedAt.ToString("g", Loc.Culture)
                            + (string.IsNullOrEmpty(_order.CreatedByName) ? "" : "  ·  " + _order.CreatedByName);
        StatusBadge.Content = row;
        // A refunded order hides the paid badge and shows the refunded badge instead, so only one
        // of the two is ever visible.
        PaidBadge.Visibility = _order.Paid && !_order.IsRefunded ? Visibility.Visible : Visibility.Collapsed;
        RefundedBadge.Visibility = _order.IsRefunded ? Visibility.Visible : Visibility.Collapsed;
        if (_order.IsRefunded)
            SubtitleText.Text += "\n" + Loc.F("Orders.RefundedInfo",
                                              _order.RefundedAt?.ToString("g", Loc.Culture), _order.RefundedBy, _order.RefundReason);
        PaidText.Text = _order.Paid ? Loc.PaymentName(_order.PaymentMethod) : "";

        // Each host panel is cleared before it is filled, so repeated reloads never stack
        // duplicate rows.
        ItemsHost.Children.Clear();
        // Lines are grouped by submission round in ascending order; items in rounds 2, 1, 2 give a
        // "Round 1" heading with one line, then "Round 2" with two.
        foreach (var group in _order.Items.GroupBy(i => i.SubmissionRound).OrderBy(g => g.Key).ToList())
        {
            var heading = new TextBlock { Text = Loc.F("Order.RoundN", group.Key), Margin = new System.Windows.Thickness(0, 10, 0, 4) };
            heading.SetResourceReference(StyleProperty, "Caption");
            ItemsHost.Children.Add(heading);
            foreach (var line in group) ItemsHost.Children.Add(BuildLine(line));
        }
        if (_order.Items.Count == 0)
        {
            var empty = new TextBlock { Text = Loc.T("Orders.NoItems"), Margin = new System.Windows.Thickness(0, 14, 0, 0) };
            empty.SetResourceReference(StyleProperty, "Muted");
            ItemsHost.Children.Add(empty);
        }

        // The notes row collapses when there are no kitchen notes, so no empty label takes space.
        NotesText.Text = string.IsNullOrWhiteSpace(_order.KitchenNotes) ? "" : Loc.T("Order.KitchenNotes") + ": " + _order.KitchenNotes;
        NotesText.Visibility = NotesText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        TotalsHost.Children.Clear();
        TotalsHost.Children.Add(Total(Loc.T("Order.Subtotal"), Loc.Money(_order.Subtotal)));
        if (_order.DiscountAmount > 0)
            TotalsHost.Children.Add(Total(Loc.T("Order.Discount"), "-" + Loc.Money(_order.DiscountAmount), danger: true));
        // When itemised tax lines exist each gets its own row; otherwise one row shows the order's
        // single tax amount.
        var lines = _order.TaxLines;
        if (lines.Count > 0)
            foreach (var line in lines)
                TotalsHost.Children.Add(Total(CustomerDisplay.TaxLabel(line), Loc.Money(line.Amount)));
        else
            TotalsHost.Children.Add(Total(Loc.T("Order.Tax"), Loc.Money(_order.TaxAmount)));
        if (_order.TipAmount > 0)
            TotalsHost.Children.Add(Total(Loc.T("Order.Tip"), Loc.Money(_order.TipAmount)));
        var rule = new Border { Margin = new System.Windows.Thickness(0, 4, 0, 10) };
        rule.SetResourceReference(StyleProperty, "Divider");
        TotalsHost.Children.Add(rule);
        // The grand total comes after the divider and uses the large style, which also drops its
        // bottom margin.
        TotalsHost.Children.Add(Total(Loc.T("Order.Total"), Loc.Money(_order.TotalAmount), big: true));

        PaymentsHost.Children.Clear();
        foreach (var p in _order.Payments)
        {
            PaymentsHost.Children.Add(Total(Loc.PaymentName(p.PaymentMethod) + (string.IsNullOrEmpty(p.ParticipantNickname) ? "" : " · " + p.ParticipantNickname),
                                            Loc.Money(p.Amount)));
            // ChangeAmount is nullable; GetValueOrDefault turns null into zero, so only a positive
            // change gets an indented, muted row under its payment.
            if (p.ChangeAmount.GetValueOrDefault() > 0)
                PaymentsHost.Children.Add(Total("    " + Loc.T("Payment.ChangeDue"), Loc.Money(p.ChangeAmount.Value), muted: true));
        }

        UpdateButtons();
    }

    /// <summary>
    /// Builds one line as a four-column grid: quantity badge, name with extras in the stretching
    /// column, line total, and a void button only when it applies.
    /// </summary>
    private FrameworkElement BuildLine(OrderItem item)
    {
        var grid = new Grid { Margin = new System.Windows.Thickness(0, 6, 0, 6), MinHeight = 44 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var badge = new Border { Margin = new System.Windows.Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        badge.SetResourceReference(StyleProperty, "QtyBadge");
        var count = new TextBlock { Text = item.Quantity.ToString() };
        count.SetResourceReference(StyleProperty, "QtyBadgeText");
        // Voided lines stay listed but greyed out, and their name and amount are struck through
        // below.
        if (item.IsVoided)
        {
            badge.SetResourceReference(Border.BackgroundProperty, "Brush.Muted");
            count.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        }
        badge.Child = count;
        grid.Children.Add(badge);

        var detail = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(detail, 1);
        var name = new TextBlock
        {
            Text = item.ItemName,
            FontSize = 15,
            FontWeight = System.Windows.FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap
        };
        if (item.IsVoided) name.TextDecorations = TextDecorations.Strikethrough;
        detail.Children.Add(name);
        // Joins only non-blank parts, so "No onions" with blank instructions gives "No onions",
        // and with "Extra hot" gives "No onions  ·  Extra hot".
        var extra = string.Join("  ·  ", new[] { item.ModifierText, item.SpecialInstructions }.Where(t => !string.IsNullOrWhiteSpace(t)));
        if (extra.Length > 0)
        {
            var modifiers = new TextBlock { Text = extra };
            modifiers.SetResourceReference(StyleProperty, "Hint");
            detail.Children.Add(modifiers);
        }
        grid.Children.Add(detail);

        var amount = new TextBlock
        {
            Text = Loc.Money(item.LineTotal),
            FontSize = 15,
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(12, 0, 0, 0)
        };
        if (item.IsVoided) amount.TextDecorations = TextDecorations.Strikethrough;
        Grid.SetColumn(amount, 2);
        grid.Children.Add(amount);

        // The void button appears only on open orders and on lines that are not already voided.
        if (_order.IsOpen && !item.IsVoided)
        {
            var trash = new Button
            {
                Margin = new System.Windows.Thickness(16, 0, 0, 0),
                ToolTip = Loc.T("Orders.VoidItem"),
                VerticalAlignment = VerticalAlignment.Center
            };
            trash.SetResourceReference(StyleProperty, "IconBtn.Danger");
            ControlHelper.SetIcon(trash, (System.Windows.Media.Geometry)FindResource("Icon.Trash2"));
            // The lambda keeps this line's item, so each button voids its own line.
            trash.Click += (s, e) => VoidItem(item);
            Grid.SetColumn(trash, 3);
            grid.Children.Add(trash);
        }
        return grid;
    }

    /// <summary>
    /// Builds one label and amount row; danger wins over muted, and with neither the big row
    /// colours its amount while normal rows colour their label.
    /// </summary>
    private static FrameworkElement Total(string label, string value, bool big = false, bool danger = false, bool muted = false)
    {
        var row = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, big ? 0 : 8) };
        var amount = new TextBlock
        {
            Text = value,
            FontWeight = big ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Medium
        };
        var text = new TextBlock
        {
            Text = label,
            FontWeight = big ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (big) { amount.FontSize = 24; text.FontSize = 18; }
        // The amount is added first and docked right, so the label added last fills the space left
        // of it.
        DockPanel.SetDock(amount, Dock.Right);

        var key = danger ? "Brush.Danger" : muted ? "Brush.TextMuted" : null;
        if (key != null)
        {
            amount.SetResourceReference(TextBlock.ForegroundProperty, key);
            text.SetResourceReference(TextBlock.ForegroundProperty, key);
        }
        else if (big) amount.SetResourceReference(TextBlock.ForegroundProperty, "Brush.PrimaryText");
        else text.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");

        row.Children.Add(amount);
        row.Children.Add(text);
        return row;
    }

    private void UpdateButtons()
    {
        // Pending is tested before the open branch, so a pending order always shows Confirm
        // whatever IsOpen returns.
        bool open = _order.IsOpen;
        CancelOrderButton.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        RefundButton.Visibility = _order.Paid && !_order.IsRefunded ? Visibility.Visible : Visibility.Collapsed;
        KitchenButton.Visibility = _order.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (_order.Status == OrderStatus.Pending)
        {
            PrimaryButton.Content = Loc.T("Orders.Confirm");
            PrimaryButton.IsEnabled = true;
        }
        else if (open)
        {
            PrimaryButton.Content = Loc.T("Orders.Pay");
            // Pay is disabled when every line is voided, because nothing is left to charge.
            PrimaryButton.IsEnabled = _order.Items.Any(i => !i.IsVoided);
        }
        else
        {
            PrimaryButton.Content = Loc.OrderStatus(_order.Status);
            PrimaryButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Follows the same branches as UpdateButtons, so the click does what the button label says.
    /// </summary>
    private void OnPrimary(object sender, RoutedEventArgs e)
    {
        if (_order.Status == OrderStatus.Pending)
        {
            if (Prompt.Try(() => AppHost.Services.Orders.SetStatus(_orderId, OrderStatus.Confirmed)))
            {
                Log.Info("Order " + _order.OrderNumber + " confirmed by " + AppHost.CurrentUser?.Username);
                Reload();
            }
            return;
        }
        // Only an open order sets the pay flag; Show then hands the id to checkout once the dialog
        // has closed.
        if (!_order.IsOpen) return;
        _pay = true;
        Close();
    }

    private void OnCancelOrder(object sender, RoutedEventArgs e)
    {
        if (!Prompt.Confirm(Loc.F("Orders.CancelConfirm", _order.DisplayNumber), Loc.T("Orders.CancelOrder"),
                            danger: true, okText: Loc.T("Orders.CancelOrder"))) return;
        var approver = ManagerPinDialog.Authorize(Loc.F("Orders.CancelNeedsManager", _order.DisplayNumber));
        if (approver == null) return;
        // Logging and reload happen only when Prompt.Try reports success; the log keeps both the
        // approving manager and the signed-in user.
        if (Prompt.Try(() => AppHost.Services.Orders.Cancel(_orderId, null, approver)))
        {
            Log.Info("Order " + _order.OrderNumber + " cancelled, approved by " + approver.Username
                     + " (signed in: " + AppHost.CurrentUser?.Username + ")");
            Reload();
        }
    }

    private async void OnRefund(object sender, RoutedEventArgs e)
    {
        if (!Prompt.Confirm(Loc.F("Orders.RefundConfirm", _order.DisplayNumber, Loc.Money(_order.TotalAmount)), Loc.T("Orders.Refund"), danger: true, okText: Loc.T("Orders.Refund"))) return;

        // A sale is rung up by whoever serves the table, but reversing one is a manager's call.
        var reason = InputDialog.Ask(Loc.T("Orders.Refund"), Loc.T("Orders.RefundReason"), maxLength: 200);

        // A null reason means the input dialog was dismissed, while an empty one was submitted
        // blank and is rejected with an error.
        if (reason == null) return;
        if (reason.Length == 0) { Prompt.Error(Loc.T("Error.RefundReasonRequired")); return; }

        var approver = ManagerPinDialog.Authorize(Loc.F("Orders.RefundNeedsManager", _order.DisplayNumber));
        if (approver == null) return;

        Order refunded = null;
        // The assignment inside the lambda fills refunded, and the early return on failure means
        // it is only read after a successful refund.
        if (!Prompt.Try(() => refunded = AppHost.Services.Orders.Refund(_orderId, reason, approver))) return;
        Log.Info($"Order {_order.OrderNumber} refunded {_order.TotalAmount}, approved by {approver.Username} (signed in: {AppHost.CurrentUser?.Username}): {reason}");

        // The window stays disabled while the terminal awaits run, so no second click can start
        // another refund; finally re-enables it even if a give-back throws.
        IsEnabled = false;
        var manual = new List<string>();
        try
        {
            // Card payments a terminal can handle go back through it;
            // everything else is listed for the clerk to hand back.
            var cards = refunded.Payments.Where(p => !string.IsNullOrEmpty(p.TransactionId)
                                                     && CardTerminals.Handles(p.PaymentMethod)).ToList();
            foreach (var payment in cards)
            {
                var charge = new CardCharge
                {
                    OrderNumber = _order.OrderNumber,
                    Amount = payment.Amount,
                    Currency = payment.Currency,
                    TransactionId = payment.TransactionId,
                    CardLastFour = payment.CardLastFour
                };
                // Card refunds go to the terminal one charge at a time, and any strings it returns
                // are added to the list for the clerk to hand back by hand.
                manual.AddRange(await CardChargeRefunds.GiveBackAsync(new[] { charge }));
            }
            // Each payment not sent to a terminal becomes a line such as method, optional foreign
            // amount, then the local amount.
            foreach (var payment in refunded.Payments.Except(cards))
                manual.Add(Loc.PaymentName(payment.PaymentMethod) + "  "
                           + (payment.ForeignAmount.HasValue ? Loc.ForeignMoney(payment.Currency, payment.ForeignAmount.Value) + " / " : "")
                           + Loc.Money(payment.Amount));
        }
        finally { IsEnabled = true; }

        // If anything must be handed back by hand the clerk gets the full list; otherwise a toast
        // reports the refunded total.
        if (manual.Count > 0) Prompt.Info(Loc.F("Orders.RefundGiveBack", string.Join("\n", manual)), Loc.T("Orders.Refund"));
        else Toast.Success(Loc.F("Orders.RefundDone", Loc.Money(refunded.TotalAmount)));

        Reload();
    }

    private void VoidItem(OrderItem item)
    {
        if (!Prompt.Confirm(Loc.F("Orders.VoidConfirm", item.ItemName), Loc.T("Orders.VoidItem"), danger: true, okText: Loc.T("Orders.VoidItem"))) return;
        var approver = ManagerPinDialog.Authorize(Loc.F("Orders.VoidNeedsManager", item.ItemName));
        if (approver == null) return;
        // The line is voided by its own id, and the log records its name and quantity with the
        // approver.
        if (Prompt.Try(() => AppHost.Services.Orders.VoidItem(item.Id, approver)))
        {
            Log.Info($"Void '{item.ItemName}' x{item.Quantity} on {_order.OrderNumber}, approved by {approver.Username} (signed in: {AppHost.CurrentUser?.Username})");
            Reload();
        }
    }

    private void OnPrintKitchen(object sender, RoutedEventArgs e)
    {
        // With several rounds, offer which one to reprint.
        var rounds = _order.Items.Where(i => !i.IsVoided).Select(i => i.SubmissionRound).Distinct().OrderBy(r => r).ToList();
        // With no live rounds nothing prints; with one round it prints at once without a menu.
        if (rounds.Count == 0) return;
        if (rounds.Count == 1) { PrintJobs.KitchenRounds(_orderId, rounds); return; }

        var menu = new ContextMenu { PlacementTarget = (System.Windows.UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        // AsEnumerable is needed so Reverse is the LINQ version and not List's in-place method;
        // rounds 1, 2, 3 list as 3, 2, 1, then a separator and "All rounds".
        foreach (var round in rounds.AsEnumerable().Reverse())
        {
            var item = new MenuItem { Header = Loc.F("Order.RoundN", round) };
            // Each menu item captures its own round value, so it reprints just that round.
            item.Click += (s, args) => PrintJobs.KitchenRounds(_orderId, new List<int> { round });
            menu.Items.Add(item);
        }
        var all = new MenuItem { Header = Loc.T("Orders.AllRounds") };
        all.Click += (s, args) => PrintJobs.KitchenRounds(_orderId, rounds);
        menu.Items.Add(new Separator());
        menu.Items.Add(all);
        menu.IsOpen = true;
    }

    private void OnPrintReceipt(object sender, RoutedEventArgs e) => PrintJobs.Receipt(_orderId, true, false);
}
