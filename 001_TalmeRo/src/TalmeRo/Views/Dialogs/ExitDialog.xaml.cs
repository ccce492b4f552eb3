/*
 * Asks whether to sign out or quit, and Ask returns that choice. Each button stores its Choice in
 * Result before accepting, and any dialog outcome other than true maps to Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    /// <summary>
    /// Asks what closing means: sign out back to the login screen, or quit
    /// the application.
    /// </summary>
    public partial class ExitDialog : CustomControl.DialogWindow
    {
        public enum Choice
        {
            Cancel,
            SignOut,
            Quit
        }

        public Choice Result { get; private set; }

        public ExitDialog()
        {
            InitializeComponent();
            // Focus is set once the window has loaded, so the keyboard starts on sign-out.
            Loaded += (s, e) => SignOutButton.Focus();
        }

        public static Choice Ask()
        {
            ExitDialog dialog = new ExitDialog();
            if (dialog.ShowModal() != true)
            {
                return Choice.Cancel;
            }
            return dialog.Result;
        }

        private void OnSignOut(object sender, RoutedEventArgs e)
        {
            // Result must be set before Accept, because Ask reads it only after ShowModal returns
            // true.
            Result = Choice.SignOut;
            Accept();
        }

        private void OnQuit(object sender, RoutedEventArgs e)
        {
            Result = Choice.Quit;
            Accept();
        }
    }
}
