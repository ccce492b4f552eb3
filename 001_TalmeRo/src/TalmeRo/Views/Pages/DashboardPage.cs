/*
 * Home page code-behind that binds to a DashboardViewModel and asks it to Tick every ten seconds,
 * reloads it on navigation, and sends shortcut and recent-order clicks to other pages or an order
 * dialog. The timer runs only between Loaded and Unloaded, so a page that is not shown stops
 * ticking.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GarraRia.CustomControl;
using GarraRia.ViewModels;
using GarraRia.Views.Dialogs;

namespace GarraRia.Views.Pages
{
    /// <summary>
    /// Home screen: hero banner, shortcuts and recent orders.
    /// All numbers live in DashboardViewModel.
    /// </summary>
    public partial class DashboardPage : PageBase
    {
        private readonly DashboardViewModel _vm = new DashboardViewModel();
        private readonly DispatcherTimer _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };

        public DashboardPage()
        {
            InitializeComponent();
            DataContext = _vm;
            // Tick handles the timed refresh; Load handles navigation and the return from the
            // detail dialog.
            _clock.Tick += (s, e) => _vm.Tick();
            Loaded += (s, e) => _clock.Start();
            Unloaded += (s, e) => _clock.Stop();
        }

        public override void OnNavigatedTo() => _vm.Load();

        // -- layout ------------------------------------------------------

        /// <summary>Keep the banner gradient clipped to the rounded corners.</summary>
        private void OnHeroSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A clip geometry has a fixed size, so it is rebuilt on every resize; for a 300×120
            // banner this gives a 300×120 rectangle with corner radius 11 on both axes.
            HeroGrid.Clip = new System.Windows.Media.RectangleGeometry(new Rect(e.NewSize), 11, 11);
        }

        // -- navigation --------------------------------------------------

        private static void Go(string key) => MainWindow.Current.Navigate(key);

        private void OnNewOrder(object sender, RoutedEventArgs e) => Go("pos");
        private void OnTables(object sender, RoutedEventArgs e) => Go("tables");
        private void OnOrders(object sender, RoutedEventArgs e) => Go("orders");
        private void OnReports(object sender, RoutedEventArgs e) => Go("reports");

        private void OnOrderClick(object sender, RowClickEventArgs e)
        {
            // Clicks on items that are not OrderRow are ignored.
            if (!(e.Item is OrderRow row)) return;
            OrderDetailDialog.Show(row.Id);
            // Reloading after Show returns lets changes made in the dialog appear in the
            // dashboard.
            _vm.Load();
        }
    }
}
