using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GarraRia.CustomControl
{
    /// <summary>
    /// Top-level window with its own chrome: the content fills the window and the caption
    /// buttons (full screen, minimize, maximize, close) sit over its top right corner, 44 px
    /// each. In full screen the window is borderless over the whole screen and only the
    /// full-screen and close buttons remain.
    /// </summary>
    [TemplatePart(Name = PartFullScreen, Type = typeof(ButtonBase))]
    [TemplatePart(Name = PartMinimize, Type = typeof(ButtonBase))]
    [TemplatePart(Name = PartMaximize, Type = typeof(ButtonBase))]
    [TemplatePart(Name = PartClose, Type = typeof(ButtonBase))]
    public class AppWindow : Window
    {
        private const string PartFullScreen = "PART_FullScreen";
        private const string PartMinimize = "PART_Minimize";
        private const string PartMaximize = "PART_Maximize";
        private const string PartClose = "PART_Close";

        /// <summary>Borderless full-screen mode.</summary>
        public static readonly DependencyProperty IsFullScreenProperty =
            DependencyProperty.Register(
                nameof(IsFullScreen), typeof(bool), typeof(AppWindow),
                new PropertyMetadata(false, OnIsFullScreenChanged));

        /// <summary>
        /// State to return to when full screen ends. It is saved on entering, so leaving full
        /// screen from a maximized window maximizes it again.
        /// </summary>
        private WindowState _restoreState = WindowState.Normal;

        static AppWindow()
        {
            // Points the window at its style in Themes/Generic.xaml. Without it there is no
            // template, so none of the PART_ buttons exist.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(AppWindow), new FrameworkPropertyMetadata(typeof(AppWindow)));
        }

        /// <summary>Borderless full-screen mode.</summary>
        public bool IsFullScreen
        {
            get => (bool)GetValue(IsFullScreenProperty);
            set => SetValue(IsFullScreenProperty, value);
        }

        /// <summary>Raised after <see cref="IsFullScreen"/> changed.</summary>
        public event EventHandler FullScreenChanged;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Each part is optional: a template without one simply has no such button.
            if (GetTemplateChild(PartFullScreen) is ButtonBase full)
            {
                full.Click += (s, e) => IsFullScreen = !IsFullScreen;
            }

            if (GetTemplateChild(PartMinimize) is ButtonBase min)
            {
                min.Click += (s, e) => WindowState = WindowState.Minimized;
            }

            if (GetTemplateChild(PartMaximize) is ButtonBase max)
            {
                max.Click += (s, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }

            if (GetTemplateChild(PartClose) is ButtonBase close)
            {
                close.Click += (s, e) => Close();
            }
        }

        // The window has no caption of its own: a press on a free spot of the top strip moves it.
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // 44 matches the caption button size. Only a Normal window is dragged; a maximized or
            // full-screen one stays put.
            if (!IsFullScreen && WindowState == WindowState.Normal && e.GetPosition(this).Y < 44)
            {
                DragMove();
            }
        }

        // A POS window dragged onto the customer screen is put back (CustomerDisplay.KeepClear).
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            GarraRia.Devices.CustomerDisplay.KeepClear(this);
        }

        private static void OnIsFullScreenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = (AppWindow)d;

            if (window.IsFullScreen)
            {
                // Read before the state changes below. Reading it afterwards would record
                // Maximized every time.
                window._restoreState = window.WindowState;
                // Leaving Maximized first makes Windows size the borderless window over the taskbar.
                window.WindowState = WindowState.Normal;
                window.WindowStyle = WindowStyle.None;
                window.ResizeMode = ResizeMode.NoResize;
                window.WindowState = WindowState.Maximized;
            }
            else
            {
                // Same order as entering: Normal first, so a restored Maximized state is sized
                // again with the border back on.
                window.WindowState = WindowState.Normal;
                window.WindowStyle = WindowStyle.SingleBorderWindow;
                window.ResizeMode = ResizeMode.CanResize;
                window.WindowState = window._restoreState;
            }

            // Raised on both entering and leaving, after style and state are settled.
            window.FullScreenChanged?.Invoke(window, EventArgs.Empty);
        }
    }
}
