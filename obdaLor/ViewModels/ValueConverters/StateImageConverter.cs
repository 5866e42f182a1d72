/*
 * Shows a flag icon for four SubscriptionViewModel.eState values: yellow for an available price
 * update, red for required installation or an invalid order, and green for a valid order. Any
 * other state gets no image. Images load from the images folder through a relative URI, and
 * ConvertBack passes values through.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace obdaLor.ViewModels.ValueConverters
{
	[ValueConversion(typeof(SubscriptionViewModel.eState), typeof(BitmapImage))]
	public class StateImageConverter : IValueConverter
	{
		#region IValueConverter Members

		object IValueConverter.Convert(Object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			const string PACK_URI = "/views/images/";
			string fileName = "";

			switch ((SubscriptionViewModel.eState)value)
			{
				case SubscriptionViewModel.eState.PriceUpdateAvailable:
					fileName = "yellowflag.png";
					break;
				case SubscriptionViewModel.eState.InstallationRequired:
					fileName = "redflag.png";
					break;
				case SubscriptionViewModel.eState.SubscriptionLoadedValidOrder:
					fileName = "greenflag.png";
					break;
				case SubscriptionViewModel.eState.SubscriptionLoadedInValidOrder:
					fileName = "redflag.png";
					break;
			}
			// Returning null leaves an Image bound to this converter with no source, so nothing is
			// drawn for states without a flag.
			if (fileName == "") return null;

			Uri uri = new Uri(PACK_URI + fileName, UriKind.Relative);
			BitmapImage bitmapImage = new BitmapImage();
			bitmapImage.BeginInit();
			bitmapImage.UriSource = uri;
			bitmapImage.EndInit();

			return bitmapImage;
		}

		object IValueConverter.ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			return value;
		}
		#endregion
	}
}
