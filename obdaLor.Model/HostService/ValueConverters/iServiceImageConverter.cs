/*
 * Picks a Bitmap from Resources for a service given as an integer, such as a stored enum number,
 * and wraps it as a PNG-backed BitmapImage for WPF; unknown numbers show the Redbook picture.
 */
using obdaLor.Model.Common.Enums;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.IO;

namespace obdaLor.Model.HostService.ValueConverters
{
    [ValueConversion(typeof(int), typeof(BitmapImage))]
    public class iServiceImageConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Bitmap bmp = null;
            // A null value converts to 0 and a non-numeric string throws; nothing here catches
            // either.
            int i = Convert.ToInt32(value);
            Service s = Service.Empty;
            // Enum.ToObject keeps numbers without a defined member, which then take the default
            // branch below.
            s = (Service)Enum.ToObject(typeof(Service),i);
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
                default:
                    bmp = Resources.redbook;
                    break;
            }

            BitmapImage bmi = new BitmapImage();
            bmi.BeginInit();
            MemoryStream ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            // Rewinding after Save lets the BitmapImage read the PNG from its start instead of
            // from the end of the written data.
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
