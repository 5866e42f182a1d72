/*
 * Paints a Service value as a solid brush. Each of the five listed services gets its own color,
 * and any other value gets a transparent brush; ConvertBack returns its input unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using obdaLor.Model.Common.Enums;


namespace obdaLor.ViewModels.ValueConverters
{
    [ValueConversion(typeof(Service), typeof(SolidColorBrush))]
	public class ServiceBrushConverter : IValueConverter
	{
		#region IValueConverter Members

		object IValueConverter.Convert(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			// Transparent stays the color for any Service value that has no case below.
			Color color = Colors.Transparent;
			// A null or non-Service value throws at this cast, before the try below can catch it.
			Service service = (Service)value;

			try
			{
				switch (service)
				{
					case Service.Redbook:
						color = Colors.Red;
						break;
					case Service.Bluebook:
						color = Colors.Blue;
						break;
					case Service.Goldbook:
						color = Colors.Gold;
						break;
					case Service.Silverbook:
						color = Colors.DarkSlateGray;
						break;
					case Service.Yellowbook:
						color = Colors.Yellow;
						break;
				}

				return new SolidColorBrush(color);
			}
			catch (Exception)
			{
				return new SolidColorBrush(Colors.Transparent);
			}
		}
		object IValueConverter.ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			return value;
		}
		#endregion
	}
}
