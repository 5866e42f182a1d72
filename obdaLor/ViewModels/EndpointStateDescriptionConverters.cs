/*
 * Two WPF converters turn an endpoint's mode and its connection state into label text by looking
 * up numbered resource strings through Utils.GetResourceString. Each switch covers the named enum
 * members and returns an empty string for any other value, so an unknown state shows a blank
 * label. ConvertBack in both converters returns its input unchanged.
 */
using System;
using System.Text;
using System.Windows.Data;


namespace obdaLor.ViewModels
{
    [ValueConversion(typeof(Models.welderiaEndpoint.eState), typeof(string))]
    public class StateDescriptionConverter : IValueConverter
    {
        #region IValueConverter Members

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string slabel;
            // Process mode maps to resource entry 426 and request mode to 442. The cast requires
            // the value to be an eState.
            switch ((Models.welderiaEndpoint.eState)value)
            {
                case Models.welderiaEndpoint.eState.IsProcessMode:
                    slabel = Model.Common.Utils.GetResourceString(426);
                    break;
                case Models.welderiaEndpoint.eState.IsRequestMode:
                    slabel = Model.Common.Utils.GetResourceString(442);
                    break;
                default:
                    slabel = "";
                    break;
            }
            return slabel;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
    /// <summary>
    /// Converts eConnectionState rather than eState. Its resource entries 443, 444 and 445 follow
    /// the order Connected, Connecting, Disconnected.
    /// </summary>
    [ValueConversion(typeof(Models.welderiaEndpoint.eConnectionState), typeof(string))]
    public class ConnectionStateDescriptionConverter : IValueConverter
    {
        #region IValueConverter Members

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            string slabel;
            switch ((Models.welderiaEndpoint.eConnectionState)value)
            {
                case Models.welderiaEndpoint.eConnectionState.Connected:
                    slabel = Model.Common.Utils.GetResourceString(443);
                    break;
                case Models.welderiaEndpoint.eConnectionState.Connecting:
                    slabel = Model.Common.Utils.GetResourceString(444);
                    break;
                case Models.welderiaEndpoint.eConnectionState.Disconnected:
                    slabel = Model.Common.Utils.GetResourceString(445);
                    break;
                // Any connection state other than the three above gives an empty label.
                default:
                    slabel = "";
                    break;
            }
            return slabel;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
