/*
 * Maps a Service value to a solid WPF brush by comparing its text name, so a binding can color an
 * element per service; names outside the five listed cases give a transparent brush.
 */
using obdaLor.Model.Common.Enums;
using System;
using System.Text;
using System.Windows.Data;
using System.Windows.Media;

namespace obdaLor.Model.HostService.ValueConverters
{
    [ValueConversion(typeof(Service), typeof(Brush))]
    public class ServiceBrushConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Brush b;
            // Matching on ToString() means the value can be the enum or any object whose text
            // equals a member name; a null value makes this call throw.
            switch (value.ToString())
            {
                case "Redbook":
                    b = Brushes.Red;
                    break;
                case "Bluebook":
                    b = Brushes.Blue;
                    break;
                case "Goldbook":
                    // Goldbook paints black, not a gold color.
                    b = Brushes.Black;
                    break;
                case "Silverbook":
                    b = Brushes.Silver;
                    break;
                case "Yellowbook":
                    b = Brushes.Yellow;
                    break;
                default:
                    b = Brushes.Transparent;
                    break;
            }

            return b;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
