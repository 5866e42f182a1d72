/*
 * Gives the display text of a Service in two ways: one converter takes an integer-like value and
 * turns it into a Service first, the other takes a Service directly; both call Description on the
 * matched member and fall back to an empty string for unlisted values or exceptions.
 */
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using System;
using System.Text;
using System.Windows.Data;

namespace obdaLor.Model.HostService.ValueConverters
{
    [ValueConversion(typeof(int), typeof(string))]
    public class iServiceDescriptionConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string result = string.Empty;
            // Convert.ToInt32 accepts boxed numbers and numeric strings, for example "3" becomes
            // 3; a null value becomes 0, and text that is not a number throws here, outside the
            // try.
            int i = Convert.ToInt32(value);
            Service s = Service.Empty;
            // Enum.ToObject accepts any integer, even one with no matching member, so such numbers
            // reach the switch and leave result empty.
            s = (Service)Enum.ToObject(typeof(Service),i);
            try
            {
                switch (s)
                {
                    case Service.Redbook:
                        result = Service.Redbook.Description();
                        break;
                    case Service.Bluebook:
                        result = Service.Bluebook.Description();
                        break;
                    case Service.Goldbook:
                        result = Service.Goldbook.Description();
                        break;
                    case Service.Silverbook:
                        result = Service.Silverbook.Description();
                        break;
                    case Service.Yellowbook:
                        result = Service.Yellowbook.Description();
                        break;
                }

                // The try covers only the lookup, so only a failing Description call turns into an
                // empty string.
                return result;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }


    /// <summary>
    /// Same lookup as above for bindings whose source is already a Service, so no integer
    /// conversion happens.
    /// </summary>
    [ValueConversion(typeof(Service), typeof(string))]
    public class eServiceDescriptionConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string result = string.Empty;
            // A null or non-Service value makes this cast throw, since it sits outside the try.
            Service s = (Service)value;
            try
            {
                switch (s)
                {
                    case Service.Redbook:
                        result = Service.Redbook.Description();
                        break;
                    case Service.Bluebook:
                        result = Service.Bluebook.Description();
                        break;
                    case Service.Goldbook:
                        result = Service.Goldbook.Description();
                        break;
                    case Service.Silverbook:
                        result = Service.Silverbook.Description();
                        break;
                    case Service.Yellowbook:
                        result = Service.Yellowbook.Description();
                        break;
                }

                return result;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }    
}
