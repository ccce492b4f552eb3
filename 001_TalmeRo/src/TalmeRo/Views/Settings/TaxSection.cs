/*
 * Tax settings editor that turns the merchant's taxes into editable TaxRow items, recomputes a
 * sample after each change, and saves the rows back as TaxItem values. Each row gets UpdateExample
 * as its Changed callback, and collection changes also call it, so both field edits and added or
 * removed rows refresh the sample. Items converts rows to TaxItem, and the sample and OnSave both
 * use it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Common;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Core.Services;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Settings
{
    /// <summary>
    /// Tax settings: restaurant taxes may be a percentage or a fixed amount,
    /// and several can apply at once.
    /// </summary>
    public partial class TaxSection : UserControl
    {
        private readonly ObservableCollection<TaxRow> _rows = new ObservableCollection<TaxRow>();

        public TaxSection()
        {
            InitializeComponent();
            foreach (var t in AppHost.Services.Settings.Taxes)
                _rows.Add(Make(t.Name, t.IsPercentage ? 0 : 1, t.Value, t.LicenseNumber));
            TaxList.ItemsSource = _rows;
            _rows.CollectionChanged += (s, e) => UpdateExample();
            UpdateExample();
        }

        /// <summary>
        /// Any row not built here lacks the Changed callback and would not refresh the sample when
        /// edited.
        /// </summary>
        private TaxRow Make(string name, int type, decimal value, string license = null)
            => new TaxRow { Name = name, TypeIndex = type, Value = value, LicenseNumber = license,
                            Changed = UpdateExample };

        private void OnAdd(object sender, RoutedEventArgs e) => _rows.Add(Make(null, 0, 0m));

        private void OnRemove(object sender, RoutedEventArgs e)
        {
            // The remove button's DataContext is the row it belongs to.
            _rows.Remove((TaxRow)((FrameworkElement)sender).DataContext);
        }

        /// <summary>
        /// Names are trimmed, an empty value becomes 0, any type index other than 0 becomes fixed,
        /// and rows with blank names are kept, so OnSave stores them too.
        /// </summary>
        private System.Collections.Generic.List<TaxItem> Items() => _rows.Select(r => new TaxItem
        {
            Name = r.Name?.Trim(),
            Type = r.TypeIndex == 0 ? TaxItem.Percentage : TaxItem.Fixed,
            Value = r.Value ?? 0m,
            LicenseNumber = r.LicenseNumber
        }).ToList();

        /// <summary>Live “100 → tax → total” example sentence.</summary>
        private void UpdateExample()
        {
            EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The sample uses an amount of 100, passes 0 for the other two arguments, and counts
            // only rows that have a name.
            var sample = OrderCalculator.Compute(100m, 0m, 0m,
                Items().Where(t => !string.IsNullOrWhiteSpace(t.Name)));
            Example.Text = Loc.F("Tax.Example", Loc.Money(100m), Loc.Money(sample.Tax), Loc.Money(sample.Total));
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var svc = AppHost.Services.Settings;
            var m = svc.Merchant;
            m.TaxList = Items();
            if (!Prompt.Try(() => svc.SaveMerchant(m))) return;
            Log.Info("Taxes saved: " + string.Join(", ", m.TaxList.Select(t => t.Name + " " + t.Value)));
            Toast.Success(Loc.T("Common.SavedOk"));
        }

        /// <summary>One editable tax line.</summary>
        public class TaxRow : BindableBase
        {
            private string _name;
            private int _typeIndex;
            private decimal? _value;
            /// <summary>
            /// Make sets Changed as a public field; Name, TypeIndex and Value pass it to
            /// SetProperty, while LicenseNumber has no callback, so editing it does not refresh the
            /// sample.
            /// </summary>
            public System.Action Changed;
            public string Name { get => _name; set => SetProperty(ref _name, value, () => Changed?.Invoke()); }
            public int TypeIndex { get => _typeIndex; set => SetProperty(ref _typeIndex, value, () => Changed?.Invoke()); }
            public decimal? Value { get => _value; set => SetProperty(ref _value, value, () => Changed?.Invoke()); }
            public string LicenseNumber { get; set; }
        }
    }
}
