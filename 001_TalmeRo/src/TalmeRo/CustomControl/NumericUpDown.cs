using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using GarraRia.Infrastructure;

namespace GarraRia.CustomControl
{
    /// <summary>
    /// Tam sayı veya ondalık değer giren sayı alanı. Alan verilen aralığın
    /// dışına taşmaz. Gerçek değer <see cref="Value"/> özelliğidir, <c>null</c>
    /// ise boş demektir.
    /// </summary>
    [TemplatePart(Name = PartTextBox, Type = typeof(TextBox))]
    [TemplatePart(Name = PartUp, Type = typeof(RepeatButton))]
    [TemplatePart(Name = PartDown, Type = typeof(RepeatButton))]
    public class NumericUpDown : Control
    {
        private const string PartTextBox = "PART_TextBox";
        private const string PartUp = "PART_Up";
        private const string PartDown = "PART_Down";

        /// <summary>
        /// Replaced on every template apply, and the handlers move with it.
        /// </summary>
        private TextBox _textBox;
        // Metin kod tarafından yazılırken değere dökülmesin
        private bool _updatingText;
        // Yazılırken değişince metin tekrar dökülmesin
        private bool _fromText;

        /// <summary>
        /// Alanda görünen sayı. Bir sayıyla boş olduğunu ayırt etmek
        /// gerektiğinden boş değer <c>null</c>'dır.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value), typeof(decimal?), typeof(NumericUpDown),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged,
                    CoerceValue));

        /// <summary>En küçük değer. Varsayılan alanın kendi uç değeri.</summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(
                nameof(Minimum), typeof(decimal), typeof(NumericUpDown),
                new PropertyMetadata(decimal.MinValue, OnRangeChanged));

        /// <summary>En büyük değer. Varsayılan alanın kendi uç değeri.</summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(
                nameof(Maximum), typeof(decimal), typeof(NumericUpDown),
                new PropertyMetadata(decimal.MaxValue, OnRangeChanged));

        /// <summary>Düğme ve ok tuşlarının adım büyüklüğü.</summary>
        public static readonly DependencyProperty IntervalProperty =
            DependencyProperty.Register(
                nameof(Interval), typeof(decimal), typeof(NumericUpDown),
                new PropertyMetadata(1m));

        /// <summary>Gösterim biçimi (<c>0.00</c> gibi). Boşsa giriş şekline göre seçilir.</summary>
        public static readonly DependencyProperty StringFormatProperty =
            DependencyProperty.Register(
                nameof(StringFormat), typeof(string), typeof(NumericUpDown),
                new PropertyMetadata(null, OnFormatChanged));

        /// <summary>Tam sayı mı ondalık mı. Tam sayıda değer küsuratsız kalır.</summary>
        public static readonly DependencyProperty NumericInputModeProperty =
            DependencyProperty.Register(
                nameof(NumericInputMode), typeof(NumericInput), typeof(NumericUpDown),
                new PropertyMetadata(NumericInput.Decimal, OnFormatChanged));

        /// <summary>Alanda sayının nereye yaslanacağı.</summary>
        public static readonly DependencyProperty TextAlignmentProperty =
            DependencyProperty.Register(
                nameof(TextAlignment), typeof(TextAlignment), typeof(NumericUpDown),
                new PropertyMetadata(TextAlignment.Left));

        /// <summary>Değer her değiştiğinde üretilen olay.</summary>
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<decimal?>), typeof(NumericUpDown));

        static NumericUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(NumericUpDown), new FrameworkPropertyMetadata(typeof(NumericUpDown)));
        }

        /// <summary>
        /// Alanda görünen sayı. Boş olduğu durum için <c>null</c>'dır.
        /// </summary>
        public decimal? Value
        {
            get => (decimal?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>En küçük değer. Varsayılan alanın kendi uç değeri.</summary>
        public decimal Minimum
        {
            get => (decimal)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        /// <summary>En büyük değer. Varsayılan alanın kendi uç değeri.</summary>
        public decimal Maximum
        {
            get => (decimal)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        /// <summary>Düğme ve ok tuşlarının adım büyüklüğü.</summary>
        public decimal Interval
        {
            get => (decimal)GetValue(IntervalProperty);
            set => SetValue(IntervalProperty, value);
        }

        /// <summary>Gösterim biçimi (<c>0.00</c> gibi). Boşsa giriş şekline göre seçilir.</summary>
        public string StringFormat
        {
            get => (string)GetValue(StringFormatProperty);
            set => SetValue(StringFormatProperty, value);
        }

        /// <summary>Tam sayı mı ondalık mı. Tam sayıda değer küsuratsız kalır.</summary>
        public NumericInput NumericInputMode
        {
            get => (NumericInput)GetValue(NumericInputModeProperty);
            set => SetValue(NumericInputModeProperty, value);
        }

        /// <summary>Alanda sayının nereye yaslanacağı.</summary>
        public TextAlignment TextAlignment
        {
            get => (TextAlignment)GetValue(TextAlignmentProperty);
            set => SetValue(TextAlignmentProperty, value);
        }

        /// <summary>Değer her değiştiğinde üretilen olay.</summary>
        public event RoutedPropertyChangedEventHandler<decimal?> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Detach from the previous text box so a re-templated control does not answer events
            // of a discarded one.
            if (_textBox != null)
            {
                _textBox.TextChanged -= OnTextChanged;
                _textBox.LostFocus -= OnTextBoxLostFocus;
                _textBox.PreviewKeyDown -= OnTextBoxPreviewKeyDown;
            }

            _textBox = GetTemplateChild(PartTextBox) as TextBox;

            if (_textBox != null)
            {
                _textBox.TextChanged += OnTextChanged;
                _textBox.LostFocus += OnTextBoxLostFocus;
                _textBox.PreviewKeyDown += OnTextBoxPreviewKeyDown;
            }

            if (GetTemplateChild(PartUp) is ButtonBase up)
            {
                // A RepeatButton keeps clicking while held; each click is one Interval.
                up.Click += (s, e) => Step(Interval);
            }

            if (GetTemplateChild(PartDown) is ButtonBase down)
            {
                down.Click += (s, e) => Step(-Interval);
            }

            // Shows a Value that was set before the template existed.
            UpdateText();
        }

        // Sarıcı odak alıyorsa kutucuğu odaklıyor; odak sarıcıda kalınca
        // klavye ok tuşları hiçbir şey yapmıyordu.
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);

            // Acts only when focus lands on the control itself. Focus moving on into the text box
            // is left alone.
            if (e.NewFocus == this && _textBox != null)
            {
                _textBox.Focus();
                e.Handled = true;
            }
        }

        /// <summary>Alandaki değerin tamamını seçer.</summary>
        public void SelectAll()
        {
            _textBox?.SelectAll();
        }

        /// <summary>
        /// Fare tekerleği yukarı artırır, aşağı azaltır. Sayfa kaydırılmasın
        /// diye yalnız alan odaktayken çalışır.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            if (!IsKeyboardFocusWithin)
            {
                return;
            }

            // One Interval per event, whatever the size of Delta.
            Step(e.Delta > 0 ? Interval : -Interval);
            e.Handled = true;
        }

        private void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return is not marked handled, so it still reaches KeyDown handlers further on.
            if (e.Key == Key.Return)
            {
                // Odak aynı yerde kaldığı için LostFocus çalışmaz; sayının
                // biçimi hiç düzenlenmezdi.
                CommitText();
                return;
            }

            if (e.Key == Key.Up)
            {
                Step(Interval);
                // Handled so the text box does not also move its caret.
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down)
            {
                Step(-Interval);
                e.Handled = true;
            }
        }

        private void Step(decimal delta)
        {
            // Elle yazılıp henüz odağı kaybetmemiş değer de adıma girsin.
            if (_textBox != null && Parse.TryDecimal(_textBox.Text, out decimal typed))
            {
                Value = typed;
            }

            // An empty field starts from Minimum when one was set, else from 0. With Minimum 5 the
            // first Up gives 6; with no Minimum it gives 1.
            decimal current = Value ?? (Minimum > decimal.MinValue ? Minimum : 0m);

            try
            {
                // decimal addition throws OverflowException past decimal.MaxValue or
                // decimal.MinValue instead of wrapping.
                Value = current + delta;
            }
            catch (OverflowException)
            {
                // Tipin ucu aşıldı; uç alan değerine çekip devam et. CoerceValue
                // bunu yine de Minimum/Maximum'a sıkıştırır.
                Value = delta > 0 ? Maximum : Minimum;
            }

            // Okta sürekli artırılınca sayı uzayınca uzuyordu; her uzamada
            // imleç sondaki rakamın arkasına düşüyordu.
            _textBox?.SelectAll();
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // When _updatingText is set, the text came from UpdateText and already matches Value.
            if (_updatingText || _textBox == null)
            {
                return;
            }

            string text = _textBox.Text;

            if (string.IsNullOrWhiteSpace(text))
            {
                // Clearing the field empties Value right away, not only on commit.
                SetFromText(null);
                return;
            }

            if (text == "-")
            {
                // A lone minus is a negative number still being typed. Value keeps its last value
                // until a digit follows.
                return;
            }

            // Yalnız doğrulama geçmiş değerler alana aksın; 0 dan Minimum'a,
            // 8 den 800'e gezerken değer alanda geçici olarak dolaşmasın.
            if (TryParse(text, out decimal result)
                && result >= Minimum && result <= Maximum)
            {
                // Goes through SetFromText so OnValueChanged does not rewrite the text under the
                // caret while typing.
                SetFromText(result);
            }
        }

        private void SetFromText(decimal? value)
        {
            // Reset in finally so a throwing coercion or handler cannot leave text updates
            // switched off.
            _fromText = true;

            try
            {
                Value = value;
            }
            finally
            {
                _fromText = false;
            }
        }

        private void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            CommitText();
        }

        /// <summary>
        /// Yazılan metni değere çevirir ve biçimini düzenler; boşaltılmış alan
        /// <c>null</c> olur.
        /// </summary>
        private void CommitText()
        {
            if (_textBox == null)
            {
                return;
            }

            // Unparsable text leaves Value alone, so the text of the last value comes back below.
            if (string.IsNullOrWhiteSpace(_textBox.Text))
            {
                Value = null;
            }
            else if (TryParse(_textBox.Text, out decimal result))
            {
                Value = result;
            }

            // Always reformats. In Decimal mode, typed 3.456 shows as 3.46 while Value keeps
            // 3.456; typed 800 with Maximum 500 shows 500.
            UpdateText();
        }

        private static bool TryParse(string text, out decimal result)
        {
            return Parse.TryDecimal(text, out result);
        }

        private void UpdateText()
        {
            if (_textBox == null)
            {
                return;
            }

            // Keeps OnTextChanged from parsing text written here back into Value.
            _updatingText = true;

            try
            {
                _textBox.Text = FormatValue(Value);
            }
            finally
            {
                _updatingText = false;
            }
        }

        private string FormatValue(decimal? value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            string format = StringFormat;

            if (string.IsNullOrEmpty(format))
            {
                // "0.##" shows at most two places and no trailing zeros: 2.50 becomes "2.5" and 3
                // becomes "3". The decimal separator is that of Loc.Culture.
                format = NumericInputMode == NumericInput.Integer ? "0" : "0.##";
            }

            return value.Value.ToString(format, Loc.Culture);
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var control = (NumericUpDown)d;

            decimal? value = (decimal?)baseValue;

            if (value == null)
            {
                return null;
            }

            decimal result = value.Value;

            if (control.NumericInputMode == NumericInput.Integer)
            {
                // Away from zero: 2.5 becomes 3 and -2.5 becomes -3, not the even 2 and -2 of
                // Math.Round's default.
                result = Math.Round(result, MidpointRounding.AwayFromZero);
            }

            // Minimum is applied before Maximum, so if Minimum exceeds Maximum the result is
            // Maximum.
            if (result < control.Minimum)
            {
                result = control.Minimum;
            }

            if (result > control.Maximum)
            {
                result = control.Maximum;
            }

            // Değer sıkıştırıldı; bağlanan kaynağın da düzelmesi gerekiyor.
            // Güncelleme uygulama ileti dizisine ertelendi.
            if (result != value.Value)
            {
                control.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Null when Value is not bound, and then nothing is pushed back. Example: a
                    // source writing 150 with Maximum 100 leaves 100 in the control and then in
                    // the source.
                    BindingOperations.GetBindingExpression(control, ValueProperty)?.UpdateSource();
                }), System.Windows.Threading.DispatcherPriority.DataBind);
            }

            return result;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (NumericUpDown)d;

            // Text being typed stays as typed; CommitText gives it its final form.
            if (!control._fromText)
            {
                control.UpdateText();
            }

            // Raised for every change, whether from typing, stepping, coercion or the binding.
            control.RaiseEvent(new RoutedPropertyChangedEventArgs<decimal?>(
                (decimal?)e.OldValue, (decimal?)e.NewValue, ValueChangedEvent));
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Re-clamps the current value: Value 80 becomes 50 when Maximum drops to 50.
            d.CoerceValue(ValueProperty);
        }

        private static void OnFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Switching to Integer rounds an existing value. The text is rewritten in the new
            // format either way.
            d.CoerceValue(ValueProperty);
            ((NumericUpDown)d).UpdateText();
        }
    }
}
