/*
 * Lock screen that unlocks with a PIN typed on the pad or keyboard, or with a username and
 * password, checked through the user service. A valid user goes to the onUnlock callback and
 * sign-out goes to onSignOut, both supplied by the caller. _passwordMode picks the visible panel
 * and how keyboard input is routed. Only SetMode changes it, and SetMode forces password mode
 * whenever the user service reports the PIN pad locked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using GarraRia.Infrastructure;

namespace GarraRia.Views
{
    // Lock screen: unlock the till with a PIN or a password, or sign out.
    public partial class LockView : UserControl
    {
        /// <summary>
        /// Digits beyond this length are ignored by Append.
        /// </summary>
        private const int MaxPin = 6;
        private readonly Action<User> _onUnlock;
        private readonly Action _onSignOut;
        /// <summary>
        /// Digits entered so far; emptied after every PIN submit and on Escape.
        /// </summary>
        private string _pin = "";
        private bool _passwordMode;

        public LockView(Action<User> onUnlock, Action onSignOut)
        {
            InitializeComponent();
            _onUnlock = onUnlock;
            _onSignOut = onSignOut;
            StoreText.Text = AppHost.Services.Settings.RestaurantName;
            UserText.Text = Loc.F("Lock.LockedBy", AppHost.CurrentUser?.Name);
            UsernameBox.Text = AppHost.CurrentUser?.Username ?? "";
            SetMode(password: false);
            // In PIN mode the control itself takes focus so typed digits and keys reach OnText and
            // OnKey.
            Loaded += (_, _) => { if (!_passwordMode) Focus(); };
        }

        private void SetMode(bool password)
        {
            bool pinLocked = AppHost.Services.Users.PinLocked;
            if (pinLocked) password = true;   // the numeric pad is off entirely

            _passwordMode = password;
            PinPanel.Visibility = password ? Visibility.Collapsed : Visibility.Visible;
            PasswordPanel.Visibility = password ? Visibility.Visible : Visibility.Collapsed;
            ModeButton.Content = Loc.T(password ? "Lock.UsePin" : "Lock.UsePassword");
            ModeButton.Visibility = pinLocked ? Visibility.Collapsed : Visibility.Visible;
            // Clears any old error on each mode switch; the locked message is shown again just
            // below when it still applies.
            ErrorBox.Visibility = Visibility.Collapsed;
            if (pinLocked) ShowError(Loc.T("Error.PinLocked"));
            if (password)
            {
                // Deferred so the password box takes focus after the panels switch.
                Dispatcher.BeginInvoke(new Action(() => PasswordBox.Focus()), DispatcherPriority.Input);
            }
            else Focus();
        }

        private void OnToggleMode(object sender, RoutedEventArgs e) => SetMode(password: !_passwordMode);

        /// <summary>
        /// One dot per entered digit, e.g. three digits show "●●●".
        /// </summary>
        private void Refresh() => Dots.Text = new string('●', _pin.Length);

        private void Append(char digit)
        {
            if (_pin.Length >= MaxPin) return;
            _pin += digit;
            ErrorBox.Visibility = Visibility.Collapsed;
            Refresh();
        }

        /// <summary>
        /// Digit buttons carry their digit as Content; the first character is appended.
        /// </summary>
        private void OnDigit(object sender, RoutedEventArgs e) => Append(((string)((Button)sender).Content)[0]);

        private void OnBackspace(object sender, RoutedEventArgs e)
        {
            if (_pin.Length > 0) _pin = _pin.Substring(0, _pin.Length - 1);
            Refresh();
        }

        private void OnSubmitPin(object sender, RoutedEventArgs e)
        {
            User? user = null;
            bool failureLockedThePad = false;
            try { user = AppHost.Services.Users.AuthenticateByPin(_pin); }
            catch (BusinessException ex) { failureLockedThePad = ex.Message == "Error.PinLocked"; }
            // The entered PIN is discarded in every outcome, success included.
            _pin = "";
            Refresh();
            if (failureLockedThePad)
            {
                Log.Info("PIN unlock turned off after " + UserService.MaxPinFailures
                    + " wrong PINs");
                // If the user service now reports PinLocked, SetMode also hides the mode button
                // and shows the locked message.
                SetMode(password: true);
            }
            else if (user == null) ShowError(Loc.T("Lock.WrongPin"));
            else _onUnlock(user);
        }

        private void OnSubmitPassword(object sender, RoutedEventArgs e)
        {
            User? user = null;
            // Any BusinessException is treated as bad credentials. The username stays in its box
            // and the password is always cleared.
            try { user = AppHost.Services.Users.Authenticate(UsernameBox.Text, PasswordBox.Password); }
            catch (BusinessException) { }
            PasswordBox.Clear();
            if (user == null) ShowError(Loc.T("Login.Invalid"));
            else _onUnlock(user);
        }

        private void OnSignOut(object sender, RoutedEventArgs e) => _onSignOut();

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBox.Visibility = Visibility.Visible;
        }

        private void OnText(object sender, TextCompositionEventArgs e)
        {
            if (_passwordMode) return;  // in password mode the focused box handles typing
            // In PIN mode only characters 0 to 9 are kept, and the whole input is marked handled
            // even when nothing was appended.
            foreach (char c in e.Text)
                if (c >= '0' && c <= '9') Append(c);
            e.Handled = true;
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            if (_passwordMode)
            {
                // Passing null! is possible because these handlers read neither sender nor event
                // args.
                if (e.Key == Key.Return) { OnSubmitPassword(this, null!); e.Handled = true; }
                return;
            }
            if (e.Key == Key.Back) OnBackspace(this, null!);
            else if (e.Key == Key.Return) OnSubmitPin(this, null!);
            else if (e.Key == Key.Escape) { _pin = ""; Refresh(); }
            else return;
            e.Handled = true;
        }
    }
}
