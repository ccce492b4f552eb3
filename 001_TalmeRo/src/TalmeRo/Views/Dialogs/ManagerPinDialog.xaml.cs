/*
 * Collects a numeric PIN of up to six digits, either from on-screen digit buttons or the keyboard,
 * and shows it masked as dots. On OK it checks the PIN for the Manager role. On success it records
 * the approver and accepts; on failure it shows an error and clears the entry. Authorize is the
 * entry point and skips the dialog when the current user is already a manager.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    /// <summary>"Manager approval": asks for a manager's PIN when the current user lacks the rights to do something.</summary>
    public partial class ManagerPinDialog : DialogWindow
    {
        /// <summary>
        /// Append silently ignores digits past this length.
        /// </summary>
        private const int MaxPin = 6;
        private string _pin = "";

        public ManagerPinDialog(string reason)
        {
            InitializeComponent();
            Title = Loc.T("Auth.Title");
            ReasonText.Text = reason;
            PreviewKeyDown += OnKey;
            PreviewTextInput += OnText;
        }

        /// <summary>The manager who approved, or null on cancel.</summary>
        public User Approver { get; private set; }

        /// <summary>Returns who may do it: the user themselves, or a manager on their behalf; null on cancel.</summary>
        public static User Authorize(string reason)
        {
            // When the current user is at least Manager, they are returned directly and no dialog
            // is shown.
            if (AppHost.IsAtLeast(UserRole.Manager)) return AppHost.CurrentUser;

            // Owned by the main window, never by whatever happens to be on top.
            var dialog = new ManagerPinDialog(reason) { Owner = MainWindow.Current };
            // Approver is set before Accept in OnOk, so it is filled whenever ShowModal reports
            // acceptance.
            return dialog.ShowModal() ? dialog.Approver : null;
        }

        /// <summary>
        /// One dot per digit; the digits themselves are never displayed.
        /// </summary>
        private void Refresh() => Dots.Text = new string('●', _pin.Length);

        private void Append(char digit)
        {
            if (_pin.Length >= MaxPin) return;
            _pin += digit;
            // Typing after a failed attempt hides the old error message.
            ErrorText.Visibility = Visibility.Collapsed;
            Refresh();
        }

        /// <summary>
        /// The first character of the button's caption is used as the digit.
        /// </summary>
        private void OnDigit(object sender, RoutedEventArgs e) => Append(((string)((Button)sender).Content)[0]);

        private void OnBackspace(object sender, RoutedEventArgs e)
        {
            if (_pin.Length > 0) _pin = _pin.Substring(0, _pin.Length - 1);
            Refresh();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            try
            {
                Approver = AppHost.Services.Users.AuthorizeByPin(_pin, UserRole.Manager);
                Log.Info($"Approved by {Approver.Username} for {AppHost.CurrentUser?.Username}");
                Accept();
            }
            catch (BusinessException ex)
            {
                // An invalid PIN shows the lock screen's wrong-PIN text; any other message is used
                // directly as a localisation key.
                ErrorText.Text = Loc.T(ex.Message == "Error.InvalidPin" ? "Lock.WrongPin" : ex.Message);
                ErrorText.Visibility = Visibility.Visible;
                // The entry is cleared so the next attempt starts from empty.
                _pin = "";
                Refresh();
            }
        }

        private void OnText(object sender, TextCompositionEventArgs e)
        {
            var text = e.Text;
            // Non-digit characters are dropped, and marking the event handled keeps all typed text
            // from reaching other controls.
            for (var i = 0; i < text.Length; i++) if (text[i] >= '0' && text[i] <= '9') Append(text[i]);
            e.Handled = true;
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Null event args are passed because neither handler reads them.
            if (e.Key == Key.Back) OnBackspace(this, null);
            else if (e.Key == Key.Return) OnOk(this, null);
            else if (e.Key == Key.Escape) DialogResult = false;
            else return;
            // Only reached for Back, Return and Escape; any other key continues routing.
            e.Handled = true;
        }
    }
}
