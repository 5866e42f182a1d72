/*
 * Maps a bound bool to Visible when true and Collapsed when false; ConvertBack returns the value
 * unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace obdaLor.ViewModels.ValueConverters
{
	[ValueConversion(typeof(bool), typeof(Visibility))]
	public class BoolVisibilityConverter : IValueConverter
	{
		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			return value;
		}

		public object Convert(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			bool input = (bool)value;
			// Only a parameter whose text is exactly "!" inverts the test, so true then yields
			// Collapsed.
			if (parameter != null && parameter.ToString() == "!") input = !input;

			return input ? Visibility.Visible : Visibility.Collapsed;
		}
	}
}
