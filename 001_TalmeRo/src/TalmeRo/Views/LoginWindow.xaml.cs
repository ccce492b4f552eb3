/*
 * Login window that fills in the last used username from device settings and checks the entered
 * credentials through the user service. On success it records the current user, saves the
 * username, opens the main window and closes itself. Small update methods refresh the theme icon,
 * language button, version and database chip. The theme handler is subscribed in the constructor
 * and removed when the window closes. The language menu saves the chosen code and re-runs the
 * texts that depend on it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.CustomControl;
using GarraRia.Core.Services;
using GarraRia.Devices;
using GarraRia.Infrastructure;

namespace GarraRia.Views;

/// <summary>
/// Giriş penceresi.
/// </summary>
public partial class LoginWindow : AppWindow
{
    public LoginWindow()
    {
        InitializeComponent();
        UpdateVersionText();
        CopyrightText.Text = AppInfo.Copyright;
        DbDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Brush.Success");
        UsernameBox.Text = AppHost.Device.Current.LastUsername ?? "";
        UpdateLanguageButton();
        UpdateDatabaseChip();
        UpdateThemeIcon();
        ThemeManager.Changed += UpdateThemeIcon;
        // Without this, ThemeManager.Changed would keep a reference to the closed window and keep
        // updating its icon.
        Closed += (_, _) => ThemeManager.Changed -= UpdateThemeIcon;

        Loaded += (_, _) =>
        {
            CustomerDisplay.KeepClear(this);
            // When a remembered username was filled in, focus goes straight to the password box.
            if (UsernameBox.Text.Length > 0)
                PasswordBox.Focus();
            else
                UsernameBox.Focus();
        };
    }

    void OnSignIn(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        // Only the username is trimmed; the password is checked and passed exactly as typed.
        if (username.Length == 0 || PasswordBox.Password.Length == 0)
        {
            ShowError(GarraRia.Infrastructure.Loc.T("Login.Required"));
            return;
        }

        Core.Models.User user;
        try
        {
            // A BusinessException is shown as invalid credentials, and the password is cleared
            // while the username stays. Other exceptions are not caught here.
            user = AppHost.Services.Users.Authenticate(username, PasswordBox.Password);
        }
        catch (BusinessException)
        {
            ShowError(GarraRia.Infrastructure.Loc.T("Login.Invalid"));
            PasswordBox.Clear();
            PasswordBox.Focus();
            return;
        }

        AppHost.CurrentUser = user;
        // The username returned by the service is remembered, not the trimmed text that was typed.
        AppHost.Device.Current.LastUsername = user.Username;
        AppHost.Device.Save(null);
        Log.Info($"Login {user.Username}");
        ((App)Application.Current).ShowMain();
        Close();
    }

    void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
    }

    void OnTheme(object sender, RoutedEventArgs e) => ThemeManager.Toggle();

    void UpdateThemeIcon() =>
        ControlHelper.SetIcon(ThemeButton, (System.Windows.Media.Geometry)FindResource(
            ThemeManager.IsDark ? "Icon.Sun" : "Icon.Moon"));

    void UpdateVersionText() =>
        VersionText.Text = GarraRia.Infrastructure.Loc.F("About.Version", AppInfo.Version);

    void UpdateLanguageButton() =>
        LanguageButton.Content = GarraRia.Infrastructure.Loc.Languages
            .FirstOrDefault(l => l.Code == GarraRia.Infrastructure.Loc.CurrentCode)?.Name
            ?? GarraRia.Infrastructure.Loc.T("Common.Language");

    void UpdateDatabaseChip()
    {
        DbIcon.Data = (System.Windows.Media.Geometry)FindResource("Icon.Monitor");
        DbText.Text = GarraRia.Infrastructure.Loc.T("Data.ModeLocal");
        DbChip.ToolTip = AppHost.Services.Db.FilePath;
    }

    void OnLanguage(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        foreach (var lang in GarraRia.Infrastructure.Loc.Languages)
        {
            // Each foreach iteration has its own lang variable, so every item's click handler
            // applies its own code.
            var item = new MenuItem { Header = lang.Name, IsChecked = lang.Code == GarraRia.Infrastructure.Loc.CurrentCode };
            item.Click += (_, _) =>
            {
                // The choice is also stored in device settings and saved, so it is kept for later
                // runs.
                GarraRia.Infrastructure.Loc.SetLanguage(lang.Code);
                AppHost.Device.Current.Language = lang.Code;
                AppHost.Device.Save(null);
                UpdateLanguageButton();
                UpdateDatabaseChip();
                UpdateVersionText();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }
}
