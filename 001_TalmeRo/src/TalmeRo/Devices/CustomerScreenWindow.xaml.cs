/*
 * Drives a customer-facing window that shows one of three panels picked from a display state: an
 * idle slideshow with a clock, a sale view with lines and totals, or a closed screen. Render is
 * the entry point: it sets panel visibility, runs the two timers only while idle, fills the texts,
 * and stops early unless the sale panel is visible. The slide list is loaded once in the
 * constructor. After that, each slide-timer tick advances a shared index and crossfades between
 * two image cells, with a flag recording which cell is in front. Closing the window stops both
 * timers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;

namespace GarraRia.Devices
{
    /// <summary>The second monitor: idle slideshow from the images folder with
    /// a clock, sale lines with totals / amount due / change, and a closed screen.</summary>
    public partial class CustomerScreenWindow : Window
    {
        private readonly DispatcherTimer _slideTimer = new DispatcherTimer();
        private readonly DispatcherTimer _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private List<string> _slides = new List<string>();
        /// <summary>
        /// Starts at -1 so the first NextSlide call lands on index 0.
        /// </summary>
        private int _slideIndex = -1;
        /// <summary>
        /// True while SlideA is the visible cell; NextSlide flips it after each crossfade.
        /// </summary>
        private bool _showingA;

        public string ImageFolder { get; set; }
        public int SlideSeconds { get; set; }

        public CustomerScreenWindow(string imageFolder, int slideSeconds)
        {
            InitializeComponent();

            // Interval is clamped to at least 3 seconds: slideSeconds 1 gives 3 s, and 10 gives 10
            // s.
            _slideTimer.Interval = TimeSpan.FromSeconds(Math.Max(3, slideSeconds));
            _slideTimer.Tick += (s, e) => NextSlide();

            // LoadSlides calls NextSlide once, so the first image appears at once rather than
            // after the first tick.
            LoadSlides(imageFolder);

            _clockTimer.Tick += (s, e) => UpdateClock();
            // Stops both timers so their ticks no longer update a closed window.
            Closed += (s, e) => { _slideTimer.Stop(); _clockTimer.Stop(); };
        }

        /// <summary>Place the window topmost over the given screen bounds
        /// (device pixels) without activating it.</summary>
        public void PlaceOn(System.Windows.Int32Rect bounds)
        {
            // EnsureHandle creates the native handle even if the window has not been shown yet, so
            // SetWindowPos always has a handle to work on.
            var handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            // Bounds go through unchanged as device pixels; the window becomes topmost without
            // being activated, so the active window stays as it is.
            NativeMethods.SetWindowPos(handle, NativeMethods.HWND_TOPMOST, bounds.X, bounds.Y,
                bounds.Width, bounds.Height, NativeMethods.SWP_NOACTIVATE);
        }

        public void Render(CustomerDisplayState s)
        {
            // A null state is treated the same as the idle state.
            if (s == null) s = CustomerDisplayState.Idle();

            IdlePanel.Visibility = s.Mode == DisplayMode.Idle ? Visibility.Visible : Visibility.Collapsed;
            ClosedPanel.Visibility = s.Mode == DisplayMode.Closed ? Visibility.Visible : Visibility.Collapsed;
            // Order, Bill and Paid share the sale panel; any other mode hides all three panels.
            SalePanel.Visibility = (s.Mode == DisplayMode.Order || s.Mode == DisplayMode.Bill
                                    || s.Mode == DisplayMode.Paid) ? Visibility.Visible : Visibility.Collapsed;

            // Timers run only while idle; UpdateClock is called now so the clock is not blank
            // until the first tick.
            if (s.Mode == DisplayMode.Idle)
            {
                _slideTimer.Start();
                _clockTimer.Start();
                UpdateClock();
            }
            else
            {
                _slideTimer.Stop();
                _clockTimer.Stop();
            }

            // Falls back to a fixed name when the service host is not set up.
            var store = Infrastructure.AppHost.Services?.Settings.RestaurantName ?? "TalmeRo";

            IdleTitle.Text = Loc.T("Display.Welcome");
            IdleStore.Text = store;
            ClosedText.Text = Loc.T("Display.Closed");
            ClosedStore.Text = store;

            // Idle and closed modes stop here, after only their own texts have been set.
            if (SalePanel.Visibility != Visibility.Visible) return;

            StoreText.Text = store;
            TitleText.Text = s.Title ?? "";
            TitleText.Visibility = string.IsNullOrEmpty(s.Title) ? Visibility.Collapsed : Visibility.Visible;
            ItemCountText.Text = Loc.F("Display.ItemCount", s.ItemCount);
            ItemCountChip.Visibility = s.ItemCount == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Builds a new list on every render that replaces the previous items; for example,
            // quantity 2 and name Tea give "2 × Tea".
            LinesList.ItemsSource = s.Lines
                .Select(l => new { text = l.Quantity + " × " + l.Name, amount = Loc.Money(l.Amount), detail = l.Detail ?? "" })
                .ToList();
            // Keeps the most recently added lines in view.
            LinesScroller.ScrollToEnd();

            // Summary rows are rebuilt from scratch on every render.
            SummaryRows.Children.Clear();
            // The subtotal block appears only when something sits between it and the total; with
            // no discount, no taxes and no tip, only the total is shown.
            bool hasDetail = s.Discount != 0 || s.Taxes.Count > 0 || s.Tip != 0;
            if (hasDetail)
            {
                AddRow(Loc.T("Order.Subtotal"), Loc.Money(s.Subtotal));
                if (s.Discount != 0) AddRow(Loc.T("Order.Discount"), "-" + Loc.Money(s.Discount), true);
                foreach (DisplayTax t in s.Taxes) AddRow(t.Name, Loc.Money(t.Amount));
                if (s.Tip != 0) AddRow(Loc.T("Order.Tip"), Loc.Money(s.Tip));
            }

            // Bill shows the amount due, Order shows the total, and every other sale mode (Paid)
            // shows a thank-you.
            TotalLabel.Text = s.Mode == DisplayMode.Bill ? Loc.T("Display.Due")
                            : s.Mode == DisplayMode.Order ? Loc.T("Display.Total")
                            : Loc.T("Display.ThankYou");
            TotalText.Text = Loc.Money(s.Total);

            // The paid and change texts are filled in every time, but their panel is visible only
            // in Paid mode.
            ChangePanel.Visibility = s.Mode == DisplayMode.Paid ? Visibility.Visible : Visibility.Collapsed;
            PaidLabel.Text = Loc.T("Display.Paid");
            PaidText.Text = Loc.Money(s.Paid);
            ChangeLabel.Text = Loc.T("Display.Change");
            ChangeText.Text = Loc.Money(s.Change);
            // The change row is hidden when Change is zero or negative; the paid row still shows.
            bool hasChange = s.Change > 0;
            ChangeLabel.Visibility = hasChange ? Visibility.Visible : Visibility.Collapsed;
            ChangeText.Visibility = hasChange ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateClock()
        {
            var now = DateTime.Now;
            IdleTime.Text = now.ToString("t", Loc.Culture);
            // Add the weekday when the culture's long date pattern lacks it.
            string d = now.ToString("D", Loc.Culture);
            // Matching "ddd" also covers "dddd", so the full weekday name is appended only when
            // the pattern has neither.
            if (!Loc.Culture.DateTimeFormat.LongDatePattern.Contains("ddd"))
                d += " " + now.ToString("dddd", Loc.Culture);
            IdleDate.Text = d;
        }

        /// <summary>
        /// Builds one summary row; saving gives both texts the Brush.Danger resource.
        /// </summary>
        private void AddRow(string label, string value, bool saving = false)
        {
            var dock = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var val = new System.Windows.Controls.TextBlock { Text = value, FontSize = 32 };
            if (saving)
                val.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Danger");
            // The value is docked right and added before the label, so the label, as the last
            // child, fills the remaining width and trims with an ellipsis.
            System.Windows.Controls.DockPanel.SetDock(val, System.Windows.Controls.Dock.Right);
            dock.Children.Add(val);
            var lab = new System.Windows.Controls.TextBlock
            {
                Text = label, FontSize = 32, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 16, 0)
            };
            lab.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                saving ? "Brush.Danger" : "Brush.TextSecondary");
            dock.Children.Add(lab);
            SummaryRows.Children.Add(dock);
        }

        // ---- Idle slideshow ---------------------------------------------

        private void LoadSlides(string folder)
        {
            try
            {
                // A missing or empty folder leaves the list empty, and the NoImage placeholder is
                // shown.
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    // Extensions are matched case-insensitively, and slides play in
                    // case-insensitive path order.
                    _slides = Directory.GetFiles(folder)
                        .Where(f => new[] { ".jpg", ".jpeg", ".png", ".bmp" }
                            .Contains(Path.GetExtension(f).ToLowerInvariant()))
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                // On failure the list keeps its earlier, empty value.
                Log.Error("Customer screen images", ex);
            }

            NoImage.Visibility = _slides.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NextSlide();
        }

        private void NextSlide()
        {
            // With no slides, timer ticks do nothing.
            if (_slides.Count == 0) return;
            // The index wraps around; with 3 slides, index 2 goes back to 0.
            _slideIndex = (_slideIndex + 1) % _slides.Count;

            BitmapImage bmp;
            try
            {
                bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file at EndInit, DecodePixelWidth caps the decoded width
                // at 1920 while keeping the aspect ratio, and Freeze makes the bitmap immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(_slides[_slideIndex]);
                bmp.DecodePixelWidth = 1920;
                bmp.EndInit();
                bmp.Freeze();
            }
            catch (Exception ex)
            {
                // An unreadable image is skipped with the cells left unchanged; the index has
                // already advanced, so the next tick tries the next file.
                Log.Error("Customer screen image " + _slides[_slideIndex], ex);
                return;
            }

            // Crossfade between the two image cells.
            var incoming = _showingA ? SlideB : SlideA;
            var outgoing = _showingA ? SlideA : SlideB;
            // Both 800 ms animations run together, fading the new cell in and the old cell out;
            // flipping the flag reverses their roles on the next tick.
            incoming.Source = bmp;
            incoming.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(800)));
            outgoing.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(800)));
            _showingA = !_showingA;
        }

        private static class NativeMethods
        {
            public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
            public const uint SWP_NOACTIVATE = 0x0010;

            [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
            public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
                int x, int y, int cx, int cy, uint flags);
        }
    }
}
