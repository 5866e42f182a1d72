/*
 * Looks up a string by resource number taken from the converter parameter. The bound value itself
 * is ignored.
 */
using System;
using System.Windows.Data;


namespace obdaLor.ViewModels
{
    [ValueConversion(typeof(string), typeof(string))]
    public class Translate : IValueConverter
    {
        #region IValueConverter Members

        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // A null parameter converts to 0. A parameter Convert.ToInt32 cannot parse, or a
                // lookup that throws, gives the placeholder "##" instead of an exception.
                return Model.Common.Utils.GetResourceString(System.Convert.ToInt32(parameter));
            }
            catch
            {
                return "##";
            }
            
        }
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
        #endregion
    }
}
