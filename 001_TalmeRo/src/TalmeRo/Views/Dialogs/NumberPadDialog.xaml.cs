/*
 * Implements a touch-style number pad that keeps the typed value as an invariant-culture string
 * and rebuilds the display after every change. On-screen buttons and the physical keyboard both
 * feed the same Append, OnDot, OnBackspace and TryAccept paths. Ask builds the dialog, shows it
 * modally and reads Value only when it was accepted.
 */
using System.Globalization;

using GarraRia.CustomControl;

namespace GarraRia.Views.Dialogs
{
    /// <summary>
    /// Модальный калькулятор: цифровой ввод значения под сенсорный терминал.
    /// Одна точка, длина и точность ограничены.
    /// </summary>
    public partial class NumberPadDialog : DialogWindow
    {
        private readonly int _decimals;
        private string _text;

        public NumberPadDialog(string title, decimal initial, int decimals)
        {
            InitializeComponent();
            Title = title;
            _decimals = decimals;
            // With decimals above zero, up to ten fractional digits of the initial value are kept;
            // with zero decimals the value is formatted as a whole number.
            _text = initial == 0 ? "0" : initial.ToString(decimals == 0 ? "0" : "0.##########", CultureInfo.InvariantCulture);
            DotButton.IsEnabled = decimals > 0;

            PreviewKeyDown += OnKey;
            PreviewTextInput += OnText;
            Refresh();
        }

        /// <summary>Набранное значение, 0 если его не удаётся разобрать.</summary>
        public decimal Value
        {
            get
            {
                decimal result;
                return decimal.TryParse(_text, NumberStyles.Number, CultureInfo.InvariantCulture, out result) ? result : 0m;
            }
        }

        /// <summary>Показывает калькулятор. <c>null</c> = отменён.</summary>
        public static decimal? Ask(string title, decimal initial, int decimals)
        {
            var dialog = new NumberPadDialog(title, initial, decimals);
            // A result other than true from ShowModal yields null, so callers can tell a cancel
            // apart from an entered 0.
            return dialog.ShowModal() ? dialog.Value : null;
        }

        private void Refresh()
        {
            Display.Text = _text;
        }

        private void TryAccept()
        {
            DialogResult = true;
        }

        private void Append(string digits)
        {
            // A lone "0" is replaced by the next digit, so "0" then "5" gives "5"; pressing "00"
            // on it changes nothing.
            if (_text == "0")
            {
                if (digits == "00")
                    return;
                _text = "";
            }

            var dot = _text.IndexOf('.');
            // Counts digits after the dot: with two decimals, "12.3" plus "4" gives 1 + 1 = 2 and
            // is allowed, but a further "5" would make 3 and is rejected.
            if (dot >= 0 && (_text.Length - dot - 1 + digits.Length) > _decimals)
                return;
            // Without a dot, input stops once the text already has ten characters.
            if (dot < 0 && _text.Length >= 10)
                return;

            _text += digits;
            // Restores "0" if the text was cleared and the appended string was empty.
            if (_text.Length == 0)
                _text = "0";
            Refresh();
        }

        private void OnDigit(object sender, System.Windows.RoutedEventArgs e)
        {
            Append((string)((System.Windows.Controls.Button)sender).Content);
        }

        private void OnDot(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_decimals == 0 || _text.Contains("."))
                return;
            // Appending to "0" gives "0.", keeping the leading zero.
            _text += ".";
            Refresh();
        }

        private void OnBackspace(object sender, System.Windows.RoutedEventArgs e)
        {
            // Deleting the last remaining character, or starting from "0", leaves "0" rather than
            // an empty string.
            _text = _text.Length <= 1 ? "0" : _text.Substring(0, _text.Length - 1);
            Refresh();
        }

        private void OnClear(object sender, System.Windows.RoutedEventArgs e)
        {
            _text = "0";
            Refresh();
        }

        private void OnOk(object sender, System.Windows.RoutedEventArgs e)
        {
            TryAccept();
        }

        private void OnText(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            foreach (var c in e.Text)
            {
                if (c >= '0' && c <= '9')
                    Append(c.ToString());
                else if (c == '.' || c == ',')
                    OnDot(this, null);
            }

            // Marks every character as handled, including ignored ones, so nothing else receives
            // the text.
            e.Handled = true;
        }

        private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case System.Windows.Input.Key.Back: OnBackspace(this, null); break;
                case System.Windows.Input.Key.Return: TryAccept(); break;
                case System.Windows.Input.Key.Escape: DialogResult = false; break;
                // Keys other than these three stay unhandled, so their text still reaches OnText.
                default: return;
            }

            e.Handled = true;
        }
    }
}
