/*
 * Converts a subscription price update state into a flag image for WPF bindings. The state picks
 * one of three System.Drawing bitmaps from the project resources. That bitmap is written as PNG
 * into a memory stream and loaded from there into a BitmapImage. Converting back returns the value
 * unchanged.
 */
using System;
using System.Text;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.IO;
using obdaLor.Model.HostService.ValueConverters;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace obdaLor.Model.HostService
{
    [ValueConversionAttribute(typeof(welderiaSubscription.ePriceUpdateState), typeof(BitmapImage))]
    public class welderiaSubscriptionPriceUpdateStateImageConverter : IValueConverter
{
    #region IValueConverter Members

    object IValueConverter.Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The value must be an ePriceUpdateState; anything else makes this cast throw.
        var lState = (welderiaSubscription.ePriceUpdateState)value;
        System.Drawing.Bitmap lImage = null;

        // Aborting and CheckedAvailable give red, Checking and Running give yellow, and
        // CheckedNotAvailable and any other state give green.
        switch (lState)
	    {
            case welderiaSubscription.ePriceUpdateState.Aborting:
                lImage = Resources.flagred;
                break;
            case welderiaSubscription.ePriceUpdateState.CheckedAvailable:
                lImage = Resources.flagred;
                break;
            case welderiaSubscription.ePriceUpdateState.CheckedNotAvailable:
                lImage = Resources.flaggreen;
                break;
            case welderiaSubscription.ePriceUpdateState.Checking:
                lImage = Resources.flagyellow;
                break;
            case welderiaSubscription.ePriceUpdateState.Running:
                lImage = Resources.flagyellow;
                break;

		    default:
                lImage = Resources.flaggreen;
    	        break;
	    }

        var imageSource = new BitmapImage();
        imageSource.BeginInit();
        var ms = new MemoryStream();
        lImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        // Saving leaves the stream at its end; rewinding lets the BitmapImage read the PNG from
        // its first byte.
        ms.Position = 0;
        imageSource.StreamSource = ms;
        imageSource.EndInit();

        return imageSource;
    }

    object IValueConverter.ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value;
    }

    #endregion
}
}
