/*
 * Shows one message with an OK button and an optional cancel button, and styles its icon tile by
 * Kind; OK calls Accept.
 */
using System.Windows;

namespace GarraRia.Views.Dialogs
{
    /// <summary>
    /// 단일 확인 모달.
    /// </summary>
    public partial class MessageDialog
    {
        public enum Kind { Info, Question, Danger }

        public MessageDialog(string title, string message, Kind kind, string okText, string cancelText)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            OkButton.Content = okText;
            // A null cancelText hides the cancel button, which turns the dialog into a
            // single-button notice.
            if (cancelText == null)
                CancelButton.Visibility = Visibility.Collapsed;
            else
                CancelButton.Content = cancelText;

            // Any value other than Question or Danger, including Info, gets the success-coloured
            // info icon.
            switch (kind)
            {
                case Kind.Question:
                    // SetResourceReference binds to the named resource dynamically, so the brush
                    // follows later changes to that resource.
                    IconTile.SetResourceReference(BackgroundProperty, "Brush.AccentSoft");
                    KindIcon.SetResourceReference(ForegroundProperty, "Brush.AccentText");
                    KindIcon.Data = (System.Windows.Media.Geometry)FindResource("Icon.CircleAlert");
                    break;
                case Kind.Danger:
                    IconTile.SetResourceReference(BackgroundProperty, "Brush.DangerSoft");
                    KindIcon.SetResourceReference(ForegroundProperty, "Brush.Danger");
                    KindIcon.Data = (System.Windows.Media.Geometry)FindResource("Icon.TriangleAlert");
                    // The danger button style applies only when there is a cancel option, so a
                    // lone OK in a danger notice keeps its normal style.
                    if (cancelText != null)
                        OkButton.Style = (Style)FindResource("Btn.FooterDanger");
                    break;
                default:
                    IconTile.SetResourceReference(BackgroundProperty, "Brush.SuccessSoft");
                    KindIcon.SetResourceReference(ForegroundProperty, "Brush.Success");
                    KindIcon.Data = (System.Windows.Media.Geometry)FindResource("Icon.Info");
                    break;
            }
        }

        private void OnOk(object sender, RoutedEventArgs e) => Accept();
    }
}
