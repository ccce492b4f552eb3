/*
 * A four-step setup wizard that collects store settings, store details, an owner account and a
 * store template, then creates the store in one call. The constructor fills the pickers, builds
 * the template cards and shows step 0. Next validates the visible step before moving on, and on
 * the last step Finish packs every input into a SetupRequest and closes the window. _step holds
 * the visible index that Show, Validate, OnBack and OnNext share. A language change is saved to
 * the device settings, and the cards and step list are rebuilt so their text follows the new
 * language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.CustomControl;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Core.Services;
using GarraRia.Devices;
using GarraRia.Infrastructure;

namespace GarraRia.Views
{
    /// <summary>
    /// Initial setup wizard.
    /// </summary>
    public partial class SetupWindow : AppWindow
    {
        private readonly StackPanel[] _steps;
        private int _step;
        /// <summary>
        /// Loaded once per window; each card's Tag holds one template's Id.
        /// </summary>
        private readonly List<StoreTemplate> _templates = SetupService.Templates();

        public SetupWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => CustomerDisplay.KeepClear(this);
            // The array order fixes what each index means: Validate's cases 0 to 2 and Show's
            // last-step test both depend on it.
            _steps = new[] { Step1, Step2, Step3, Step4 };

            // Step 1 — store
            LanguageBox.ItemsSource = Loc.Languages;
            LanguageBox.SelectedValue = Loc.CurrentCode;
            CurrencyBox.ItemsSource = Money.Currencies.Select(kv => kv.Key + "  " + kv.Value).ToList();
            CurrencyBox.SelectedIndex = DefaultCurrencyIndex();
            TaxNameBox.Text = Loc.T("Setup.DefaultTaxName");
            TaxRateBox.Value = 0;

            // Step 4 — store type cards
            BuildTemplateCards();
            Show(0);
        }

        /// <summary>
        /// Reads the region's ISO currency code, falling back to "USD" when RegionInfo throws, and
        /// returns its position among the Money.Currencies keys, or 0 when that code is not listed.
        /// The index is only correct if the keys come out in the same order as the CurrencyBox
        /// items built from Money.Currencies.
        /// </summary>
        private static int DefaultCurrencyIndex()
        {
            string iso = "USD";
            try { iso = System.Globalization.RegionInfo.CurrentRegion.ISOCurrencySymbol; }
            catch (ArgumentException) { }
            var codes = Money.Currencies.Keys.ToList();
            int i = codes.IndexOf(iso);
            return i < 0 ? 0 : i;
        }

        private void BuildTemplateCards()
        {
            // Keyed by RestaurantType; any type not listed here gets Icon.Utensils.
            var icons = new Dictionary<string, string>
            {
                ["qsr"] = "Icon.Pizza", ["fast_casual"] = "Icon.Salad", ["casual"] = "Icon.Utensils",
                ["diner"] = "Icon.Croissant", ["steakhouse"] = "Icon.Flame", ["pub"] = "Icon.Beer",
                ["bbq"] = "Icon.Flame", ["fine_dining"] = "Icon.ChefHat", ["blank"] = "Icon.PackageOpen",
            };
            var tiles = new[] { "Blue", "Emerald", "Amber", "Rose", "Indigo" };
            int n = 0;
            // OrderBy is stable, so the blank template moves to the end and the others keep their
            // order.
            foreach (var t in _templates.OrderBy(t => t.Id == SetupService.BlankTemplateId ? 1 : 0))
            {
                // Tile colours repeat every five cards, so the sixth card (n = 5, 5 % 5 = 0) is
                // Blue again.
                string tile = tiles[n++ % tiles.Length];
                // The "casual" card starts checked. If no template has that type, no card is
                // checked and SelectedTemplateId returns null.
                var rb = new RadioButton
                {
                    Style = (Style)FindResource("StoreTypeCard"),
                    Tag = t.Id,
                    IsChecked = t.RestaurantType == "casual",
                };
                var icon = new Icon
                {
                    Data = (System.Windows.Media.Geometry)FindResource(icons.TryGetValue(t.RestaurantType, out var k) ? k : "Icon.Utensils"),
                    Width = 22, Height = 22,
                };
                // A resource reference, so the colour follows later changes to the brush resource.
                icon.SetResourceReference(Control.ForegroundProperty, "Brush.Tile" + tile + "Fg");
                var tileBox = new Border
                {
                    Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
                    HorizontalAlignment = HorizontalAlignment.Left, Child = icon,
                };
                tileBox.SetResourceReference(Border.BackgroundProperty, "Brush.Tile" + tile);
                var title = new TextBlock
                {
                    Text = Loc.T("Setup.Type." + t.RestaurantType),
                    FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 10, 0, 2), TextWrapping = TextWrapping.Wrap,
                };
                var hint = new TextBlock
                {
                    Text = t.Id == SetupService.BlankTemplateId
                        ? Loc.T("Setup.TypeHint.blank")
                        : Loc.F("Setup.TypeHint", t.Categories.Count, t.ItemCount),
                    FontSize = 12, TextWrapping = TextWrapping.Wrap,
                };
                hint.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
                rb.Content = new StackPanel { Children = { tileBox, title, hint } };
                TemplatePanel.Children.Add(rb);
            }
        }

        /// <summary>
        /// Shows only the chosen step, sets the Back and Next buttons, and rebuilds the step list
        /// so titles and the current marker stay up to date.
        /// </summary>
        private void Show(int step)
        {
            _step = step;
            for (int i = 0; i < _steps.Length; i++)
                _steps[i].Visibility = i == step ? Visibility.Visible : Visibility.Collapsed;

            // Hidden rather than Collapsed, so the button keeps its space and the layout does not
            // shift on step 0.
            BackButton.Visibility = step == 0 ? Visibility.Hidden : Visibility.Visible;
            NextButton.Content = Loc.T(step == _steps.Length - 1 ? "Setup.Finish" : "Common.Next");

            StepList.ItemsSource = Enumerable.Range(0, _steps.Length).Select(i => new StepItem
            {
                Number = i + 1,
                Title = Loc.T("Setup.Step" + (i + 1)),
                IsCurrent = i == step,
            }).ToList();
        }

        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            var lang = LanguageBox.SelectedValue as string;
            // Skips null and the current language. This also ignores the constructor setting
            // SelectedValue to the current code.
            if (lang == null || lang == Loc.CurrentCode) return;
            Loc.SetLanguage(lang);
            AppHost.Device.Current.Language = lang;
            AppHost.Device.Save(null);
            // Returns when this runs before the constructor has assigned _steps, because there are
            // no cards or step list to rebuild yet.
            if (_steps == null) return;
            // Read before clearing, because rebuilding the cards resets the check to the "casual"
            // default.
            var templateId = SelectedTemplateId();
            TemplatePanel.Children.Clear();
            BuildTemplateCards();
            foreach (RadioButton rb in TemplatePanel.Children.OfType<RadioButton>())
                rb.IsChecked = (string)rb.Tag == templateId;
            Show(_step);
        }

        private string SelectedTemplateId()
            => TemplatePanel.Children.OfType<RadioButton>()
                   .FirstOrDefault(r => r.IsChecked == true)?.Tag as string;

        private void OnBack(object sender, RoutedEventArgs e) { if (_step > 0) Show(_step - 1); }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            if (!Validate()) return;
            if (_step < _steps.Length - 1) { Show(_step + 1); return; }
            Finish();
        }

        private bool Validate()
        {
            switch (_step)
            {
                case 0:
                    // A null Value means no usable number was entered; zero is accepted and means
                    // no tax.
                    return TaxRateBox.Value.HasValue || Fail("Error.InvalidTaxRate", TaxRateBox);
                case 1:
                    return !string.IsNullOrWhiteSpace(StoreNameBox.Text) || Fail("Error.NameRequired", StoreNameBox);
                case 2:
                    // The trimmed username needs at least 2 characters; the password may be any
                    // non-empty text but must match the confirmation.
                    if (AdminUserBox.Text.Trim().Length < 2) return Fail("Error.UsernameRequired", AdminUserBox);
                    if (AdminPasswordBox.Password.Length < 1) return Fail("Error.PasswordEmpty", AdminPasswordBox);
                    return AdminPasswordBox.Password == AdminPassword2Box.Password || Fail("Error.PasswordMismatch", AdminPassword2Box);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Always returns false, so it can follow || as the failing branch of a check.
        /// </summary>
        private static bool Fail(string key, Control focus)
        {
            Prompt.Error(Loc.T(key));
            focus.Focus();
            return false;
        }

        private void Finish()
        {
            // Items read as code, two spaces, then name, so "EUR  Euro" gives "EUR"; with nothing
            // selected it uses "USD".
            string currency = (CurrencyBox.SelectedItem as string ?? "USD").Split(' ')[0];
            decimal rate = TaxRateBox.Value.GetValueOrDefault();
            var taxes = new List<TaxItem>();
            // A rate of zero sends an empty tax list.
            if (rate > 0)
                taxes.Add(new TaxItem
                {
                    Name = string.IsNullOrWhiteSpace(TaxNameBox.Text) ? Loc.T("Setup.DefaultTaxName") : TaxNameBox.Text.Trim(),
                    Value = rate,
                });
            // When Try returns false the method returns without logging or closing, so the wizard
            // stays open with its inputs.
            if (!Prompt.Try(() => AppHost.Services.Setup.Initialize(new SetupRequest
                {
                    RestaurantName = StoreNameBox.Text.Trim(),
                    Address = AddressBox.Text,
                    Phone = PhoneBox.Text,
                    CurrencyCode = currency,
                    Language = Loc.CurrentCode,
                    Taxes = taxes,
                    OwnerUsername = AdminUserBox.Text.Trim(),
                    OwnerName = AdminNameBox.Text,
                    OwnerPassword = AdminPasswordBox.Password,
                    TemplateId = SelectedTemplateId(),
                    TableCount = (int)TableCountBox.Value.GetValueOrDefault(),
                }))) return;
            Log.Info("Setup completed");
            Close();
        }

        /// <summary>
        /// One row in StepList; Show rebuilds these rows on every step change.
        /// </summary>
        public class StepItem
        {
            public int Number { get; set; }
            public string Title { get; set; }
            public bool IsCurrent { get; set; }
        }
    }
}
