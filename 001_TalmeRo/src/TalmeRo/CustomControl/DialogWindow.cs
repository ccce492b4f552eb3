using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GarraRia.CustomControl
{
    /// <summary>
    /// Base of the modal dialogs. The default style draws a touch-size title bar from
    /// <see cref="Window.Title"/> whose close button cancels the dialog.
    /// </summary>
    [TemplatePart(Name = PartTitleBar, Type = typeof(UIElement))]
    [TemplatePart(Name = PartClose, Type = typeof(ButtonBase))]
    public class DialogWindow : Window
    {
        private const string PartTitleBar = "PART_TitleBar";
        private const string PartClose = "PART_Close";

        static DialogWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(DialogWindow), new FrameworkPropertyMetadata(typeof(DialogWindow)));
        }

        public DialogWindow()
        {
            // Centered on the owner. ShowModal switches to the screen centre when it finds no
            // owner.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Shows the dialog modally and returns true only when it was accepted. Without an owner
        /// the active window (or else the main window) owns it, so it opens above the till.
        /// </summary>
        public bool ShowModal()
        {
            if (Owner == null)
            {
                var app = Application.Current;
                // The dialog itself is excluded, since a window cannot own itself, and hidden
                // windows are skipped.
                Owner = app?.Windows.OfType<Window>().FirstOrDefault(w => w != this && w.IsActive && w.IsVisible)
                    ?? (app?.MainWindow != this && app?.MainWindow?.IsVisible == true ? app.MainWindow : null);
            }
            if (Owner == null)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // ShowDialog gives false or null when the dialog is closed without acceptance; only
            // true counts.
            return ShowDialog() == true;
        }

        /// <summary>Closes the dialog as accepted.</summary>
        protected void Accept()
        {
            // Setting DialogResult on a window shown with ShowDialog also closes it.
            DialogResult = true;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (GetTemplateChild(PartTitleBar) is UIElement bar)
            {
                bar.MouseLeftButtonDown += OnTitleBarDown;
            }

            if (GetTemplateChild(PartClose) is ButtonBase close)
            {
                // Closes without setting DialogResult, so ShowModal returns false.
                close.Click += (s, e) => Close();
            }
        }

        private void OnTitleBarDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be held.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
