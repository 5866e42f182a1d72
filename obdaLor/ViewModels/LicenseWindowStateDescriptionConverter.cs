/*
 * Converts a license window's validation state into a status message for binding, looking up each
 * state as a numbered resource string. Unlike the endpoint converters, the default branch returns
 * a resource string (435) rather than an empty string, so an unlisted state still shows text.
 * ConvertBack returns its input unchanged.
 */
using System;
using System.Windows.Data;
using obdaLor.Resources;

namespace obdaLor.ViewModels
{
    [ValueConversion(typeof(LicenseWindowViewModel.eState), typeof(string))]
    public class LicenseWindowStateDescriptionConverter : IValueConverter
    {
        #region IValueConverter Members

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            string slabel;
            switch ((LicenseWindowViewModel.eState)value)
            {
                case LicenseWindowViewModel.eState.InvalidLicenseNumber:
                    slabel = Model.Common.Utils.GetResourceString(326);
                    break;
                case LicenseWindowViewModel.eState.ValidLicenseNumber:
                    slabel = Model.Common.Utils.GetResourceString(325);
                    break;
                // While validation is in progress, resource entry 89 is shown. Being unable to
                // validate at all is reported separately from an invalid number.
                case LicenseWindowViewModel.eState.ValidatingLicenseNumber:
                    slabel = Model.Common.Utils.GetResourceString(89);
                    break;
                case LicenseWindowViewModel.eState.CannotValidateLicenseNumber:
                    slabel = Model.Common.Utils.GetResourceString(268);
                    break;
                default:
                    slabel = Model.Common.Utils.GetResourceString(435);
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
