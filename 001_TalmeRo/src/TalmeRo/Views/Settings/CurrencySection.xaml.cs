using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core;
using GarraRia.Core.Common;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Settings
{
    /// <summary>
    /// Settings → Currencies: the merchant's base currency (read-only — it is fixed in
    /// the Account section because every price in every catalogue is recorded in it)
    /// and the foreign currencies payments can be taken in.
    /// </summary>
    public partial class CurrencySection : UserControl
    {
        /// <summary>
        /// Currencies that can be selected: every ISO 4217 code the .NET cultures know about,
        /// minus the base. BCL data, already loaded — no network, no file; the operator
        /// still types whatever they want.
        /// </summary>
        static Dictionary<string, string> _names;
        static Dictionary<string, string> Names
        {
            get
            {
                // Built on first read and kept for the rest of the process; later reads return the
                // same dictionary.
                if (_names != null) return _names;
                var all = new Dictionary<string, string>();
                foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
                {
                    try
                    {
                        var region = new RegionInfo(culture.Name);
                        // Many cultures share a currency, so the first region seen for a code
                        // supplies its English name and later ones are ignored.
                        if (!all.ContainsKey(region.ISOCurrencySymbol)) all[region.ISOCurrencySymbol] = region.CurrencyEnglishName;
                    }
                    catch (ArgumentException)
                    {
                        // a handful of cultures cannot be turned into a RegionInfo — skip them
                    }
                }
                return _names = all;
            }
        }

        /// <summary>Offered first, and in this order, above the alphabetical rest.</summary>
        static readonly string[] Common = { "USD", "EUR", "CAD", "MXN", "GBP", "CNY", "JPY", "CHF", "AUD" };

        /// <summary>One of the selectable currencies, shown by its code.</summary>
        public class KnownCurrency
        {
            public string Code { get; set; }
            public string Name { get; set; }

            public override string ToString()
            {
                return Code;
            }
        }

        /// <summary>Display model for one editable row in the currency list.</summary>
        public class CurrencyRow : BindableBase
        {
            string _code;
            decimal? _rate;

            /// <summary>Whether the operator wants this currency offered at all. The table
            /// always keeps the currency; only its visibility at sale or refund changes.</summary>
            public bool Enabled { get; set; } = true;

            public CurrencyRow(string baseCode)
            {
                BaseCode = baseCode;
            }

            /// <summary>The merchant's base currency, shown in the "1 BASE = x …" inline text.</summary>
            public string BaseCode { get; }

            public string Code
            {
                get { return _code; }
                set { if (SetProperty(ref _code, value)) RaisePropertyChanged("Info"); }
            }

            public decimal? Rate
            {
                get { return _rate; }
                set { if (SetProperty(ref _rate, value)) RaisePropertyChanged("Info"); }
            }

            public string CleanCode
            {
                get { return (Code ?? "").Trim().ToUpperInvariant(); }
            }

            /// <summary>"US Dollar  ·  1 MXN = 0.058 USD" — the selected currency's name
            /// and the reciprocal of its rate, so the operator sees what one unit is worth.</summary>
            public string Info
            {
                get
                {
                    string name;
                    string currencyName = Names.TryGetValue(CleanCode, out name) ? name : "";
                    // A rate is base units per one foreign unit, so the inline text shows its
                    // reciprocal. For example, with base MXN and a USD rate of 17, it reads "1 MXN
                    // = 0.058824 USD". A missing, zero or negative rate shows no rate text, which
                    // also avoids dividing by zero.
                    string rate = string.IsNullOrEmpty(CleanCode) || Rate == null || Rate <= 0 ? ""
                        : "1 " + BaseCode + " = " + (1 / Rate.Value).ToString(
                            "0.######", Infrastructure.Loc.Culture) + " " + CleanCode;
                    // Empty parts are dropped so no lone separator is left when the name or the
                    // rate is unknown.
                    return string.Join("  ·  ", new[] { currencyName, rate }.Where(x => x.Length > 0));
                }
            }
        }

        readonly ObservableCollection<CurrencyRow> _rows = new ObservableCollection<CurrencyRow>();
        readonly string _baseCode;
        bool _refreshing;

        /// <summary>Every selectable currency, read from the framework.</summary>
        public List<KnownCurrency> Known { get; }

        public CurrencySection()
        {
            Infrastructure.AppHost.Services.Settings.Reload();
            var merchantCurrency = AppHost.Merchant?.CurrencyCode;
            // With no merchant currency the base is the empty string, and the converter's base
            // entry is keyed by it.
            _baseCode = string.IsNullOrWhiteSpace(merchantCurrency) ? "" : merchantCurrency.Trim().ToUpperInvariant();

            // Codes in Common sort by their index in that array; every other code gets 100, which
            // is past all of them, and then falls back to alphabetical order.
            Known = Names.Where(n => n.Key != _baseCode)
                         .OrderBy(n => { var i = Array.IndexOf(Common, n.Key); return i < 0 ? 100 : i; })
                         .ThenBy(n => n.Key)
                         .Select(n => new KnownCurrency { Code = n.Key, Name = n.Value })
                         .ToList();
            InitializeComponent();
            BaseRun.Text = _baseCode + " (" + Money.SymbolOf(_baseCode) + ")";

            foreach (var c in AppHost.Store.ForeignCurrencies)
                _rows.Add(new CurrencyRow(_baseCode) { Code = c.Code, Rate = c.Rate, Enabled = c.Enabled });
            RatesList.ItemsSource = _rows;
            // Subscribed after the initial fill, so loading the stored rows does not update the
            // empty state once per row; the call below sets it once.
            _rows.CollectionChanged += (s, e) => UpdateEmpty();
            UpdateEmpty();

            // On first load there is no previous pair to keep, so the converter starts at the
            // first foreign currency → base.
            RefreshConverter(false);
        }

        void UpdateEmpty()
        {
            NoRates.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void OnAdd(object sender, RoutedEventArgs e)
        {
            // Only the very first row is prefilled with USD, and never when USD is the base. Its
            // rate is left empty, so the converter does not change until a rate is typed.
            _rows.Add(new CurrencyRow(_baseCode) { Code = _rows.Count == 0 && _baseCode != "USD" ? "USD" : "", Rate = null });
        }

        void OnRemove(object sender, RoutedEventArgs e)
        {
            _rows.Remove((CurrencyRow)((FrameworkElement)sender).DataContext);
            // Removing a row can take away a currency the converter is using, so the pickers are
            // rebuilt while keeping whatever is still valid.
            RefreshConverter(true);
        }

        void OnInputChanged(object sender, RoutedPropertyChangedEventArgs<decimal?> e)
        {
            // The value event can fire while InitializeComponent is still building the tree,
            // before ConvertResult exists.
            if (ConvertResult == null) return;
            RefreshConverter(true);
        }

        /// <summary>
        /// The conversion pairs: the base currency (rate 1 — the pair's denominator) and
        /// every valid foreign row. Invalid rows are simply absent; "Save" explains why.
        /// </summary>
        List<KeyValuePair<string, decimal>> Currencies()
        {
            // The base is always at index 0 with rate 1. RefreshConverter relies on this index for
            // its default "to" choice.
            var list = new List<KeyValuePair<string, decimal>> { new KeyValuePair<string, decimal>(_baseCode, 1) };
            foreach (var r in _rows)
            {
                string code = r.CleanCode;
                if (code.Length == 0 || r.Rate == null || r.Rate.Value <= 0) continue;
                // The first valid row for a code wins, so a row repeating the base or an earlier
                // code is left out of the converter.
                if (list.All(x => x.Key != code)) list.Add(new KeyValuePair<string, decimal>(code, r.Rate.Value));
            }
            return list;
        }

        /// <summary>Rebuilds both pickers from the current foreign rows, keeping the
        /// working pair when it is still valid and a real distinct choice otherwise.</summary>
        void RefreshConverter(bool keepSelection)
        {
            // Setting ItemsSource and SelectedItem raises SelectionChanged. The flag makes
            // OnConvertChanged ignore those events, and the result is computed once at the end.
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                string from = keepSelection ? ConvertFrom.SelectedItem as string : null;
                string to = keepSelection ? ConvertTo.SelectedItem as string : null;
                var codes = Currencies().Select(c => c.Key).ToList();
                // The item lists are only replaced when the codes actually changed, so an
                // unrelated edit does not reset the pickers.
                if (!codes.SequenceEqual(ConvertFrom.Items.Cast<string>()))
                {
                    ConvertFrom.ItemsSource = codes;
                    ConvertTo.ItemsSource = codes;
                }
                // The fallback "from" is the first foreign currency. When only the base exists,
                // both pickers show the base.
                ConvertFrom.SelectedItem = from != null && codes.Contains(from) ? from
                    : codes.Count > 1 ? codes[1] : codes[0];
                ConvertTo.SelectedItem = to != null && codes.Contains(to) ? to : codes[0];
            }
            finally
            {
                _refreshing = false;
            }
            UpdateConverterResult();
        }

        void OnConvertChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshing) return;
            UpdateConverterResult();
        }

        void OnSwap(object sender, RoutedEventArgs e)
        {
            var from = ConvertFrom.SelectedItem;
            // Without the flag, the first assignment would compute a result for a half-swapped
            // pair.
            _refreshing = true;
            ConvertFrom.SelectedItem = ConvertTo.SelectedItem;
            ConvertTo.SelectedItem = from;
            _refreshing = false;
            UpdateConverterResult();
        }

        void UpdateConverterResult()
        {
            if (ConvertResult == null || ConvertFrom.SelectedItem == null || ConvertTo.SelectedItem == null) return;
            var pairs = Currencies();
            // A missing code gives a default pair whose Key is null; this is checked below.
            var from = pairs.FirstOrDefault(c => c.Key == (string)ConvertFrom.SelectedItem);
            var to = pairs.FirstOrDefault(c => c.Key == (string)ConvertTo.SelectedItem);
            if (from.Key == null || to.Key == null)
            {
                ConvertResult.Text = "";
                return;
            }
            decimal amount = ConvertAmount.Value ?? 0;
            // This converts through the base. For example, converting 10 USD at rate 17 to EUR at
            // rate 20 gives 10 × 17 / 20 = 8.5 EUR, and converting 10 USD to the base gives 170.
            decimal converted = Money.Round(amount * from.Value / to.Value);
            ConvertResult.Text = Infrastructure.Loc.ForeignMoney(from.Key, amount) + " = "
                + Infrastructure.Loc.ForeignMoney(to.Key, converted);
        }

        void OnSave(object sender, RoutedEventArgs e)
        {
            var list = new List<ForeignCurrency>();
            // A row with neither a code nor a rate is dropped silently. A row with only one of the
            // two is validated and rejected.
            foreach (var row in _rows.Where(r => !string.IsNullOrWhiteSpace(r.Code) || r.Rate != null))
            {
                string code = row.CleanCode;
                // The code is checked after trimming and upper-casing, and must consist of letters
                // only.
                if (code.Length == 0 || !code.All(char.IsLetter))
                {
                    Prompt.Error(Infrastructure.Loc.T("Fx.InvalidCode"));
                    return;
                }
                // The base currency counts as a duplicate. The first bad row stops the whole save,
                // and nothing is written.
                if (code == _baseCode || list.Any(c => c.Code == code))
                {
                    Prompt.Error(Infrastructure.Loc.F("Fx.DuplicateCode", code));
                    return;
                }
                decimal rate;
                // rate is assigned only when Rate has a value, because the null test
                // short-circuits.
                if (row.Rate == null || (rate = row.Rate.Value) <= 0)
                {
                    Prompt.Error(Infrastructure.Loc.F("Fx.InvalidRate", code));
                    return;
                }
                // Disabled rows are still saved with their rate; Enabled only controls whether the
                // currency is offered.
                list.Add(new ForeignCurrency { Code = code, Rate = rate, Enabled = row.Enabled });
            }

            // The JSON round trip produces a separate StoreSettings object, so the edits go to a
            // copy and not to AppHost.Store itself.
            var store = Json.Deserialize<StoreSettings>(Json.Serialize(AppHost.Store));
            store.ForeignCurrencies = list;
            if (Prompt.Try(() => AppHost.Services.Settings.SaveStore(StoreSettings.Normalize(store))))
                Infrastructure.Toast.Success(Infrastructure.Loc.T("Common.SavedOk"));
        }
    }
}
