/*
 * Converts an endpoint eState into a WPF BitmapImage by saving a System.Drawing bitmap as PNG into
 * a memory stream and using that stream as the image source.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

using static obdaLor.Models.welderiaEndpoint;


namespace obdaLor.ViewModels
{
    [ValueConversion(typeof(eState), typeof(BitmapImage))]
    public class welderiaMachineStateImageConverter : IValueConverter
    {
        #region IValueConverter Members

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            eState eMachineStateValue = (eState)value; //convert to type definition
            System.Drawing.Bitmap bitMachineStateImage = null;

            BitmapImage bmp= new BitmapImage();
            // StreamSource has to be assigned between BeginInit and EndInit, because BitmapImage
            // rejects property changes after initialization ends.
            bmp.BeginInit();
            var ms = new System.IO.MemoryStream();
            bitMachineStateImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            bmp.StreamSource = ms;
            bmp.EndInit();

            return bmp;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
