/*
 * Builds its tip and currency buttons from the view model, then redraws every display, outline and
 * quick-amount button whenever the view model raises PropertyChanged. Until the payment completes,
 * each change also reposts the bill to the customer screen. Keypad presses go through Append,
 * which edits whichever input the view model marks active, under that input's own rules.
 * Completion may first need a manager PIN, then passes ChargeOnTerminal to the view model so card
 * lines are charged, and finally prints a receipt or opens the drawer. Leaving while charges are
 * locked offers to give card charges back before Close resets the customer screen and runs the
 * owner's callback.
 */
namespace GarraRia.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarraRia.Core.Devices;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using GarraRia.CustomControl;
using GarraRia.Devices;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;
using GarraRia.Views.Dialogs;

/// <summary>
/// Payment form: complete the order with one or more payment methods,
/// a tip, a discount, member points and a split-bill choice.
/// </summary>
public partial class PaymentView : UserControl
{
    private readonly PaymentViewModel _vm;
    /// <summary>
    /// Callback from the owner, run by Close only after the customer screen has been set idle.
    /// </summary>
    private readonly Action _close;

    /// <summary>
    /// True only while the payment is not completed and either charges are locked or a card charge
    /// has an unknown outcome.
    /// </summary>
    public bool HasUnsettledCharges => !_vm.IsCompleted && (_vm.IsLocked || _vm.HasUnknownCharge);

    public PaymentView(Order order, Action close)
    {
        InitializeComponent();
        _vm = new PaymentViewModel(order);
        _close = close;
        DataContext = _vm;

        DiscountAmount.Content = AppHost.Services.Settings.CurrencySymbol;
        AddTipButtons();
        AddCurrencyButtons();

        _vm.PropertyChanged += OnVmChanged;
        // Called directly because PropertyChanged has not fired yet, so the first render would
        // otherwise be empty.
        UpdateDisplays();
        ShowOnCustomerScreen();
    }

    private void AddTipButtons()
    {
        foreach (var percent in _vm.TipPresets)
        {
            var button = new RadioButton
            {
                Style = (Style)FindResource("Segment"),
                GroupName = "Tip",
                Content = percent + "%",
                Tag = percent.ToString(),
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(14, 0, 14, 0),
            };
            button.Click += OnTip;
            // Inserting before the last child keeps the panel's final XAML element at the end;
            // with one existing child, presets land at 0, 1, 2 and keep their order.
            TipPanel.Children.Insert(TipPanel.Children.Count - 1, button);
        }
    }

    private void AddCurrencyButtons()
    {
        foreach (var currency in _vm.Currencies)
        {
            var button = new RadioButton
            {
                Style = (Style)FindResource("Segment"),
                GroupName = "Currency",
                Content = currency.Label,
                Tag = currency,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(14, 0, 14, 0),
            };
            // Only sets the view model; the checked state of every currency button is then
            // reconciled in UpdateDisplays.
            button.Click += (_, _) => _vm.Currency = ((CurrencyOption)button.Tag).Foreign;
            CurrencyPanel.Children.Add(button);
        }
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UpdateDisplays();
        // Once completed, the customer screen keeps the paid summary set in OnComplete instead of
        // being overwritten with the bill.
        if (!_vm.IsCompleted) ShowOnCustomerScreen();
    }

    private void ShowOnCustomerScreen() => CustomerDisplay.ShowBill(_vm.Title, _vm.Order, _vm.Amounts);

    private static void Outline(Border box, bool active)
    {
        // Resources rather than fixed brushes, so the outline follows the theme.
        if (active)
            box.SetResourceReference(Border.BorderBrushProperty, "Brush.Primary");
        else
            box.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
    }

    private void UpdateDisplays()
    {
        var symbol = AppHost.Services.Settings.CurrencySymbol;

        // Empty input shows as "0", followed by " %" in percent mode or the currency symbol in
        // amount mode.
        DiscountDisplay.Text = (string.IsNullOrEmpty(_vm.DiscountText) ? "0" : _vm.DiscountText)
            + (_vm.DiscountIsPercent ? " %" : " " + symbol);
        var tender = string.IsNullOrEmpty(_vm.TenderedText) ? "0.00" : _vm.TenderedText;
        // A foreign tender is prefixed by the currency code; a local one by the store symbol.
        TenderDisplay.Text = _vm.IsForeign ? _vm.Currency.Code + " " + tender : symbol + tender;
        foreach (var button in CurrencyPanel.Children.OfType<RadioButton>())
            button.IsChecked = ((CurrencyOption)button.Tag).Foreign == _vm.Currency;
        TipDisplay.Text = symbol + (string.IsNullOrEmpty(_vm.CustomTipText) ? "0.00" : _vm.CustomTipText);

        Outline(DiscountBox, _vm.DiscountInputActive);
        Outline(TipBox, _vm.TipInputActive);
        Outline(TenderBox, _vm.TenderInputActive);
        Outline(RedeemBox, _vm.RedeemInputActive);

        RedeemDisplay.Text = string.IsNullOrEmpty(_vm.RedeemText) ? "0" : _vm.RedeemText;

        CashPanel.Visibility = _vm.IsCash ? Visibility.Visible : Visibility.Collapsed;
        TipBox.Visibility = _vm.CustomTipSelected ? Visibility.Visible : Visibility.Collapsed;
        foreach (var button in TipPanel.Children.OfType<RadioButton>())
            button.IsChecked = decimal.Parse((string)button.Tag!) == _vm.TipPercent;

        // Quick buttons are rebuilt on every change, so clearing first avoids duplicates; they
        // exist only for cash.
        QuickPanel.Children.Clear();
        if (_vm.IsCash)
        {
            AddQuick(Loc.T("Payment.Exact"), () => _vm.SetExactTender());
            foreach (var amount in _vm.QuickAmounts)
            {
                var value = amount;
                // Dropping ".00" shortens whole amounts, so a value formatted as 20.00 becomes a
                // "20" label.
                AddQuick(Loc.Money(value).Replace(".00", ""), () => _vm.SetTender(value));
            }
        }
    }

    private void AddQuick(string text, Action action)
    {
        var button = new Button
        {
            Style = (Style)FindResource("Btn.Outline"),
            Content = text,
            Height = 46,
            MinWidth = 64,
            Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(0, 0, 6, 6),
            Focusable = false,
        };
        // Radius 23 is half the 46 height, which rounds the ends fully.
        ControlHelper.SetCornerRadius(button, new CornerRadius(23));
        button.Click += (_, _) => action();
        QuickPanel.Children.Add(button);
    }

    // ------------------------------------------------------------------ clicks

    private void OnPickDiscount(object sender, MouseButtonEventArgs e) => _vm.ActiveInput = PaymentViewModel.InputDiscount;
    private void OnPickTip(object sender, MouseButtonEventArgs e) => _vm.ActiveInput = PaymentViewModel.InputTip;
    private void OnPickTender(object sender, MouseButtonEventArgs e) => _vm.ActiveInput = PaymentViewModel.InputTender;
    private void OnPickRedeem(object sender, MouseButtonEventArgs e) => _vm.ActiveInput = PaymentViewModel.InputRedeem;

    private void OnPickMember(object sender, RoutedEventArgs e)
    {
        var member = MemberPickerDialog.Pick(MainWindow.Current);
        // Null means the picker was cancelled.
        if (member is null) return;

        if (!member.IsActive)
        {
            Prompt.Error(Loc.T("Error.MemberInactive"));
            return;
        }

        _vm.SelectMember(member);
    }

    private void OnRemoveMember(object sender, RoutedEventArgs e)
    {
        _vm.ClearMember();
        // The redeem input has no meaning without a member, so focus moves to the tender box.
        if (_vm.ActiveInput == PaymentViewModel.InputRedeem) _vm.ActiveInput = PaymentViewModel.InputTender;
    }

    private void OnMaxRedeem(object sender, RoutedEventArgs e) => _vm.UseMaxPoints();

    private void OnDiscountMode(object sender, RoutedEventArgs e)
    {
        // An indeterminate check state counts as amount mode.
        _vm.DiscountIsPercent = DiscountPercent.IsChecked ?? false;
        _vm.ActiveInput = PaymentViewModel.InputDiscount;
    }

    private void OnTip(object sender, RoutedEventArgs e)
        => _vm.SetTip(decimal.Parse((string)((RadioButton)sender).Tag!));

    private void OnKey(object sender, RoutedEventArgs e) => Append((string)((Button)sender).Content);

    private void Append(string key)
    {
        var text = _vm.ActiveText ?? "";
        if (_vm.ActiveInput == PaymentViewModel.InputRedeem)
        {
            // Whole points only, with a sane ceiling.
            if (key == "." || text.Length + key.Length > 7) return;
            if (text.Length == 0) key = key.TrimStart('0');
            _vm.ActiveText = text + key;
            return;
        }

        if (key == ".")
        {
            if (text.Contains(".")) return;
            // A leading dot becomes "0.".
            text = text.Length == 0 ? "0." : text + ".";
        }
        else
        {
            // A lone "0" is replaced, so pressing "0" then "5" gives "5", not "05".
            if (text == "0") text = "";

            // At most two decimals.
            var dot = text.IndexOf('.');
            // For "12.3" plus "45", dot is 2 and 4-2-1+2 = 3 decimals, so the key is rejected;
            // without a dot, the whole part is capped at 8 characters.
            if (dot >= 0 && text.Length - dot - 1 + key.Length > 2) return;
            if (dot < 0 && text.Length + key.Length > 8) return;
            // "00" on empty input would only add leading zeros, so it is ignored.
            if (key == "00" && text.Length == 0) return;

            text += key;
        }

        // Percent discounts are clamped, so typing "150" stores "100".
        if (_vm.ActiveInput == PaymentViewModel.InputDiscount
            && _vm.DiscountIsPercent
            && Parse.TryDecimal(text, out var percent) && percent > 100m)
            text = "100";

        _vm.ActiveText = text;
    }

    private void OnBackspace(object sender, RoutedEventArgs e)
    {
        var text = _vm.ActiveText ?? "";
        // Removes the last character and does nothing on empty input.
        if (text.Length > 0) _vm.ActiveText = text.Substring(0, text.Length - 1);
    }

    private void OnClearKey(object sender, RoutedEventArgs e) => _vm.ActiveText = "";

    private void OnSplit(object sender, RoutedEventArgs e)
    {
        var dialog = new SplitBillDialog(_vm.Total) { Owner = MainWindow.Current! };
        // The split lines are applied only when the dialog is confirmed.
        if (dialog.ShowModal()) _vm.SetSplit(dialog.Lines);
    }

    private void OnRemoveSplit(object sender, RoutedEventArgs e) => _vm.ClearSplit();

    private void OnComplete(object sender, RoutedEventArgs e)
    {
        if (!_vm.CanComplete) return;

        // A discount over the manual limit needs a manager.
        if (_vm.DiscountNeedsApproval)
        {
            var manager = ManagerPinDialog.Authorize(
                Loc.F("Payment.DiscountNeedsManager", Loc.Money(_vm.ManualDiscountPart)));
            if (manager is null) return;

            _vm.ApproveDiscount(manager);
            Log.Info($"Discount {_vm.ManualDiscountPart} approved by {manager.Username} for {AppHost.CurrentUser?.Username}");
        }

        var done = false;
        // The lambda writes done, so this stops unless Prompt.Try reports success and Complete
        // also returned true.
        if (!Prompt.Try(() => done = _vm.Complete(ChargeOnTerminal)) || !done) return;

        var paid = _vm.PaidOrder;
        // Tendered falls back to the line amount when no tender is recorded, and change falls back
        // to 0.
        CustomerDisplay.ShowPaid(paid.TotalAmount,
            paid.Payments.Sum(p => p.TenderedAmount ?? p.Amount),
            paid.Payments.Sum(p => p.ChangeAmount ?? 0));
        Log.Info($"Paid {paid.OrderNumber} {paid.TotalAmount} {paid.PaymentMethod} by {AppHost.CurrentUser?.Username}");

        // Auto-print takes precedence, and the drawer is opened directly only when auto-print is
        // off and a cash-like line exists.
        if (AppHost.Store.AutoPrintReceipt)
            PrintJobs.Receipt(paid.Id, false, true);
        else if (AppHost.Store.OpenDrawerOnCash
                 && paid.Payments.Any(p => PaymentMethod.IsCashLike(p.PaymentMethod)))
            PrintJobs.Drawer();
    }

    /// <summary>False when the terminal charge did not go through; otherwise records the card details on the line.</summary>
    private static bool ChargeOnTerminal(PaymentLine line, CardAttempt attempt)
    {
        // Lines the terminal does not handle, or with no positive amount, pass through unchanged
        // as successful.
        if (!CardTerminals.Handles(line.Method) || line.Amount <= 0) return true;

        if (!CardTerminalDialog.Charge(line.Amount, attempt, out var result)) return false;
        // A successful charge with no result still counts as success, but no card details are
        // recorded.
        if (result is null) return true;

        line.TransactionId = result.PaymentId;
        // The provider comes from the current terminal's driver, or null when there is none.
        line.Provider = ((IDevice?)CardTerminals.Current)?.Setup.Profile.Driver;
        line.CardBrand = result.CardBrand;
        line.CardLastFour = result.Last4;
        return true;
    }

    private void OnPrintReceipt(object sender, RoutedEventArgs e)
        => PrintJobs.Receipt(_vm.PaidOrder.Id, true, false);

    private async void OnBack(object sender, RoutedEventArgs e)
    {
        // Closing on a card whose state is unknown could send the customer out
        // paying in cash while the card did go through, so say so first.
        if (_vm.HasUnknownCharge
            && !Prompt.Confirm(Loc.T("Payment.UnknownLeave"), danger: true))
            return;

        // Card charges already taken are given back before the form closes;
        // any that cannot be reversed are listed for a manual refund.
        if (!_vm.IsLocked)
        {
            // With no locked charges there is nothing to give back.
            Close();
            return;
        }

        var charges = _vm.PendingCharges;
        // The same total appears in the confirmation and in the success toast.
        var total = charges.Sum(l => l.Amount);
        if (!Prompt.Confirm(Loc.F("Payment.DiscardCharged", Loc.Money(total)), danger: true))
            return;

        // Frozen until the terminal answers, or the operator can close the form
        // while the reversal is still in flight.
        IsEnabled = false;
        List<string> failed;
        try { failed = await CardChargeRefunds.GiveBackAsync(charges); }
        finally { IsEnabled = true; }

        if (failed.Count > 0)
            Prompt.Error(Loc.F("Payment.RefundManually", string.Join("\n", failed)));
        else
            Toast.Success(Loc.F("CardTerminal.RefundOk", Loc.Money(total)));

        Close();
    }

    private void OnDone(object sender, RoutedEventArgs e) => Close();

    private void Close()
    {
        // The customer screen is reset before the owner's callback runs.
        CustomerDisplay.ShowIdle();
        _close();
    }
}
