/*
 * Hosts the settings sections: the Tag of the checked navigation radio button chooses which newly
 * built section control fills SectionHost. Each time the page is shown it selects the first
 * navigation button.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Views.Settings;

namespace GarraRia.Views.Pages
{
    public partial class SettingsPage : PageBase
    {
        public SettingsPage()
        {
            InitializeComponent();
        }

        public override void OnNavigatedTo()
        {
            // Open on the first section.
            var first = Nav.Children.OfType<RadioButton>().First();
            // Setting IsChecked to true on a button that is already checked raises no Checked
            // event, so OnNav is called directly to rebuild the section.
            if (first.IsChecked == true) OnNav(first, null);
            else first.IsChecked = true;
        }

        private void OnNav(object sender, RoutedEventArgs e)
        {
            var tag = (string)((RadioButton)sender).Tag;
            // Each navigation creates a fresh section instance, and an unknown tag falls back to
            // the store section.
            SectionHost.Content = tag switch
            {
                "store" => new StoreSection(),
                "tax" => new TaxSection(),
                "currency" => new CurrencySection(),
                "tables" => new TablesSection(),
                "checkout" => new CheckoutSection(),
                "loyalty" => new LoyaltySection(),
                "printer" => new PrinterSection(),
                "devices" => new DevicesSection(),
                "general" => new GeneralSection(),
                "users" => new UsersSection(),
                "data" => new DataSection(),
                _ => new StoreSection()
            };
            // A newly shown section starts at the top instead of the previous scroll position.
            Scroller.ScrollToTop();
        }
    }
}
