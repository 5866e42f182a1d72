/*
 * Loads an icon for a Service as a BitmapImage from the images folder, chosen by the value's text
 * name; ConvertBack passes the value through.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using obdaLor.Model.Common.Enums;

namespace obdaLor.ViewModels.ValueConverters
{
	[ValueConversion(typeof(Service), typeof(BitmapImage))]
	public class ServiceImageConverter : IValueConverter
	{
		#region IValueConverter Members

		object IValueConverter.Convert(Object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			const string PACK_URI = "/views/images/";
			string fileName = "";

			// Matching uses the value's text, so the string "Goldbook" maps like the enum member;
			// Silverbook uses the grey image.
			switch (value.ToString())
			{
				case "Redbook":
					fileName = "redbook.png";
					break;
				case "Bluebook":
					fileName = "bluebook.png";
					break;
				case "Goldbook":
					fileName = "goldbook.png";
					break;
				case "Silverbook":
					fileName = "greybook.png";
					break;
				case "Yellowbook":
					fileName = "yellowbook.png";
					break;
			}
			// An unmatched name leaves fileName empty, which makes the URI the folder path itself.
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
