/*
 * Shows a clock-face time picker. The hour (0–23) and minute are kept in fields, and SelectedTime
 * builds a TimeSpan from them. After any change, Refresh updates the header texts and tints, then
 * redraws the Dial canvas from scratch. Pressing and dragging on the dial maps the pointer to a
 * value through Choose, and letting go after picking an hour switches to minute mode. Twelve-hour
 * mode uses a single ring with AM/PM buttons. Twenty-four-hour mode puts 0–11 on an outer ring and
 * 12–23 on an inner ring, picked by distance from the centre.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    public partial class TimePickerDialog : DialogWindow
    {
        /// <summary>
        /// Dial geometry in pixels: a 272-wide dial centred at 136, label rings at radii 108 and
        /// 70, and a knob of radius 22.
        /// </summary>
        private const double DialSize = 272, Center = 136, Outer = 108, Inner = 70, Knob = 22;
        private readonly bool _twelve;
        private int _hour, _minute;
        private bool _minutes, _dragging;

        public TimeSpan SelectedTime => new TimeSpan(_hour, _minute, 0);

        public TimePickerDialog(TimeSpan? time)
        {
            InitializeComponent();
            // The test is case-sensitive, so a pattern such as "HH:mm" gives 24-hour mode and
            // "h:mm tt" gives 12-hour mode.
            _twelve = Loc.Culture.DateTimeFormat.ShortTimePattern.Contains("h");
            // With no time given, the current time is used. Seconds are dropped.
            TimeSpan t = time ?? DateTime.Now.TimeOfDay;
            _hour = t.Hours; _minute = t.Minutes;
            AmPmBox.Visibility = _twelve ? Visibility.Visible : Visibility.Collapsed;
            Refresh();
        }

        private void Refresh()
        {
            // Maps 0–23 onto 12-hour labels: hour 0 gives (11 % 12) + 1 = 12, and hour 13 gives
            // (24 % 12) + 1 = 1.
            HourText.Text = _twelve ? ((_hour + 11) % 12 + 1).ToString() : _hour.ToString("00");
            MinuteText.Text = _minute.ToString("00");
            Tint(HourBox, HourText, !_minutes);
            Tint(MinuteBox, MinuteText, _minutes);
            if (_twelve) { Tint(AmButton, AmText, _hour < 12); Tint(PmButton, PmText, _hour >= 12); }
            DrawDial();
        }

        private static void Tint(Control box, TextBlock text, bool on)
        {
            box.SetResourceReference(Control.BackgroundProperty, on ? "Brush.AccentSoft" : "Brush.Muted");
            text.SetResourceReference(TextBlock.ForegroundProperty, on ? "Brush.AccentText" : "Brush.Text");
        }

        private static Point At(double angleDegrees, double radius)
        {
            // Angles run clockwise from 12 o'clock. The −90 moves zero from the right-hand side to
            // the top, and because canvas y grows downward, larger angles turn clockwise. For
            // example, At(90, 108) gives (244, 136).
            double a = (angleDegrees - 90) * Math.PI / 180;
            return new Point(Center + radius * Math.Cos(a), Center + radius * Math.Sin(a));
        }

        private void DrawDial()
        {
            Dial.Children.Clear();
            double angle, radius;
            if (_minutes)
            {
                // Six degrees per minute, and 30 per hour in the branches below.
                angle = _minute * 6; radius = Outer;
            }
            else if (_twelve)
            {
                angle = (_hour % 12) * 30; radius = Outer;
            }
            else
            {
                angle = (_hour % 12) * 30;
                // Hour 15, for example, gives angle 90 on the inner radius 70.
                radius = _hour < 12 ? Outer : Inner;
            }
            Point knob = At(angle, radius);

            var hand = new Line { X1 = Center, Y1 = Center, X2 = knob.X, Y2 = knob.Y, StrokeThickness = 2 };
            hand.SetResourceReference(Shape.StrokeProperty, "Brush.Accent");
            Dial.Children.Add(hand);
            var hub = new Ellipse { Width = 8, Height = 8 };
            hub.SetResourceReference(Shape.FillProperty, "Brush.Accent");
            Canvas.SetLeft(hub, Center - 4); Canvas.SetTop(hub, Center - 4);
            Dial.Children.Add(hub);
            var ball = new Ellipse { Width = Knob * 2, Height = Knob * 2 };
            ball.SetResourceReference(Shape.FillProperty, "Brush.Accent");
            Canvas.SetLeft(ball, knob.X - Knob); Canvas.SetTop(ball, knob.Y - Knob);
            Dial.Children.Add(ball);

            // Labels are added after the hand and knob, so they are drawn on top of the knob.
            if (_minutes)
            {
                for (int m = 0; m < 60; m += 5)
                    Label(m.ToString("00"), m * 6, Outer, m == _minute, 15);
                // Only multiples of five have labels, so a small dot marks the knob when the
                // minute lies between them.
                if (_minute % 5 != 0)
                {
                    var between = new Ellipse { Width = 6, Height = 6 };
                    between.SetResourceReference(Shape.FillProperty, "Brush.OnAccent");
                    Canvas.SetLeft(between, knob.X - 3); Canvas.SetTop(between, knob.Y - 3);
                    Dial.Children.Add(between);
                }
            }
            else if (_twelve)
            {
                for (int h = 0; h < 12; h++)
                    Label((h == 0 ? 12 : h).ToString(), h * 30, Outer, h == _hour % 12, 16);
            }
            else
            {
                for (int h = 0; h < 12; h++)
                    Label(h == 0 ? "00" : h.ToString(), h * 30, Outer, h == _hour, 16);
                for (int h = 12; h < 24; h++)
                    Label(h.ToString(), (h - 12) * 30, Inner, h == _hour, 13);
            }
        }

        private void Label(string text, double angle, double radius, bool selected, double fontSize)
        {
            Point p = At(angle, radius);
            var tb = new TextBlock
            {
                Text = text, FontSize = fontSize,
                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                Width = 40, TextAlignment = TextAlignment.Center
            };
            // Inner-ring labels are muted, except the selected one.
            tb.SetResourceReference(TextBlock.ForegroundProperty,
                selected ? "Brush.OnAccent" : radius < Outer ? "Brush.TextMuted" : "Brush.Text");
            // Measuring first makes DesiredSize available for vertical centring. Width is fixed at
            // 40, so horizontal centring simply subtracts 20.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tb, p.X - 20);
            Canvas.SetTop(tb, p.Y - tb.DesiredSize.Height / 2);
            Dial.Children.Add(tb);
        }

        private void Choose(Point p)
        {
            double dx = p.X - Center, dy = p.Y - Center;
            // Inverse of At: +90 moves zero to the top, and +360 then % 360 turns negative results
            // into 0–360. A point straight above the centre gives atan2 = −90°, then 360 % 360 =
            // 0.
            double angle = ((Math.Atan2(dy, dx) * 180 / Math.PI) + 90 + 360) % 360;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // Rounds to the nearest minute mark, and % 60 wraps full circle back to 0: angle 357
            // gives 59.5, which rounds to 60, then 60 % 60 = 0.
            if (_minutes) _minute = (int)Math.Round(angle / 6) % 60;
            else
            {
                // In 12-hour mode the current AM/PM half is kept. In 24-hour mode, a point nearer
                // the centre than the midpoint between the rings (89) selects the inner ring and
                // adds 12.
                int n = (int)Math.Round(angle / 30) % 12;
                if (_twelve) _hour = n + (_hour >= 12 ? 12 : 0);
                else _hour = dist < (Outer + Inner) / 2 ? n + 12 : n;
            }
            Refresh();
        }

        private void OnDialDown(object sender, MouseButtonEventArgs e)
        {
            _dragging = true;
            // Capturing the mouse means move and release events still reach the dial if the
            // pointer leaves it.
            Dial.CaptureMouse();
            Choose(e.GetPosition(Dial));
        }

        private void OnDialMove(object sender, MouseEventArgs e)
        {
            if (_dragging) Choose(e.GetPosition(Dial));
        }

        private void OnDialUp(object sender, MouseButtonEventArgs e)
        {
            // Ignores a release that had no matching press on the dial.
            if (!_dragging) return;
            _dragging = false;
            Dial.ReleaseMouseCapture();
            // After an hour is picked, the dial moves on to minutes. Picking a minute leaves the
            // mode as it is.
            if (!_minutes) { _minutes = true; Refresh(); }
        }

        private void OnPickHour(object sender, RoutedEventArgs e) { _minutes = false; Refresh(); }
        private void OnPickMinute(object sender, RoutedEventArgs e) { _minutes = true; Refresh(); }

        private void OnAm(object sender, RoutedEventArgs e)
        {
            // AM and PM move the hour by 12, so the position on the dial stays the same.
            if (_hour >= 12) _hour -= 12;
            Refresh();
        }

        private void OnPm(object sender, RoutedEventArgs e)
        {
            if (_hour < 12) _hour += 12;
            Refresh();
        }

        private void OnNow(object sender, RoutedEventArgs e)
        {
            DateTime n = DateTime.Now;
            _hour = n.Hour; _minute = n.Minute;
            Refresh();
        }

        private void OnOk(object sender, RoutedEventArgs e) => Accept();
    }
}
