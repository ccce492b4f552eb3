/*
 * Date field that shows SelectedDate in the short date pattern of Loc.Culture and opens a modal
 * DatePickerDialog, limited by MaxDate, when clicked. An accepted dialog writes SelectedDate,
 * which binds two-way by default. The change callback then refreshes PART_Text and raises the
 * bubbling SelectedDateChanged event. OnApplyTemplate also refreshes the text, so a date set
 * before the template existed still appears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarraRia.Infrastructure;
using GarraRia.Views.Dialogs;

namespace GarraRia.CustomControl
{
    /// <summary>
    /// A date field: shows the chosen date, and a click opens <see cref="DatePickerDialog"/>.
    /// <c>null</c> means no date.
    /// </summary>
    [TemplatePart(Name = PartText, Type = typeof(TextBlock))]
    public class DateBox : Control
    {
        private const string PartText = "PART_Text";

        /// <summary>
        /// Null until the template is applied, or when the template has no PART_Text TextBlock;
        /// UpdateText checks for this before writing.
        /// </summary>
        private TextBlock _text;

        /// <summary>The chosen date; <c>null</c> when empty.</summary>
        public static readonly DependencyProperty SelectedDateProperty =
            DependencyProperty.Register(
                nameof(SelectedDate), typeof(DateTime?), typeof(DateBox),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedDateChanged));

        /// <summary>The last date that can be picked; <c>null</c> for no limit.</summary>
        public static readonly DependencyProperty MaxDateProperty =
            DependencyProperty.Register(
                nameof(MaxDate), typeof(DateTime?), typeof(DateBox),
                new PropertyMetadata(null));

        /// <summary>Raised each time <see cref="SelectedDate"/> changes.</summary>
        public static readonly RoutedEvent SelectedDateChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(SelectedDateChanged), RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(DateBox));

        static DateBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(DateBox), new FrameworkPropertyMetadata(typeof(DateBox)));
        }

        /// <summary>The chosen date; <c>null</c> when empty.</summary>
        public DateTime? SelectedDate
        {
            get => (DateTime?)GetValue(SelectedDateProperty);
            set => SetValue(SelectedDateProperty, value);
        }

        /// <summary>The last date that can be picked; <c>null</c> for no limit.</summary>
        public DateTime? MaxDate
        {
            get => (DateTime?)GetValue(MaxDateProperty);
            set => SetValue(MaxDateProperty, value);
        }

        /// <summary>Raised each time <see cref="SelectedDate"/> changes.</summary>
        public event RoutedEventHandler SelectedDateChanged
        {
            add => AddHandler(SelectedDateChangedEvent, value);
            remove => RemoveHandler(SelectedDateChangedEvent, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _text = GetTemplateChild(PartText) as TextBlock;
            UpdateText();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // A disabled box ignores the click and leaves the event unhandled.
            if (!IsEnabled) return;

            // The dialog starts from the current date, or from none when the box is empty, and
            // takes MaxDate as its upper limit. When the control sits in a window, that window
            // becomes the Owner, so ShowModal keeps it instead of searching for the active window.
            var dialog = new DatePickerDialog(SelectedDate, null, MaxDate, true, false)
            {
                Owner = Window.GetWindow(this)
            };
            // Only an accepted dialog changes the date; a cancelled one leaves SelectedDate as it
            // was.
            if (dialog.ShowModal())
            {
                // A dependency property only reports real changes, so picking the same date again
                // raises no SelectedDateChanged.
                SelectedDate = dialog.SelectedDate;
            }
            // The click is marked handled even when the dialog was cancelled, so it does not
            // bubble further.
            e.Handled = true;
        }

        private void UpdateText()
        {
            if (_text != null)
            {
                // "d" is the short date pattern of Loc.Culture; a null date clears the text to an
                // empty string.
                _text.Text = SelectedDate?.ToString("d", Loc.Culture) ?? "";
            }
        }

        private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (DateBox)d;
            box.UpdateText();
            // Raised after UpdateText, so handlers already see the new text in the box.
            box.RaiseEvent(new RoutedEventArgs(SelectedDateChangedEvent, box));
        }
    }
}
