/*
 * Decides which price update panel is visible for an ePriceUpdateState, with the converter
 * parameter naming the panel being bound. Collapsed is the default, so each state reveals at most
 * one panel, and any state or parameter that does not match stays hidden. The parameter is
 * lowercased before comparison, and a non-string parameter never matches.
 */
using System;
using System.Windows.Data;
using System.Windows;

using static obdaLor.Model.HostService.welderiaSubscription;
namespace obdaLor.ViewModels
{
    [ValueConversion(typeof(ePriceUpdateState), typeof(Visibility))]
    public class PriceUpdateVisibilityConverter : IValueConverter
    {

        #region IValueConverter Members

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            string s_parameter = string.Empty;
            if (parameter != null)
            {
                if (parameter is string)
                {
                    s_parameter = parameter.ToString().ToLower();
                }
            }

            // Because the result starts as Collapsed, Checking and the two engine downloading and
            // installing states hide all three panels.
            Visibility rtnVisible = Visibility.Collapsed;
            switch ((ePriceUpdateState)value)
            {
                // Idle shows the run-update button panel, and CheckedAvailable shows the
                // check-update button panel. For example, Idle with the parameter
                // "RunUpdateButtonPanel" lowercases to a match and returns Visible.
                case ePriceUpdateState.Idle:
                    if (s_parameter == "runupdatebuttonpanel")
                    {
                        rtnVisible = Visibility.Visible;
                    }                
                    break;
                case ePriceUpdateState.CheckedAvailable:
                    if (s_parameter == "checkupdatebuttonpanel")
                    {
                        rtnVisible = Visibility.Visible;
                        
                    }                    
                    break;
                case ePriceUpdateState.Running:
                    if (s_parameter == "updateprogresspanel")
                    {
                        rtnVisible = Visibility.Visible;
                    }
                    break;
                case ePriceUpdateState.Checking:

                    break;
                case ePriceUpdateState.PriceUpdateEngineIsDownloading:
                    
                    break;
                case ePriceUpdateState.PriceUpdateEngineIsInstalling:
                    
                    break;
            }
            return rtnVisible;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
