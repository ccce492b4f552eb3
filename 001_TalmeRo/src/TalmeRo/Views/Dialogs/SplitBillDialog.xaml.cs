/*
 * Splits a bill total across 2 to 20 guests, either evenly or with typed amounts, each guest with
 * its own payment method. Build recreates every row whenever the count changes and fills three
 * parallel lists of controls indexed by guest. ApplyMode switches each row between the calculated
 * share and an editable box, and UpdateRemaining enables OK only when the entries add up to the
 * total. OnOk turns the rows into PaymentLine objects exposed through Lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Core.Services;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    /// <summary>
    /// 分账：选「均分」或「自定义」并设定份数。
    /// 每一份可以独立标记收款方式 —— 一半现金一半刷卡是很常见的场景。
    /// </summary>
    public partial class SplitBillDialog : DialogWindow
    {
        private readonly decimal _total;
        private readonly List<TextBox> _amountBoxes = new List<TextBox>();
        private readonly List<ComboBox> _methodBoxes = new List<ComboBox>();
        private readonly List<TextBlock> _equalTexts = new List<TextBlock>();
        /// <summary>
        /// OnFewer and OnMore keep this between 2 and 20; after Build each list above holds exactly
        /// this many entries.
        /// </summary>
        private int _count = 2;

        public SplitBillDialog(decimal total)
        {
            InitializeComponent();
            _total = total;
            TotalText.Text = Loc.Money(total);
            Build();
        }

        public List<PaymentLine> Lines { get; private set; }
        private bool IsEqual { get { return EqualTab.IsChecked == true; } }

        #region rows

        private void Build()
        {
            CountText.Text = _count.ToString();

            // 重建前记下已选的收款方式，不然增减份数会把用户选好的清掉
            var remember = _methodBoxes.Select(b => b.SelectedIndex).ToList();

            _amountBoxes.Clear();
            _methodBoxes.Clear();
            _equalTexts.Clear();

            var panel = new StackPanel();
            // SplitEqually yields one share per guest, used for both the displayed share and the
            // custom box's starting text.
            var equal = OrderCalculator.SplitEqually(_total, _count);

            for (var i = 0; i < _count; i++)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                var label = new TextBlock
                {
                    Text = Loc.F("Split.GuestN", i + 1), FontWeight = FontWeights.Medium,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var equalText = new TextBlock
                {
                    Text = Loc.Money(equal[i]), FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0)
                };
                var box = new TextBox
                {
                    Text = Parse.FormatMoney(equal[i]), TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 0, 10, 0), Visibility = Visibility.Collapsed
                };
                // Typing re-runs UpdateRemaining; the Text assignments in ApplyMode trigger it as
                // well.
                box.TextChanged += (s, e) => UpdateRemaining();
                // A rebuilt row keeps the method index remembered for the same guest; new rows, or
                // rows with no selection, default to index 1 of PaymentMethod.Single.
                var method = new ComboBox
                {
                    ItemsSource = PaymentMethod.Single.Select(Loc.PaymentName).ToList(),
                    SelectedIndex = i < remember.Count && remember[i] >= 0 ? remember[i] : 1
                };
                Grid.SetColumn(equalText, 1);
                Grid.SetColumn(box, 1);
                Grid.SetColumn(method, 2);
                row.Children.Add(label);
                row.Children.Add(equalText);
                row.Children.Add(box);
                row.Children.Add(method);
                panel.Children.Add(row);
                _amountBoxes.Add(box);
                _methodBoxes.Add(method);
                _equalTexts.Add(equalText);
            }

            // Rows gets a one-item array holding the whole panel, so the newly built panel
            // replaces the old rows.
            Rows.ItemsSource = new[] { panel };
            ApplyMode();
        }

        /// <summary>按当前模式切换每行显示「计算器给的份额」还是「手填输入框」。</summary>
        private void ApplyMode()
        {
            var equalMode = IsEqual;
            var equal = OrderCalculator.SplitEqually(_total, _count);
            for (var i = 0; i < _count; i++)
            {
                _equalTexts[i].Visibility = equalMode ? Visibility.Visible : Visibility.Collapsed;
                _amountBoxes[i].Visibility = equalMode ? Visibility.Collapsed : Visibility.Visible;
                // Equal mode overwrites the boxes with the computed shares, so Entered reads the
                // even split and amounts typed earlier are lost when switching back to custom.
                if (equalMode) _amountBoxes[i].Text = Parse.FormatMoney(equal[i]);
            }
            UpdateRemaining();
        }

        private decimal Entered(int i)
        {
            decimal v;
            return Parse.TryMoney(_amountBoxes[i].Text, out v) ? v : 0m;
        }

        private void UpdateRemaining()
        {
            // Skips the check until Build has filled the lists for the current count.
            if (_amountBoxes.Count != _count) return;
            var sum = Enumerable.Range(0, _count).Sum(i => Entered(i));
            var remaining = Money.Round(_total - sum);
            RemainText.Text = Loc.Money(remaining);
            // Balanced means nothing remains after rounding and every guest pays more than zero,
            // unless the total itself is zero. Example: 10.00 split as 10.00 and 0 leaves 0
            // remaining but fails the per-guest test, so OK stays disabled.
            var balanced = remaining == 0m && Enumerable.Range(0, _count).All(i => Entered(i) > 0 || _total == 0m);
            RemainBox.SetResourceReference(BackgroundProperty,
                balanced ? "Brush.SuccessSoft" : "Brush.WarningSoft");
            RemainText.SetResourceReference(ForegroundProperty,
                balanced ? "Brush.SuccessText" : "Brush.WarningText");
            OkButton.IsEnabled = balanced;
        }

        #endregion

        private void OnMode(object sender, RoutedEventArgs e)
        {
            ApplyMode();
        }

        private void OnFewer(object sender, RoutedEventArgs e)
        {
            if (_count <= 2) return;
            _count--;
            Build();
        }

        private void OnMore(object sender, RoutedEventArgs e)
        {
            if (_count >= 20) return;
            _count++;
            Build();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // An unparseable amount becomes 0 through Entered, and a missing method selection
            // (index -1) falls back to the first method; OK is only enabled when the rows balance.
            Lines = Enumerable.Range(0, _count).Select(i => new PaymentLine
            {
                Method = PaymentMethod.Single[Math.Max(0, _methodBoxes[i].SelectedIndex)],
                Amount = Entered(i),
                Nickname = Loc.F("Split.GuestN", i + 1)
            }).ToList();
            Accept();
        }
    }
}
