/*
 * Runs a modal date picker that shows either a six-week day grid for one month or a scrolling list
 * of years, chosen by the _years flag. All state is held in fields: the displayed month, the
 * chosen date or null, and optional bounds. Each handler changes those fields and then calls
 * Refresh, which rewrites the header texts, swaps the visible view and rebuilds that view's
 * buttons from scratch. Clear and OK end the dialog through Accept, and the caller reads the
 * result from SelectedDate.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    /// <summary>
    /// In-app date selector: month-and-weekday grid with a year drill-in,
    /// enabled as far as a min/max range allows.
    /// </summary>
    public partial class DatePickerDialog : CustomControl.DialogWindow
    {
        private readonly DateTime? _min;
        private readonly DateTime? _max;
        /// <summary>
        /// Always the first day of the displayed month; AddMonths on a day-1 date keeps day 1.
        /// </summary>
        private DateTime _month;
        private DateTime? _selected;
        /// <summary>
        /// True while the year list is shown in place of the day grid.
        /// </summary>
        private bool _years;

        public DateTime? SelectedDate
        {
            get { return _selected; }
        }

        public DatePickerDialog(DateTime? selected, DateTime? min, DateTime? max,
                                bool allowClear, bool startWithYears)
        {
            InitializeComponent();
            // Bounds drop their time part, so every comparison in Clamp and Selectable works on
            // whole days.
            _min = min?.Date;
            _max = max?.Date;
            _selected = selected?.Date;
            // The opening month is the selected date's month, else today's pulled into range; for
            // example, today 10 May 2024 with min 1 Jan 2025 opens on January 2025.
            DateTime start = _selected ?? Clamp(DateTime.Today);
            _month = new DateTime(start.Year, start.Month, 1);

            ClearButton.Visibility = allowClear ? Visibility.Visible : Visibility.Collapsed;
            // OnToday sets the selection without clamping, so the button is disabled when today
            // falls outside the bounds.
            TodayButton.IsEnabled = Selectable(DateTime.Today);
            BuildWeekHeader();
            // The year list opens first only when it was asked for and no date is preset.
            _years = startWithYears && _selected == null;
            Refresh();
        }

        /// <summary>
        /// The min check runs first, so if min were later than max the result would be min.
        /// </summary>
        private DateTime Clamp(DateTime d)
        {
            if (_min.HasValue && d < _min.Value)
            {
                return _min.Value;
            }
            if (_max.HasValue && d > _max.Value)
            {
                return _max.Value;
            }
            return d;
        }

        private bool Selectable(DateTime d)
        {
            // Both ends are inclusive, and a missing bound leaves that side open.
            return !(_min.HasValue && _min.Value > d) && !(_max.HasValue && _max.Value < d);
        }

        private static CultureInfo Culture
        {
            get { return Loc.Culture; }
        }

        private void BuildWeekHeader()
        {
            // DayOfWeek runs Sunday=0 to Saturday=6, matching ShortestDayNames, so (firstDay + i)
            // % 7 rotates the names; a Monday start (1) yields Monday to Sunday, with Sunday at i
            // = 6.
            int firstDay = (int)Culture.DateTimeFormat.FirstDayOfWeek;
            WeekHeader.Children.Clear();
            for (int i = 0; i < 7; i++)
            {
                TextBlock day = new TextBlock
                {
                    Text = Culture.DateTimeFormat.ShortestDayNames[(firstDay + i) % 7],
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                day.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
                WeekHeader.Children.Add(day);
            }
        }

        private void Refresh()
        {
            Headline.Text = _selected == null ? Loc.T("Picker.NoDate") : HeadlineOf(_selected.Value);
            // With a selection in year view, the label shows the selected month, because a year
            // click keeps that month; otherwise it shows the displayed month.
            MonthText.Text = (_years && _selected != null ? _selected.Value : _month)
                .ToString(Culture.DateTimeFormat.YearMonthPattern, Culture);
            MonthChevron.Data = (Geometry)FindResource(
                _years ? "Icon.ChevronUp" : "Icon.ChevronDown");
            // Hidden rather than Collapsed keeps the arrows' space, so the header does not shift
            // when the view toggles.
            NavButtons.Visibility = _years ? Visibility.Hidden : Visibility.Visible;
            DayView.Visibility = _years ? Visibility.Collapsed : Visibility.Visible;
            YearView.Visibility = _years ? Visibility.Visible : Visibility.Collapsed;
            if (_years)
            {
                BuildYears();
            }
            else
            {
                BuildDays();
            }
        }

        private static string HeadlineOf(DateTime d)
        {
            // Short weekday with month and day; Chinese, Japanese and Korean
            // put their month-day pattern first and the weekday after it.
            string lang = Culture.TwoLetterISOLanguageName;
            if (lang == "zh" || lang == "ja" || lang == "ko")
            {
                return d.ToString(Culture.DateTimeFormat.MonthDayPattern, Culture) + " "
                    + d.ToString("ddd", Culture);
            }
            return d.ToString("ddd, MMM d", Culture);
        }

        private Button Cell(string text, double width, double height, double radius)
        {
            Button cell = new Button
            {
                Template = (ControlTemplate)FindResource("CellTemplate"),
                Width = width,
                Height = height,
                Margin = new Thickness(2),
                Cursor = Cursors.Hand,
                Focusable = false,
                BorderThickness = new Thickness(0)
            };
            ControlHelper.SetCornerRadius(cell, new CornerRadius(radius));

            // Paint casts Content back to TextBlock, so the content must stay a TextBlock.
            cell.Content = new TextBlock { Text = text, FontSize = 16 };
            cell.Background = Brushes.Transparent;
            return cell;
        }

        /// <summary>
        /// Selected wins over current, and current gets an accent outline. Cells are new on every
        /// Refresh, so nothing needs resetting.
        /// </summary>
        private static void Paint(Button cell, bool selected, bool current)
        {
            TextBlock text = (TextBlock)cell.Content;
            if (selected)
            {
                cell.SetResourceReference(Control.BackgroundProperty, "Brush.Accent");
                text.SetResourceReference(TextBlock.ForegroundProperty, "Brush.OnAccent");
                text.FontWeight = FontWeights.SemiBold;
            }
            else if (current)
            {
                cell.SetResourceReference(Control.BorderBrushProperty, "Brush.Accent");
                cell.BorderThickness = new Thickness(1.5);
                text.SetResourceReference(TextBlock.ForegroundProperty, "Brush.AccentText");
                text.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                text.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
            }
        }

        private void BuildDays()
        {
            DayGrid.Children.Clear();
            int firstDay = (int)Culture.DateTimeFormat.FirstDayOfWeek;
            // Counts the blank cells before day 1: a month starting on Wednesday (3) with a Monday
            // start (1) gives (3 - 1 + 7) % 7 = 2.
            int leading = ((int)_month.DayOfWeek - firstDay + 7) % 7;
            int daysInMonth = DateTime.DaysInMonth(_month.Year, _month.Month);

            // Forty-two cells are six rows of seven. At most 6 leading blanks plus 31 days is 37,
            // so every month fits, and the empty Borders keep each date in its weekday column.
            for (int cell = 0; cell < 42; cell++)
            {
                int day = cell - leading + 1;
                if (day < 1 || day > daysInMonth)
                {
                    DayGrid.Children.Add(new Border());
                    continue;
                }

                DateTime date = new DateTime(_month.Year, _month.Month, day);
                Button button = Cell(day.ToString(Culture), 48, 48, 24);
                // Both sides have no time part, so == compares days; with no selection the
                // nullable comparison is false.
                Paint(button, date == _selected, date == DateTime.Today);
                // Days outside the range are still drawn but cannot be clicked.
                button.IsEnabled = Selectable(date);
                // Picking a day only selects and redraws; the dialog stays open until OK.
                button.Click += (s, e) =>
                {
                    _selected = date;
                    Refresh();
                };
                AutomationProperties.SetName(button, date.ToString("D", Culture));
                DayGrid.Children.Add(button);
            }
        }

        private void BuildYears()
        {
            YearGrid.Children.Clear();
            // Without bounds the list spans 100 years back to 20 years ahead of today.
            int first = _min?.Year ?? DateTime.Today.Year - 100;
            int last = _max?.Year ?? DateTime.Today.Year + 20;
            // The highlighted year is the selected date's year, else the displayed month's year.
            int shown = (_selected ?? _month).Year;
            Button target = null;

            for (int year = first; year <= last; year++)
            {
                int y = year;
                Button cell = Cell(y.ToString(Culture), 112, 48, 24);
                cell.Margin = new Thickness(4);
                Paint(cell, y == shown, y == DateTime.Today.Year);
                cell.Click += (s, e) =>
                {
                    // The year view shows the selected date's month, so that is the month kept.
                    int month = (_selected ?? _month).Month;
                    // The day is capped at the target month's length: 29 Feb 2024 moved to 2023
                    // becomes 28 Feb. Clamp then pulls the date into range.
                    int day = Math.Min((_selected ?? _month).Day, DateTime.DaysInMonth(y, month));
                    _month = new DateTime(y, month, 1);
                    if (_selected != null)
                    {
                        _selected = Clamp(new DateTime(y, month, day));
                    }
                    _years = false;
                    Refresh();
                };
                if (y == shown)
                {
                    target = cell;
                }
                YearGrid.Children.Add(cell);
            }

            // Scroll the shown year into view.
            if (target != null)
            {
                // The scroll is queued at Loaded priority so the new cells and ViewportHeight are
                // measured before the offset is set.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    int index = YearGrid.Children.IndexOf(target);
                    // Treats the grid as three cells per row, each 56 high (48 plus 4 + 4 margin),
                    // and centres that row. Index 100 is row 33, so the offset is 1848 minus half
                    // the viewport plus half a row; Max keeps it from going negative near the top.
                    YearView.ScrollToVerticalOffset(Math.Max(0, (index / 3) * 56 - YearView.ViewportHeight / 2 + 28));
                }), System.Windows.Threading.DispatcherPriority.Loaded, null);
            }
        }

        private void OnToggleYears(object sender, RoutedEventArgs e)
        {
            _years = !_years;
            Refresh();
        }

        private void OnPrev(object sender, RoutedEventArgs e)
        {
            _month = _month.AddMonths(-1);
            Refresh();
        }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            _month = _month.AddMonths(1);
            Refresh();
        }

        private void OnToday(object sender, RoutedEventArgs e)
        {
            // Needs no clamp, because the Today button is enabled only when today is selectable.
            _selected = DateTime.Today;
            _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _years = false;
            Refresh();
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            _selected = null;
            // Clear closes at once with no date.
            Accept();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // A preset date outside the bounds is never clamped on open, so OK does nothing until
            // an in-range day is chosen.
            if (_selected != null && !Selectable(_selected.Value))
            {
                return;
            }
            Accept();
        }
    }
}
