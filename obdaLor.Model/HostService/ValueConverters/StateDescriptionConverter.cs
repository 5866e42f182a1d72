/*
 * Gives display text for an eState value: the Empty state shows nothing and every other state
 * shows one fixed placeholder sentence.
 */
using static obdaLor.Model.HostService.welderiaSubscription;
using System;
using System.Text;
using System.Windows.Data;

namespace obdaLor.Model.HostService.ValueConverters
{
    [ValueConversion(typeof(eState), typeof(string))]
    public class StateDescriptionConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string result;
            // Unboxing throws when the bound value is null or not an eState, since nothing here
            // catches it.
            eState s = (eState)value;
            if (s == eState.Empty)
            {
                result = "";
            }
            else
            {
                result = "Description not available.";
            }
            return result;
        }
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
