/*
 * Shows a bound element only when its DateTime holds a real value, treating DateTime.MinValue as
 * the unset marker that collapses it; the reverse direction passes the value back unchanged.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace obdaLor.Model.HostService.ValueConverters
{
    [ValueConversion(typeof(DateTime), typeof(Visibility))]
    public class DateTimeVisibilityConverter : IValueConverter
    {
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DateTime d = (DateTime)value;
            // Any date other than MinValue counts as set, even one in the far past.
            if (d != DateTime.MinValue)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }
    }
}
