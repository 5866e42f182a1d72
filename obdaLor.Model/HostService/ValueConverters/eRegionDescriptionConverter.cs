/*
 * Turns a PriceRegion into its display text by calling the Description extension on the matching
 * member; regions without a case give an empty string, as does any exception while the text is
 * fetched.
 */
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using System;
using System.Text;
using System.Windows.Data;

namespace obdaLor.Model.HostService.ValueConverters
{
    [ValueConversion(typeof(PriceRegion), typeof(string))]
    public class eRegionDescriptionConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Starting empty means a PriceRegion value not named in the switch, such as an
            // undefined number cast to the enum, returns an empty string.
            string result = string.Empty;
            // The cast runs before the try block, so a null or wrong-typed input throws rather
            // than returning empty.
            PriceRegion r = (PriceRegion)value;
            
            try
            {
                switch (r)
                {
                    case PriceRegion.New_England:
                        // Each case calls Description on the same member it matched, so the result
                        // equals calling it on r.
                        result = PriceRegion.New_England.Description();
                        break;
                    case PriceRegion.Middle_Atlantic:
                        result = PriceRegion.Middle_Atlantic.Description();
                        break;
                    case PriceRegion.South_Atlantic:
                        result = PriceRegion.South_Atlantic.Description();
                        break;
                    case PriceRegion.East_South_Central:
                        result = PriceRegion.East_South_Central.Description();
                        break;
                    case PriceRegion.North_Central:
                        result = PriceRegion.North_Central.Description();
                        break;
                    case PriceRegion.West_South_Central:
                        result = PriceRegion.West_South_Central.Description();
                        break;
                    case PriceRegion.Mountain_Pacific:
                        result = PriceRegion.Mountain_Pacific.Description();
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
