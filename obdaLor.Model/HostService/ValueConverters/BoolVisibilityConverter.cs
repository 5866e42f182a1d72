/*
 * Turns a bool into a WPF Visibility for bindings: true shows the element and false collapses it,
 * and a converter parameter of "!" flips the test first.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace obdaLor.Model.HostService.ValueConverters
{
    [ValueConversion(typeof(Boolean), typeof(Visibility))]
    public class BoolVisibilityConverter : IValueConverter
    {
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool b = (bool)value;
            // Only a parameter whose text is exactly "!" inverts the value, so true with "!" gives
            // Collapsed and false with "!" gives Visible.
            if (parameter != null
                && parameter.ToString() == "!")
            {
                b = !b;
            }
            if (b == true)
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
