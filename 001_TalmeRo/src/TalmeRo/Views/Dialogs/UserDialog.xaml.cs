/*
 * Edits a user account in a dialog, working on a copy so the user object passed in is never
 * written. An empty username marks a new user, and only then can the username be typed. Choosing
 * the Admin role forces the active box on and locks it, both on load and whenever the role
 * changes, and saving applies the same rule again. On save, a blank password or PIN is passed as
 * null, and a PIN cleared on purpose is passed as an empty string. The dialog closes only if
 * Users.Save succeeds.
 */
using System.Collections.Generic;
using System.Windows;
using GarraRia.Core.Models;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    public partial class UserDialog : DialogWindow
    {
        private readonly User _edit;
        private readonly bool _isNew;
        /// <summary>
        /// Set only by OnClearPin. It is what tells "remove the PIN" apart from "keep the PIN" when
        /// PinBox is left empty.
        /// </summary>
        private bool _clearPin;

        public UserDialog(User user)
        {
            InitializeComponent();
            _isNew = string.IsNullOrEmpty(user.Username);

            // Every field is copied so the dialog changes only this copy. The caller's user stays
            // as it was, even if the dialog is cancelled or saving fails.
            _edit = new User
            {
                Id = user.Id, Username = user.Username, PasswordHash = user.PasswordHash, PinHash = user.PinHash,
                DisplayName = user.DisplayName, Role = user.Role, IsActive = user.IsActive,
                CreatedAt = user.CreatedAt, LastLoginAt = user.LastLoginAt,
            };

            Title = Loc.T(_isNew ? "Users.Add" : "Users.Edit");
            UsernameBox.Text = _edit.Username;
            UsernameBox.IsEnabled = _isNew;
            DisplayNameBox.Text = _edit.DisplayName;

            RoleBox.ItemsSource = new List<KeyValuePair<UserRole, string>>
            {
                new KeyValuePair<UserRole, string>(UserRole.Waiter, Loc.T("Users.Role.Waiter")),
                new KeyValuePair<UserRole, string>(UserRole.Manager, Loc.T("Users.Role.Manager")),
                new KeyValuePair<UserRole, string>(UserRole.Admin, Loc.T("Users.Role.Admin")),
            };
            RoleBox.SelectedValue = _edit.Role;

            PasswordLabel.Text = Loc.T(_isNew ? "Login.Password" : "Users.NewPassword");
            ActiveBox.IsChecked = _edit.IsActive;

            // Existing PINs are never shown. The hint and the clear button only say whether one is
            // stored.
            var hasPin = !string.IsNullOrEmpty(_edit.PinHash);
            PinHint.Text = Loc.T(hasPin ? "Users.PinKeep" : "Users.PinHint");
            ClearPinButton.Visibility = hasPin ? Visibility.Visible : Visibility.Collapsed;

            if (_edit.Role == UserRole.Admin)
            {
                ActiveBox.IsChecked = true;
                ActiveBox.IsEnabled = false;
                AdminNote.Visibility = Visibility.Visible;
            }

            // When the role switches to Admin, the box is checked and locked. Switching away
            // unlocks it but leaves it checked, so the user stays active unless someone unticks
            // it.
            RoleBox.SelectionChanged += (s, e) =>
            {
                var admin = RoleBox.SelectedValue is UserRole r && r == UserRole.Admin;

                if (admin) ActiveBox.IsChecked = true;
                ActiveBox.IsEnabled = !admin;
                AdminNote.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
            };
        }

        private void OnClearPin(object sender, RoutedEventArgs e)
        {
            _clearPin = true;
            PinBox.Clear();
            ClearPinButton.Visibility = Visibility.Collapsed;
            PinHint.Text = Loc.T("Users.PinHint");
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // The check runs before any field is copied into _edit, so a mismatch leaves the copy
            // unchanged.
            if (PasswordBox.Password != Password2Box.Password)
            {
                Prompt.Error(Loc.T("Error.PasswordMismatch"));
                return;
            }

            _edit.Username = UsernameBox.Text;
            _edit.DisplayName = DisplayNameBox.Text;
            // With no role selected, the role falls back to Waiter.
            _edit.Role = RoleBox.SelectedValue is UserRole r ? r : UserRole.Waiter;
            // An Admin is always saved as active, whatever the checkbox shows.
            _edit.IsActive = ActiveBox.IsChecked == true || _edit.Role == UserRole.Admin;

            // A typed PIN is passed as is. An empty box after Clear gives "", and an empty box
            // otherwise gives null. For example, an existing user who presses Clear and then Save
            // passes "".
            var pin = PinBox.Password.Length > 0 ? PinBox.Password : (_clearPin ? "" : null);
            // An empty password box gives null, which tells Save that no password was entered.
            var password = PasswordBox.Password.Length > 0 ? PasswordBox.Password : null;

            // If saving fails, the dialog stays open and _edit keeps the values just copied in,
            // ready for another try.
            if (Prompt.Try(() => AppHost.Services.Users.Save(_edit, password, pin)))
                Accept();
        }
    }
}
