/*
 * Builds a new SolidColorBrush for each Service value, with Silverbook drawn dark slate gray and
 * Goldbook black; values without a case keep the transparent starting color.
 */
using obdaLor.Model.Common.Enums;
using System;
using System.Text;
using System.Windows.Data;
using System.Windows.Media;

namespace obdaLor.Model.HostService.ValueConverters
{
    [ValueConversion(typeof(Service), typeof(SolidColorBrush))]
    public class ServiceSolidColorConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Color c = Colors.Transparent;
            // The cast sits outside the try block, so a null or non-Service value still throws
            // instead of giving the transparent fallback.
            Service s = (Service)value;
            try
            {
                switch (s)
                {
                    case Service.Redbook:
                        c = Colors.Red;
                        break;
                    case Service.Bluebook:
                        c = Colors.Blue;
                        break;
                    case Service.Goldbook:
                        c = Colors.Black;
                        break;
                    case Service.Silverbook:
                        c = Colors.DarkSlateGray;
                        break;
                    case Service.Yellowbook:
                        c = Colors.Yellow;
                        break;
                }

                return new SolidColorBrush(c);
            }
            catch (Exception)
            {
                return new SolidColorBrush(Colors.Transparent);
            }
        }


        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
