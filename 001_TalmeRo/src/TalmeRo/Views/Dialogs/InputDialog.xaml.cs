using System.Windows;
using System.Windows.Controls;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    /// <summary>
    /// One text line, as the app's own modal, owned by the main window
    /// when one is up.
    /// </summary>
    public partial class InputDialog : CustomControl.DialogWindow
    {
        private InputDialog(string title, string label, string initial, int maxLength)
        {
            InitializeComponent();
            Title = title;
            LabelText.Text = label;
            InputBox.Text = initial ?? "";
            InputBox.MaxLength = maxLength;
            InputBox.SelectAll();
        }

        /// <summary>The typed line, or null when cancelled.</summary>
        public static string Ask(string title, string label, string initial = "",
                                 int maxLength = 200)
        {
            InputDialog dialog = new InputDialog(title, label, initial, maxLength);
            dialog.Owner = MainWindow.Current;
            if (dialog.ShowModal() != true)
            {
                return null;
            }
            return dialog.InputBox.Text.Trim();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            Accept();
        }
    }
}
