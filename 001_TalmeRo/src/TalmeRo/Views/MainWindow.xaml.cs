/*
 * Acts as the main shell of a point-of-sale window: it shows pages chosen by key, hides or refuses
 * the ones the signed-in user's role may not reach, and covers them with a lock screen, a
 * full-screen overlay or a toast. Page instances are cached in _cached, and _current, _currentKey
 * and _backKey track what is shown. Navigation always goes through ShowPage, which lets the page
 * being left veto the change. Closing is cancelled at first and handed to AskExit or
 * SignOutFromLock, which set _exitConfirmed before calling Close again. A card-charge check runs
 * once the dispatcher is idle after loading.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarraRia.Core;
using GarraRia.Core.Models;
using GarraRia.CustomControl;
using GarraRia.Devices;
using GarraRia.Infrastructure;
using GarraRia.Views.Dialogs;
using GarraRia.Views.Pages;

namespace GarraRia.Views
{
    public partial class MainWindow : AppWindow
    {
        /// <summary>
        /// Minimum role per navigation key, passed to AppHost.IsAtLeast. Navigate rejects any key
        /// missing here, and ApplyRole indexes it with each nav button's Tag, so every RadioButton
        /// in NavPanel needs a Tag listed here or the lookup throws KeyNotFoundException.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, UserRole> RequiredRole = new System.Collections.Generic.Dictionary<string, UserRole>
        {
            ["dashboard"] = UserRole.Waiter,
            ["tables"] = UserRole.Waiter,
            ["pos"] = UserRole.Waiter,
            ["orders"] = UserRole.Waiter,
            ["members"] = UserRole.Waiter,
            ["menu"] = UserRole.Manager,
            ["reports"] = UserRole.Manager,
            ["settings"] = UserRole.Admin,
        };

        /// <summary>
        /// Pages are reused across navigations so their state survives switching. Settings is never
        /// stored, and ReloadPages clears every entry except "pos".
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, PageBase> _cached = new System.Collections.Generic.Dictionary<string, PageBase>();
        /// <summary>
        /// The page on screen, main or sub page. Setting it to null skips the leave veto on the
        /// next ShowPage.
        /// </summary>
        private PageBase _current;
        /// <summary>
        /// The last main navigation key. A sub page leaves it unchanged, so the nav highlight stays
        /// on the parent.
        /// </summary>
        private string _currentKey;
        /// <summary>
        /// Non-null only while a sub page is shown; it drives the back button and OnNavChecked.
        /// </summary>
        private string _backKey;
        /// <summary>
        /// Hides the toast three seconds after it appears; ShowToast restarts it so each new
        /// message gets the full time.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Only polls every ten seconds, so an auto lock can come up to about ten seconds after the
        /// configured idle limit.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _idleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Stops repeated menu clicks from starting overlapping update checks while one is still
        /// awaiting.
        /// </summary>
        private bool _checkingUpdate;
        /// <summary>
        /// Lets OnClosing pass once a confirmed exit or sign-out path calls Close.
        /// </summary>
        private bool _exitConfirmed;
        /// <summary>
        /// Set to true only on the sign-out paths, never when the user quits.
        /// </summary>
        public bool IsLoggingOut { get; private set; }
        public MainWindow()
        {
            InitializeComponent();
            _toastTimer.Tick += (_, __) => HideToast();
            // Applied before the first navigation so the nav buttons already match the signed-in
            // user.
            ApplyRole();
            ApplyStartupSize();
            Loaded += (_, __) =>
            {
                CustomerDisplay.KeepClear(this);
                // Users with at least the Manager role start on the dashboard; everyone else
                // starts on the order page.
                Navigate(AppHost.IsAtLeast(UserRole.Manager) ? "dashboard" : "pos");
                // Runs at ApplicationIdle priority, so the check waits until the window and first
                // page have loaded.
                Dispatcher.BeginInvoke((Action)CheckPendingCardCharges, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };
            CustomerDisplay.ShowIdle();
            _idleTimer.Tick += OnIdleTick;
            _idleTimer.Start();
            Closed += (_, __) => _idleTimer.Stop();
            Closed += (_, __) => CustomerDisplay.ShowClosed();
            PreviewKeyDown += (sender, e) =>
            {
                // Modifiers must equal Control exactly, so Ctrl+Shift+L does not lock. Ctrl+L is
                // handled even while locked, where Lock returns at once.
                if (e.Key == System.Windows.Input.Key.L && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
                {
                    Lock();
                    e.Handled = true;
                    return;
                }
                // Shortcuts reach the current page only when neither the lock screen nor the
                // full-screen overlay covers it.
                if (!IsLocked && FullScreenHost.Visibility != Visibility.Visible)
                {
                    _current?.OnShortcutKey(e);
                }
            };
        }
        private void ApplyRole()
        {
            UpdateUserText();
            foreach (var item in NavPanel.Children.OfType<RadioButton>())
            {
                item.Visibility = AppHost.IsAtLeast(RequiredRole[(string)item.Tag]) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public bool IsLocked => LockHost.Visibility == Visibility.Visible;

        /// <summary>
        /// Locks after the device's AutoLockMinutes of idle time. For example, with 5, an idle time
        /// of 4.9 minutes returns, and a tick at 5.0 or later locks.
        /// </summary>
        private void OnIdleTick(object sender, EventArgs e)
        {
            int minutes = AppHost.Device.Current.AutoLockMinutes;
            // Zero or a negative setting turns auto lock off.
            if (minutes <= 0 || IsLocked || IdleTime.Current.TotalMinutes < minutes)
            {
                return;
            }
            // Any other visible window except the customer screen postpones the lock, for example
            // an open dialog; the next tick checks again.
            bool blocked = Application.Current.Windows.OfType<Window>().Any(w => !ReferenceEquals(w, this) && w.IsVisible && !(w is Devices.CustomerScreenWindow));
            if (blocked)
            {
                return;
            }
            Log.Info("Auto lock after idle");
            Lock();
        }

        public void Lock()
        {
            // Does nothing when already locked or when nobody is signed in.
            if (IsLocked || AppHost.CurrentUser == null)
            {
                return;
            }
            // The lock view gets Unlock for a successful sign-in and SignOutFromLock for leaving
            // from the lock screen.
            LockHost.Content = new LockView(Unlock, SignOutFromLock);
            LockHost.Visibility = Visibility.Visible;
            // Disables everything behind the lock except the toast, so messages still show while
            // locked.
            SetBehindLockEnabled(false);
            CustomerDisplay.ShowClosed();
            Log.Info("Locked by " + AppHost.CurrentUser.Username);
        }
        private void SetBehindLockEnabled(bool enabled)
        {
            // Assumes the lock host sits directly in a Panel; the cast throws otherwise. Siblings
            // are toggled one by one, not the whole panel, so the lock host itself stays enabled.
            var host = (Panel)LockHost.Parent;
            foreach (UIElement child in host.Children)
            {
                if (!ReferenceEquals(child, LockHost) && !ReferenceEquals(child, ToastBox))
                {
                    child.IsEnabled = enabled;
                }
            }
        }
        /// <summary>
        /// Called by the lock view with whoever signed in, which may be a different cashier. That
        /// user becomes current and is saved as the device's last username before the lock is
        /// removed.
        /// </summary>
        private void Unlock(User user)
        {
            var previous = AppHost.CurrentUser;
            AppHost.CurrentUser = user;
            AppHost.Device.Current.LastUsername = user.Username;
            AppHost.Device.Save();
            LockHost.Visibility = Visibility.Collapsed;
            LockHost.Content = null;
            SetBehindLockEnabled(true);
            CustomerDisplay.Resume();
            // The same user id means a plain unlock, so roles, pages and the current view stay as
            // they were.
            if (previous?.Id == user.Id)
            {
                Log.Info("Unlocked by " + user.Username);
                return;
            }
            Log.Info("Cashier switched from " + previous?.Username + " to " + user.Username);
            ApplyRole();
            // After a cashier switch, a page the new user's role no longer allows is dropped.
            // _current is cleared so the old page cannot veto, then the order page is shown.
            if (_currentKey != null && RequiredRole.TryGetValue(_currentKey, out var required) && !AppHost.IsAtLeast(required))
            {
                _current = null;
                Navigate("pos");
            }
            else if (FullScreenHost.Visibility != Visibility.Visible)
            {
                ReloadPages();
            }
            Toast.Success(Loc.F("Lock.Switched", user.Name));
        }
        private void SignOutFromLock()
        {
            // Sign-out is refused while the payment overlay holds card charges whose bill is not
            // settled.
            if (BlockedByUnsettledCharges())
            {
                return;
            }
            // The cart on the cached order page is discarded without asking, since this path comes
            // from the lock screen.
            if (_cached.TryGetValue("pos", out var pos) && pos is Pages.OrderPage order)
            {
                order.DiscardCart();
            }
            Log.Info("Logout from lock screen " + AppHost.CurrentUser?.Username);
            IsLoggingOut = true;
            // Both flags are set before Close, so OnClosing lets the window close without the exit
            // dialog.
            _exitConfirmed = true;
            Close();
        }

        /// <summary>
        /// The first open MainWindow of the application, or null when none is open.
        /// </summary>
        public static MainWindow Current => Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        private void ApplyStartupSize()
        {
            var area = SystemParameters.WorkArea;
            // A window whose design size exceeds the work area starts maximized.
            if (Width > area.Width || Height > area.Height)
            {
                WindowState = WindowState.Maximized;
            }
            if (AppHost.Device.Current.FullScreen)
            {
                // The saved full-screen setting is applied before the handler below is attached,
                // so restoring it does not save the setting again.
                IsFullScreen = true;
            }
            UpdateHeaderMargin();
            FullScreenChanged += (_, __) =>
            {
                UpdateHeaderMargin();
                // Saves only when the state really differs from the stored setting.
                if (AppHost.Device.Current.FullScreen != IsFullScreen)
                {
                    AppHost.Device.Current.FullScreen = IsFullScreen;
                    AppHost.Device.Save();
                    Log.Info(IsFullScreen ? "Full screen on" : "Full screen off");
                }
            };
        }

        /// <summary>
        /// Reserves room on the right for the caption buttons, 44 pixels each plus 12: four buttons
        /// give 188, and full screen's two give 100.
        /// </summary>
        private void UpdateHeaderMargin()
        {
            var m = HeaderBar.Margin;
            int buttons = IsFullScreen ? 2 : 4;
            HeaderBar.Margin = new Thickness(m.Left, m.Top, buttons * 44 + 12, m.Bottom);
        }

        public void Navigate(string key)
        {
            // Unknown keys and keys beyond the user's role are ignored silently, with no message.
            if (!RequiredRole.TryGetValue(key, out var required) || !AppHost.IsAtLeast(required))
            {
                return;
            }
            var page = GetPage(key);
            if (page == null)
            {
                return;
            }
            ShowPage(page, key, null);
        }
        /// <summary>
        /// Passes a null key so _currentKey keeps the parent's key; backKey is where the back
        /// button returns.
        /// </summary>
        public void ShowSubPage(PageBase page, string backKey)
        {
            ShowPage(page, null, backKey);
        }
        private void ShowPage(PageBase page, string key, string backKey)
        {
            // The page being left may refuse. A nav radio button is already checked by then, so
            // the selection is reset to the page still shown. Re-showing the same page skips the
            // veto.
            if (_current != null && !ReferenceEquals(_current, page) && !_current.OnNavigatingFrom())
            {
                SyncNavSelection();
                return;
            }
            _current = page;
            // A null key (a sub page) keeps the previous key.
            _currentKey = key ?? _currentKey;
            _backKey = backKey;
            PageHost.Content = page;
            // Bound rather than copied, so changes to the page's Title appear in the header.
            TitleText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title") { Source = page });
            HeaderCenterHost.Content = page.HeaderCenter;
            HeaderCenterHost.Visibility = page.HeaderCenter == null ? Visibility.Collapsed : Visibility.Visible;
            HeaderRightHost.Content = page.HeaderRight;
            // The divider is shown only when there is right-side header content and a user name to
            // separate it from.
            HeaderDivider.Visibility = page.HeaderRight == null || string.IsNullOrEmpty(UserNameRun.Text) ? Visibility.Collapsed : Visibility.Visible;
            BackButton.Visibility = backKey == null ? Visibility.Collapsed : Visibility.Visible;
            SyncNavSelection();
            // Called on every show, including reuse of a cached page, so pages refresh here and
            // not only in their constructors.
            page.OnNavigatedTo();
        }
        private void SyncNavSelection()
        {
            foreach (var item in NavPanel.Children.OfType<RadioButton>())
            {
                item.IsChecked = (string)item.Tag == _currentKey;
            }
            // Settings has no nav radio button, so the menu button is marked active through its
            // Tag instead.
            MenuButton.Tag = _currentKey == "settings" ? "active" : null;
        }
        /// <summary>
        /// Unknown keys give null. Settings gets a fresh page on every visit and is never cached.
        /// </summary>
        private PageBase GetPage(string key)
        {
            if (_cached.TryGetValue(key, out var existing))
            {
                return existing;
            }
            PageBase page;
            switch (key)
            {
                case "dashboard": page = new DashboardPage(); break;
                case "tables": page = new TablesPage(); break;
                case "pos": page = new OrderPage(); break;
                case "orders": page = new OrdersPage(); break;
                case "members": page = new MembersPage(); break;
                case "menu": page = new MenuPage(); break;
                case "reports": page = new ReportsPage(); break;
                case "settings": return new SettingsPage();
                default: return null;
            }
            _cached[key] = page;
            return page;
        }
        private void OnNavChecked(object sender, RoutedEventArgs e)
        {
            var key = (string)((RadioButton)sender).Tag;
            // A Checked event for the key already shown is ignored, unless a sub page is open;
            // then clicking the parent's button goes back to it.
            if (key != _currentKey || _backKey != null)
            {
                Navigate(key);
            }
        }
        private void OnBack(object sender, RoutedEventArgs e)
        {
            if (_backKey != null)
            {
                Navigate(_backKey);
            }
        }

        /// <summary>
        /// Selects the table on the cached order page, which exists once any navigation to "pos"
        /// has created it.
        /// </summary>
        public void StartOrder(string tableId)
        {
            Navigate("pos");
            if (_cached.TryGetValue("pos", out var page) && page is Pages.OrderPage order)
            {
                order.SelectTable(tableId);
            }
        }

        public void ReloadCurrentPage()
        {
            _current?.OnNavigatedTo();
        }

        /// <summary>
        /// Rebuilds every page for the current user except the order page, which is kept so its
        /// cart survives. _current is cleared so the old page cannot veto, and with no key yet the
        /// dashboard is shown.
        /// </summary>
        public void ReloadPages()
        {
            _cached.TryGetValue("pos", out var order);
            _cached.Clear();
            if (order != null)
            {
                _cached["pos"] = order;
            }
            _current = null;
            UpdateUserText();
            Navigate(_currentKey ?? "dashboard");
        }
        /// <summary>
        /// While this overlay is visible, shortcut keys are not passed to the page, and a cashier
        /// switch does not reload pages.
        /// </summary>
        public void ShowFullScreen(UIElement content)
        {
            FullScreenHost.Content = content;
            FullScreenHost.Visibility = Visibility.Visible;
        }
        public void CloseFullScreen()
        {
            FullScreenHost.Content = null;
            FullScreenHost.Visibility = Visibility.Collapsed;
            // Refreshes the page that was hidden under the overlay.
            _current?.OnNavigatedTo();
        }
        public void ShowToast(string message, ToastKind kind)
        {
            string background, icon;
            // Maps the kind to brush and icon resource keys. Any kind not listed, including
            // Success, gets the success look.
            switch (kind)
            {
                case ToastKind.Error: background = "Brush.Danger"; icon = "Icon.CircleX"; break;
                case ToastKind.Warning: background = "Brush.ToastWarning"; icon = "Icon.TriangleAlert"; break;
                case ToastKind.Info: background = "Brush.Info"; icon = "Icon.Info"; break;
                default: background = "Brush.Success"; icon = "Icon.CircleCheck"; break;
            }
            // A resource reference, not a fixed brush, so the toast colour follows a theme switch.
            ToastBox.SetResourceReference(Border.BackgroundProperty, background);
            ToastIcon.Data = (Geometry)FindResource(icon);
            ToastText.Text = message;
            ToastBox.Visibility = Visibility.Visible;
            var slide = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            // Slides in from 20 pixels above over 350 ms while fading in over 250 ms.
            ToastShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-20, 0, TimeSpan.FromMilliseconds(350)) { EasingFunction = slide });
            ToastBox.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
            // Stopping before starting resets the countdown, so a toast shown over another one
            // stays its full three seconds.
            _toastTimer.Stop();
            _toastTimer.Start();
        }
        private void HideToast()
        {
            _toastTimer.Stop();
            // Without a From value the fade runs from the current opacity to zero. The toast is
            // collapsed only once the fade completes.
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
            fade.Completed += (_, __) => ToastBox.Visibility = Visibility.Collapsed;
            ToastBox.BeginAnimation(OpacityProperty, fade);
        }
        private void OnToastClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            HideToast();
        }

        private void UpdateUserText()
        {
            var user = AppHost.CurrentUser;
            UserNameRun.Text = user?.Name ?? "";
            // The role name comes from the localisation key "Users.Role." followed by the role;
            // with no user, both texts are empty.
            UserRoleRun.Text = user == null ? "" : "  ·  " + Loc.T("Users.Role." + user.Role);
            UserText.ToolTip = user == null ? null : user.Username + " (" + Loc.T("Users.Role." + user.Role) + ")";
        }

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            new Dialogs.AboutDialog().ShowModal();
        }
        private void OnMenu(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu
            {
                PlacementTarget = MenuButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Custom,
                CustomPopupPlacementCallback = (popup, target, offset) => new[] { new System.Windows.Controls.Primitives.CustomPopupPlacement(new Point(target.Width + 4, target.Height - popup.Height), System.Windows.Controls.Primitives.PopupPrimaryAxis.None) },
            };
            menu.Items.Add(Item(Loc.T("Nav.CheckUpdate"), "Icon.RefreshCw", CheckForUpdate));
            // Only admins see the Settings entry; Navigate would refuse others anyway.
            if (AppHost.IsAtLeast(UserRole.Admin))
            {
                menu.Items.Add(Item(Loc.T("Nav.Settings"), "Icon.Settings", () => Navigate("settings")));
            }
            menu.Items.Add(Item(Loc.T("Nav.LockShort"), "Icon.Lock", Lock, "Ctrl+L"));
            // Only the entry that leads to the other theme is shown; both call the same Toggle.
            menu.Items.Add(ThemeManager.IsDark
                ? Item(Loc.T("Nav.LightMode"), "Icon.Sun", GarraRia.Infrastructure.ThemeManager.Toggle)
                : Item(Loc.T("Nav.DarkMode"), "Icon.Moon", GarraRia.Infrastructure.ThemeManager.Toggle));
            menu.IsOpen = true;
        }

        /// <summary>
        /// Because this is async void, every failure is caught here. The finally block clears the
        /// guard on every path, including the early returns.
        /// </summary>
        private async void CheckForUpdate()
        {
            if (_checkingUpdate)
            {
                return;
            }
            _checkingUpdate = true;
            try
            {
                ReleaseInfo release;
                try
                {
                    release = await UpdateChecker.GetLatestAsync(AppInfo.UpdateBaseUrl, AppInfo.UpdateFile, AppInfo.Version);
                }
                catch (Exception ex)
                {
                    Log.Error("Check update", ex);
                    Prompt.Error(Loc.T("Update.Failed"));
                    return;
                }
                // The fetched release counts only if its version is newer than the running one;
                // otherwise the user is told they are up to date.
                if (!UpdateChecker.IsNewer(release.Version, AppInfo.Version))
                {
                    Prompt.Info(Loc.F("Update.UpToDate", AppInfo.Version));
                    return;
                }
                string message = Loc.F("Update.Ask", release.Version, AppInfo.Version);
                // Release notes in the current UI language are added below the question only when
                // there are any.
                string notes = release.NotesFor(Loc.CurrentCode);
                if (notes.Length > 0)
                {
                    message += "\n\n" + notes;
                }
                if (!Prompt.Confirm(message, Loc.T("Update.Title"), false, Loc.T("Update.Download")))
                {
                    return;
                }
                try
                {
                    // Opens the installer address through the shell. A failure is only logged,
                    // with no message to the user.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppInfo.InstallerUrl(release.Version)) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Log.Error("Open download page", ex);
                }
            }
            finally
            {
                _checkingUpdate = false;
            }
        }

        private bool BlockedByUnsettledCharges()
        {
            // Blocks only when the full-screen overlay shows a PaymentView holding unsettled
            // charges; any other overlay or none lets the exit go on.
            var payment = FullScreenHost.Content as PaymentView;
            if (payment == null || !payment.HasUnsettledCharges)
            {
                return false;
            }
            Log.Info("Sign out / close refused: card charged but the bill is not settled");
            Prompt.Error(Loc.T("Payment.ChargedBlocksExit"));
            return true;
        }

        /// <summary>
        /// Finds card charges left on unsettled bills and offers to give them back. Because this is
        /// async void, errors are only logged.
        /// </summary>
        private async void CheckPendingCardCharges()
        {
            try
            {
                var pending = AppHost.Services.Orders.PendingCardCharges();
                var payment = FullScreenHost.Content as PaymentView;
                // Charges held by a payment overlay that is open right now are left to that view.
                if (payment != null && payment.HasUnsettledCharges)
                {
                    return;
                }
                if (pending.Count == 0)
                {
                    return;
                }
                Log.Info(string.Format("{0} card charge(s) of unsettled bills found", pending.Count));
                // Each charge takes one line: its creation time in the UI culture's short "g"
                // format, then its description.
                string lines = string.Join("\n", pending.Select(c => c.CreatedAt.ToString("g", Loc.Culture) + "  " + CardChargeRefunds.Describe(c)).ToArray());
                if (!Prompt.Confirm(Loc.F("CardCharge.PendingFound", lines), null, true, Loc.T("CardCharge.GiveBack")))
                {
                    return;
                }
                // Refunds the pending charges. If any come back as failed, they are listed for
                // manual refund; otherwise the toast shows the sum of all pending amounts.
                var failed = await CardChargeRefunds.GiveBackAsync(pending);
                if (failed.Count > 0)
                {
                    Prompt.Error(Loc.F("Payment.RefundManually", string.Join("\n", failed.ToArray())));
                }
                else
                {
                    Toast.Success(Loc.F("CardTerminal.RefundOk", Loc.Money(pending.Sum(c => c.Amount))));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Check pending card charges", ex);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // The close goes ahead if an exit was already confirmed; it stays cancelled if a base
            // handler cancelled it.
            if (_exitConfirmed || e.Cancel)
            {
                return;
            }
            e.Cancel = true;
            // Cancels this close and asks afterwards, so the dialog and the later Close run
            // outside this Closing event.
            Dispatcher.BeginInvoke((Action)AskExit);
        }
        private void AskExit()
        {
            if (BlockedByUnsettledCharges())
            {
                return;
            }
            ExitDialog.Choice choice = ExitDialog.Ask();
            if (choice == ExitDialog.Choice.Cancel)
            {
                return;
            }
            // The order page exists only if "pos" was visited.
            var order = _cached.TryGetValue("pos", out var page) ? page as OrderPage : null;
            // When locked, the cart is discarded without asking. Otherwise the order page may stop
            // the exit because of its cart.
            if (IsLocked)
            {
                order?.DiscardCart();
            }
            else if (order != null && !order.CanLeaveWithCart())
            {
                return;
            }
            // Sign-out and quit differ only in the log line and IsLoggingOut. Both set
            // _exitConfirmed, so the Close below passes OnClosing.
            if (choice == ExitDialog.Choice.SignOut)
            {
                Log.Info("Logout " + AppHost.CurrentUser?.Username);
                IsLoggingOut = true;
            }
            else
            {
                Log.Info("Quit by " + AppHost.CurrentUser?.Username);
            }
            _exitConfirmed = true;
            Close();
        }

        /// <summary>
        /// Builds a menu entry with a themed icon looked up by resource key. The gesture text is
        /// only displayed; Ctrl+L itself is handled in PreviewKeyDown.
        /// </summary>
        private System.Windows.Controls.MenuItem Item(string text, string icon, Action action, string gesture = null)
        {
            var item = new System.Windows.Controls.MenuItem { Header = text };
            item.InputGestureText = gesture ?? "";
            CustomControl.ControlHelper.SetIcon(item, (Geometry)FindResource(icon));
            item.Click += (_, __) => action();
            return item;
        }
    }
}
