/*
 * Picks a Bitmap from Resources for a Service and re-encodes it as PNG in memory so WPF can show
 * it through a BitmapImage; unlisted services fall back to the Redbook picture, and the reverse
 * direction returns the value as is.
 */
using obdaLor.Model.Common.Enums;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace obdaLor.Model.HostService.ValueConverters
{
    [ValueConversion(typeof(Service), typeof(BitmapImage))]
    public class ServiceImageConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws when the bound value is null or not a Service.
            Service s = (Service)value;
            Bitmap bmp = null;
            switch (s)
            {
                case Service.Redbook:
                    bmp = Resources.redbook;
                    break;
                case Service.Bluebook:
                    bmp = Resources.bluebook;
                    break;
                case Service.Goldbook:
                    bmp = Resources.goldbook;
                    break;
                case Service.Silverbook:
                    bmp = Resources.silverbook;
                    break;
                case Service.Yellowbook:
                    bmp = Resources.yellowbook;
                    break;
                // Any other value, including a number with no defined member, still yields an
                // image rather than nothing.
                default:
                    bmp = Resources.redbook;
                    break;
            }

            BitmapImage bmi = new BitmapImage();
            bmi.BeginInit();
            MemoryStream ms = new MemoryStream();
            // Save leaves the stream at its end, so the next line rewinds it for the image to read
            // the PNG from its first byte.
            bmp.Save(ms, ImageFormat.Png);
            ms.Position = 0;
            bmi.StreamSource = ms;
            bmi.EndInit();

            return bmi;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
