/*
 * Users list in settings, loaded from the users service and reloaded after a dialog reports a
 * change or a delete succeeds. Add and edit both use UserDialog, given a new User or the row's
 * user.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;
using GarraRia.Views.Dialogs;

namespace GarraRia.Views.Settings
{
    /// <summary>
    /// Settings → Users: add, edit and delete users.
    /// </summary>
    public partial class UsersSection : UserControl
    {
        public UsersSection()
        {
            InitializeComponent();
            Load();
        }

        private void Load()
        {
            List.ItemsSource = AppHost.Services.Users.All();
        }

        /// <summary>
        /// The button's DataContext is the User of the row it sits in.
        /// </summary>
        private static User Of(object sender) => (User)((FrameworkElement)sender).DataContext;

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            if (new UserDialog(new User()) { Owner = MainWindow.Current }.ShowModal())
                Load();
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            if (new UserDialog(Of(sender)) { Owner = MainWindow.Current }.ShowModal()) Load();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var user = Of(sender);
            // Admins and the signed-in user are refused before any confirmation; the admin check
            // runs first, so an admin deleting themselves sees the admin message.
            if (user.Role == UserRole.Admin)
            {
                Prompt.Error(Loc.T("Users.AdminAlwaysActive"));
                return;
            }
            if (user.Id == AppHost.CurrentUser.Id)
            {
                Prompt.Error(Loc.T("Users.CannotDeleteSelf"));
                return;
            }
            if (!Prompt.Confirm(Loc.F("Users.DeleteConfirm", user.Name), Loc.T("Common.Delete"))) return;
            // The list reloads only when Prompt.Try reports that the delete succeeded.
            if (Prompt.Try(() => AppHost.Services.Users.Delete(user.Id))) Load();
        }
    }
}
