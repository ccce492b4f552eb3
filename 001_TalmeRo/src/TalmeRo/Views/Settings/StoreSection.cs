/*
 * Store settings form that fills its boxes from the merchant settings and the store, shows a live
 * sample order number, and writes merchant and store back on save. The constructor fills the boxes
 * before it wires TextChanged and SelectionChanged, then calls UpdateExample once so a sample
 * shows from the start. The sample and the saved prefix fall back to the same OT prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Core.Services;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Settings
{
    public partial class StoreSection : UserControl
    {
        public StoreSection()
        {
            InitializeComponent();
            var m = AppHost.Services.Settings.Merchant;
            NameBox.Text = m.Name; AddressBox.Text = m.Address;
            PhoneBox.Text = m.Phone; EmailBox.Text = m.Email;
            // Currency picker: code + name, seeded to the store currency.
            CurrencyBox.ItemsSource = Money.Currencies.Select(c => c.Key + "  " + c.Value).ToList();
            // IndexOf gives -1 for a code missing from Money.Currencies, which leaves nothing
            // selected; the index matches because Keys and the item list enumerate the same
            // dictionary.
            CurrencyBox.SelectedIndex = Money.Currencies.Keys.ToList().IndexOf(m.CurrencyCode);
            OrderTypeBox.ItemsSource = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("SEQUENTIAL", Loc.T("Settings.OrderSequential")),
                new KeyValuePair<string, string>("TIMESTAMP", Loc.T("Settings.OrderTimestamp"))
            };
            // Any stored value other than TIMESTAMP, null included, shows as SEQUENTIAL.
            OrderTypeBox.SelectedValue = m.OrderNumberType == "TIMESTAMP" ? "TIMESTAMP" : "SEQUENTIAL";
            PrefixBox.Text = AppHost.Store.OrderPrefix;
            OrderTypeBox.SelectionChanged += (s, e) => UpdateExample();
            PrefixBox.TextChanged += (s, e) => UpdateExample();
            UpdateExample();
        }

        private void UpdateExample()
        {
            // Example: a prefix of " AB " with TIMESTAMP at 14:05:09 gives "AB-<yyyyMMdd>-140509";
            // a blank prefix becomes OT, and sequential always shows 0001.
            var prefix = string.IsNullOrWhiteSpace(PrefixBox.Text) ? "OT" : PrefixBox.Text.Trim();
            string timePart = (string)OrderTypeBox.SelectedValue == "TIMESTAMP"
                ? DateTime.Now.ToString("HHmmss") : "0001";
            OrderExample.Text = Loc.T("Settings.Example") + ": " + prefix + "-"
                + DateTime.Now.ToString("yyyyMMdd") + "-" + timePart;
        }

        private void OnSave(object sender, System.Windows.RoutedEventArgs e)
        {
            var svc = AppHost.Services.Settings;
            var m = svc.Merchant;
            m.Name = NameBox.Text; m.Address = AddressBox.Text.NullIfBlank();
            m.Phone = PhoneBox.Text.NullIfBlank(); m.Email = EmailBox.Text.NullIfBlank();
            // Items read "CODE  Name", so the text before the first space is the code; with no
            // selection the stored code stays as it was.
            if (CurrencyBox.SelectedItem is string cur) m.CurrencyCode = cur.Split(' ')[0];
            m.OrderNumberType = (string)OrderTypeBox.SelectedValue ?? "SEQUENTIAL";
            // If Prompt.Try returns false, the method returns before logging or showing the toast.
            // The merchant is saved before the store, so if SaveStore fails the merchant may
            // already be saved.
            if (!Prompt.Try(() => {
                svc.SaveMerchant(m);
                var store = AppHost.Store;
                // A blank prefix is stored as OT, the same fallback the example shows.
                store.OrderPrefix = PrefixBox.Text.NullIfBlank() ?? "OT";
                svc.SaveStore(store);
            })) return;
            Log.Info("Restaurant settings saved");
            Toast.Success(Loc.T("Common.SavedOk"));
        }
    }
}
