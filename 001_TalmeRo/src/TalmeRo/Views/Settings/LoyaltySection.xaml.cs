/*
 * Edits the store's loyalty rules. The constructor copies AppHost.Store into the input boxes, and
 * each later change recomputes a worked earn and redeem example. Refresh builds a normalized
 * StoreSettings from the boxes alone and feeds it to the Loyalty calculations. OnSave checks tier
 * order, takes the current store, overwrites the loyalty fields from the form and passes the
 * normalized result to the settings service. _loading keeps Refresh from running once per box
 * while the constructor fills them.
 */
using System;
using System.Windows;
using GarraRia.Core;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Settings
{
    public partial class LoyaltySection
    {
        /// <summary>
        /// Stays true until every box holds its stored value. The constructor then clears it and
        /// calls Refresh once itself.
        /// </summary>
        private readonly bool _loading = true;

        public LoyaltySection()
        {
            InitializeComponent();

            var store = AppHost.Store;
            EnabledBox.IsChecked      = store.LoyaltyEnabled;
            PerCurrencyBox.Value      = store.PointsPerCurrency;
            SilverSpentBox.Value      = store.SilverMinSpent;
            GoldSpentBox.Value        = store.GoldMinSpent;
            SilverMultBox.Value       = store.SilverMultiplier;
            GoldMultBox.Value         = store.GoldMultiplier;
            RedeemPointsBox.Value     = store.RedeemPoints;
            RedeemValueBox.Value      = store.RedeemValue;
            MinRedeemBox.Value        = store.MinRedeemPoints;
            MaxPercentBox.Value       = store.MaxRedeemPercent;

            var merchant = AppHost.Merchant;
            string symbol = Money.SymbolOf(merchant?.CurrencyCode);
            PerCurrencyLabel.Text = Loc.F("Loyalty.PerCurrency", symbol);
            CurrencyText.Text     = merchant?.CurrencyCode;

            _loading = false;
            Refresh();
        }

        private StoreSettings Read()
        {
            // The store is round-tripped through JSON and only this form's fields are overwritten
            // afterwards. Any other StoreSettings fields therefore keep the values read from
            // AppHost.Store.
            var store = Json.Deserialize<StoreSettings>(Json.Serialize(AppHost.Store));

            store.LoyaltyEnabled     = EnabledBox.IsChecked == true;
            // Empty boxes fall back to 0 for amounts and minimum points, 1 for multipliers and
            // redeem value, 100 points per redemption and a 50 percent cap. Refresh uses the same
            // defaults, so the preview matches what would be saved.
            store.PointsPerCurrency  = PerCurrencyBox.Value ?? 0;
            store.SilverMinSpent     = SilverSpentBox.Value ?? 0;
            store.GoldMinSpent       = GoldSpentBox.Value ?? 0;
            store.SilverMultiplier   = SilverMultBox.Value ?? 1;
            store.GoldMultiplier     = GoldMultBox.Value ?? 1;
            store.RedeemPoints       = (int)(RedeemPointsBox.Value ?? 100);
            store.RedeemValue        = RedeemValueBox.Value ?? 1;
            store.MinRedeemPoints    = (int)(MinRedeemBox.Value ?? 0);
            store.MaxRedeemPercent   = (int)(MaxPercentBox.Value ?? 50);
            return store;
        }

        /// <summary>
        /// Adapts the numeric boxes' ValueChanged signature to the shared OnChanged handler.
        /// </summary>
        private void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<decimal?> e) { OnChanged(sender, e); }

        private void OnChanged(object sender, RoutedEventArgs e) { if (!_loading) Refresh(); }

        private void Refresh()
        {
            // This is built only from the form, not from AppHost.Store, and is used only for the
            // preview. Nothing built here is saved.
            var store = StoreSettings.Normalize(new StoreSettings
            {
                LoyaltyEnabled    = EnabledBox.IsChecked == true,
                PointsPerCurrency = PerCurrencyBox.Value ?? 0,
                SilverMinSpent    = SilverSpentBox.Value ?? 0,
                GoldMinSpent      = GoldSpentBox.Value ?? 0,
                SilverMultiplier  = SilverMultBox.Value ?? 1,
                GoldMultiplier    = GoldMultBox.Value ?? 1,
                RedeemPoints      = (int)(RedeemPointsBox.Value ?? 100),
                RedeemValue       = RedeemValueBox.Value ?? 1,
                MinRedeemPoints   = (int)(MinRedeemBox.Value ?? 0),
                MaxRedeemPercent  = (int)(MaxPercentBox.Value ?? 50)
            });

            Rules.IsEnabled = EnabledBox.IsChecked == true;
            Rules.Opacity   = Rules.IsEnabled ? 1 : 0.5;

            // Kuralla aynı hesap olduğu için kullanıcıya somut bir örnek göster.
            const decimal sampleTotal = 100;
            // Gives the points a customer holding 1000 points could spend on a 100 total under
            // these rules. The redeem sentence is shown only when this is above zero; otherwise
            // the no-redeem text is used.
            int redeemSample = Loyalty.MaxRedeemable(store, 1000, sampleTotal);

            ExampleText.Text = Loc.F("Loyalty.ExampleEarn", Loc.Money(sampleTotal),
                Loyalty.Earn(store, Loyalty.Standard, sampleTotal),
                Loyalty.Earn(store, Loyalty.Silver, sampleTotal),
                Loyalty.Earn(store, Loyalty.Gold, sampleTotal))
                + "\n" + (redeemSample > 0
                    ? Loc.F("Loyalty.ExampleRedeem", 1000, Loc.Money(sampleTotal), redeemSample, Loc.Money(Loyalty.RedeemAmount(store, redeemSample)))
                    : Loc.F("Loyalty.ExampleNoRedeem", 1000, Loc.Money(sampleTotal)));
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Empty tier boxes count as 0. For example, gold 500 with silver 1000 shows the error
            // and nothing is read or saved.
            if ((GoldSpentBox.Value ?? 0) < (SilverSpentBox.Value ?? 0))
            {
                Prompt.Error(Loc.T("Loyalty.LevelOrder"));
                return;
            }

            var store = Read();
            // Math.Round here uses its default round-half-to-even mode, so 1.234 becomes 1.23 and
            // 0.125 becomes 0.12.
            store.PointsPerCurrency = Math.Round(store.PointsPerCurrency, 2);

            if (!Prompt.Try(() => AppHost.Services.Settings.SaveStore(StoreSettings.Normalize(store)))) return;
            Toast.Success(Loc.T("Common.SavedOk"));
        }
    }
}
