using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GarraRia.Infrastructure
{
    /// <summary>Visible when the value is true, a non-empty string, a non-zero number or any other non-null value;
    /// the parameter "Invert" flips it.</summary>
    public class VisibleIfConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool visible = value is bool b ? b
                : value is string s ? s.Length > 0
                : value is int i ? i != 0
                : value is decimal d ? d != 0m
                : value != null;
            if (parameter as string == "Invert") visible = !visible;
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
