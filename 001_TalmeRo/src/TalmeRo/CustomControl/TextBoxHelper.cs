/*
 * TextBoxHelper supplies attached properties and routed commands for text and password boxes.
 * Watermark, ClearTextButton, HasError and KeyboardButton have no change callback; they only hold
 * a value for other code to read. SelectAllOnFocus hooks focus and mouse handlers onto a TextBox
 * when it is set. The static constructor registers class-wide command bindings, so ClearText and
 * ShowKeyboard work when raised from inside any TextBox, and ShowKeyboard from any PasswordBox.
 * Those bindings exist only once the class has been initialized, by first use of one of its static
 * members.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarraRia.Infrastructure;

namespace GarraRia.CustomControl
{
    /// <summary>
    /// Metin kutuları için ekli özellikler ve komutlar: yer tutucu, temizle
    /// düğmesi, hata işareti, odakta tümünü seçme ve dokunmatik klavye düğmesi.
    /// </summary>
    public static class TextBoxHelper
    {
        /// <summary>Kutucuk boşken gri altyazı olarak gösterilen yer tutucu metin.</summary>
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.RegisterAttached(
                "Watermark", typeof(string), typeof(TextBoxHelper),
                new FrameworkPropertyMetadata(null));

        /// <summary>Doluyken sağ uçta metni silen düğmeyi gösterir.</summary>
        public static readonly DependencyProperty ClearTextButtonProperty =
            DependencyProperty.RegisterAttached(
                "ClearTextButton", typeof(bool), typeof(TextBoxHelper),
                new FrameworkPropertyMetadata(false));

        /// <summary>Alan doğrulamayı geçemiyorken işaretler.</summary>
        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.RegisterAttached(
                "HasError", typeof(bool), typeof(TextBoxHelper),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Odak geldiğinde içeriği seçer, üstüne tıklayınca da odak alır.
        /// </summary>
        public static readonly DependencyProperty SelectAllOnFocusProperty =
            DependencyProperty.RegisterAttached(
                "SelectAllOnFocus", typeof(bool), typeof(TextBoxHelper),
                new PropertyMetadata(false, OnSelectAllOnFocusChanged));

        /// <summary>Metni silen komut.</summary>
        public static readonly RoutedCommand ClearTextCommand =
            new RoutedCommand("ClearText", typeof(TextBoxHelper));

        /// <summary>
        /// Alanın dokunmatik klavye düğmesini gösterir. Alt öğelere miras kalır.
        /// </summary>
        public static readonly DependencyProperty KeyboardButtonProperty =
            DependencyProperty.RegisterAttached(
                "KeyboardButton", typeof(bool), typeof(TextBoxHelper),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>Alanın klavye düğmesine basılınca dokunmatik klavyeyi açıp kapatan komut.</summary>
        public static readonly RoutedCommand ShowKeyboardCommand =
            new RoutedCommand("ShowKeyboard", typeof(TextBoxHelper));

        /// <summary>
        /// These Get and Set pairs are what let XAML use the attached properties by name.
        /// </summary>
        public static string GetWatermark(DependencyObject obj)
        {
            return (string)obj.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject obj, string value)
        {
            obj.SetValue(WatermarkProperty, value);
        }

        public static bool GetClearTextButton(DependencyObject obj)
        {
            return (bool)obj.GetValue(ClearTextButtonProperty);
        }

        public static void SetClearTextButton(DependencyObject obj, bool value)
        {
            obj.SetValue(ClearTextButtonProperty, value);
        }

        public static bool GetHasError(DependencyObject obj)
        {
            return (bool)obj.GetValue(HasErrorProperty);
        }

        public static void SetHasError(DependencyObject obj, bool value)
        {
            obj.SetValue(HasErrorProperty, value);
        }

        public static bool GetSelectAllOnFocus(DependencyObject obj)
        {
            return (bool)obj.GetValue(SelectAllOnFocusProperty);
        }

        public static void SetSelectAllOnFocus(DependencyObject obj, bool value)
        {
            obj.SetValue(SelectAllOnFocusProperty, value);
        }

        /// <summary>
        /// The handlers are removed before anything is added, so setting true twice does not
        /// subscribe twice, and false leaves them detached. Objects that are not TextBoxes are
        /// ignored.
        /// </summary>
        private static void OnSelectAllOnFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is TextBox textBox))
            {
                return;
            }

            textBox.GotKeyboardFocus -= SelectAll;
            textBox.PreviewMouseLeftButtonDown -= FocusOnClick;

            if ((bool)e.NewValue)
            {
                textBox.GotKeyboardFocus += SelectAll;
                textBox.PreviewMouseLeftButtonDown += FocusOnClick;
            }
        }

        /// <summary>
        /// This selects the whole text whenever keyboard focus arrives, whether by Tab or by
        /// FocusOnClick.
        /// </summary>
        private static void SelectAll(object sender, KeyboardFocusChangedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        /// <summary>
        /// This runs on a click into an unfocused box. It gives the box focus and marks the event
        /// handled, so the box's own mouse-down handling does not move the caret and drop the
        /// selection SelectAll just made. Clicks into a box that already has focus pass through, so
        /// the caret is placed as usual.
        /// </summary>
        private static void FocusOnClick(object sender, MouseButtonEventArgs e)
        {
            var textBox = (TextBox)sender;

            if (textBox.IsKeyboardFocusWithin)
            {
                return;
            }

            textBox.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// The default is true, and the value is inherited. Setting false on a container hides the
        /// button for every field inside it.
        /// </summary>
        public static bool GetKeyboardButton(DependencyObject obj)
        {
            return (bool)obj.GetValue(KeyboardButtonProperty);
        }

        public static void SetKeyboardButton(DependencyObject obj, bool value)
        {
            obj.SetValue(KeyboardButtonProperty, value);
        }

        static TextBoxHelper()
        {
            // ClearText is bound for TextBox only; ShowKeyboard is bound for TextBox and
            // PasswordBox.
            CommandManager.RegisterClassCommandBinding(
                typeof(TextBox),
                new CommandBinding(ClearTextCommand, OnClearText, OnCanClearText));

            CommandManager.RegisterClassCommandBinding(
                typeof(TextBox),
                new CommandBinding(ShowKeyboardCommand, OnShowKeyboard));

            CommandManager.RegisterClassCommandBinding(
                typeof(PasswordBox),
                new CommandBinding(ShowKeyboardCommand, OnShowKeyboard));
        }

        /// <summary>
        /// Disabled or non-control senders do nothing.
        /// </summary>
        private static void OnShowKeyboard(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(sender is Control control) || !control.IsEnabled)
            {
                return;
            }

            // Klavye açılmadan önce odak alana verilir.
            control.Focus();
            // Focus is set both ways before the keyboard is toggled, so the keyboard opens for
            // this field.
            Keyboard.Focus(control);

            // Toggle is queued on the dispatcher rather than called here. It runs after this
            // handler returns and after the focus calls above have been made.
            control.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                (System.Action)GarraRia.Infrastructure.TouchKeyboard.Toggle);
        }

        private static void OnCanClearText(object sender, CanExecuteRoutedEventArgs e)
        {
            // Read-only, disabled and non-TextBox senders report false, so buttons bound to this
            // command grey out.
            e.CanExecute = sender is TextBox box && !box.IsReadOnly && box.IsEnabled;
        }

        private static void OnClearText(object sender, ExecutedRoutedEventArgs e)
        {
            if (!(sender is TextBox box))
            {
                return;
            }

            // After the text is cleared, focus returns to the box so typing can go on at once.
            box.Clear();
            box.Focus();
        }
    }
}
