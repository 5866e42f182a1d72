using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace obdaLor.ViewModels.ValueConverters
{
	/// <summary>
	/// Returns a flag icon for four states only: yellow for an available update, red for a required
	/// installation or an invalid order, and green for a valid order.
	/// </summary>
	[ValueConversion(typeof(SubscriptionViewModel.eState), typeof(BitmapImage))]
	public class StateImageConverter : IValueConverter
	{
		#region IValueConverter Members

		object IValueConverter.Convert(Object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			const string PACK_URI = "/views/images/";
			string subDir = "";

			switch ((SubscriptionViewModel.eState)value)
			{
				case SubscriptionViewModel.eState.PriceUpdateAvailable:
					subDir = "yellowflag.png";
					break;
				case SubscriptionViewModel.eState.InstallationRequired:
					subDir = "redflag.png";
					break;
				case SubscriptionViewModel.eState.SubscriptionLoadedValidOrder:
					subDir = "greenflag.png";
					break;
				case SubscriptionViewModel.eState.SubscriptionLoadedInValidOrder:
					subDir = "redflag.png";
					break;
			}
			// Every other state returns null, so the bound image shows nothing.
			if (subDir == "") return null;

			Uri uri = new Uri(PACK_URI + subDir, UriKind.Relative);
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
