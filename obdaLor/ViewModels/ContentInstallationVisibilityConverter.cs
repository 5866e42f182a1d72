/*
 * Maps a content installation state to a Visibility for WPF bindings. The converter parameter says
 * which element is asking: the progress panel, the activate button, or anything else. The
 * parameter is lowercased, so matching ignores case, and a non-string parameter counts as anything
 * else. ConvertBack passes the value through unchanged.
 */
using System;
using System.Windows.Data;
using System.Windows;

using static obdaLor.Model.HostService.welderiaSubscription;
namespace obdaLor.ViewModels
{
    [ValueConversion(typeof(eContentState), typeof(Visibility))]
    public class ContentInstallationVisibilityConverter : IValueConverter
    {

        #region IValueConverter Members

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            //parameter= progresspanel,activatebutton
            string s_parameter = string.Empty;
            if (parameter != null)
            {
                if (parameter is string)
                {
                    s_parameter = parameter.ToString().ToLower();
                }
            }
            
            // Visible is the default, so any eContentState not handled below leaves the element
            // shown.
            Visibility rtnVisible = Visibility.Visible;
            // The value must be an eContentState; null or another type makes the unboxing cast
            // throw.
            switch ((eContentState)value)
            {
                // Content that is not installed, or whose install failed, hides every element
                // whatever the parameter.
                case eContentState.ContentNotInstalled:
                    rtnVisible = Visibility.Collapsed;
                    break;
                case eContentState.ContentFailed:
                    rtnVisible = Visibility.Collapsed;
                    break;
                // Installed and active content hides both the progress panel and the activate
                // button, while other elements stay visible.
                case eContentState.ContentInstalled:
                    if (s_parameter == "progresspanel")
                    {
                        rtnVisible = Visibility.Collapsed;
                    }
                    else if (s_parameter == "activatebutton")
                    {
                        rtnVisible = Visibility.Collapsed;
                    }
                    else
                    {
                        rtnVisible = Visibility.Visible;
                    }                    
                    break;
                // Installed but inactive content shows the activate button and hides the progress
                // panel. For example, the parameter "ActivateButton" lowercases to a match and
                // returns Visible.
                case eContentState.ContentInstalledNotActive:
                    if (s_parameter == "progresspanel")
                    {
                        rtnVisible = Visibility.Collapsed;
                    }
                    else if (s_parameter == "activatebutton")
                    {
                        rtnVisible = Visibility.Visible;
                    }
                    else
                    {
                        rtnVisible = Visibility.Visible;
                    }                    
                    break;
                // During installation the progress panel shows; only the activate button is
                // hidden here.
                case eContentState.InstallingContent:
                    if (s_parameter == "progresspanel")
                    {
                        rtnVisible = Visibility.Visible;
                    }
                    else if (s_parameter == "activatebutton")
                    {
                        rtnVisible = Visibility.Collapsed;
                    }
                    else
                    {
                        rtnVisible = Visibility.Visible;
                    }                    
                    break;
            }
            return rtnVisible;
        }

        /// <summary>
        /// Returns the Visibility as it is rather than mapping it back to a state.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
