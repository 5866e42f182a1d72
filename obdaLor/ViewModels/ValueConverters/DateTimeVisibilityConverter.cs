/*
 * Shows an element only when its bound DateTime holds a real date; ConvertBack returns the value
 * untouched.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace obdaLor.ViewModels.ValueConverters
{
	[ValueConversion(typeof(DateTime), typeof(Visibility))]
	public class DateTimeVisibilityConverter : IValueConverter
	{
		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			return value;
		}

		public object Convert(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			var date = (DateTime)value;

			// DateTime.MinValue, the default of an unset DateTime, collapses the element.
			return date != DateTime.MinValue ? Visibility.Visible : Visibility.Collapsed;
		}
	}
}
