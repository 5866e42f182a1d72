/*
 * Turns a bound integer into the description text of the matching PriceRegion for a WPF binding.
 * Convert reads the value as an int, casts it to PriceRegion and calls Description() on whichever
 * of the seven listed regions it matches. Any other value gives an empty string. ConvertBack
 * returns its input unchanged, and the class keeps no state.
 */
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using System;
using System.Text;
using System.Windows.Data;

namespace obdaLor.Model.HostService.ValueConverters
{
    /// <summary>
    /// Integer counterpart of eRegionDescriptionConverter. Both switches must list the same
    /// regions.
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class iRegionDescriptionConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string result = string.Empty;
            // Null becomes 0 and non-numeric text throws. Both happen outside the try.
            int i = Convert.ToInt32(value);
            PriceRegion r = PriceRegion.Empty;
            // Enum.ToObject does not reject integers without a named region. They fall through the
            // switch to an empty string.
            r = (PriceRegion)Enum.ToObject(typeof(PriceRegion),i);
            // The try covers only the Description() calls. If one of them throws, the result is an
            // empty string instead of an error reaching the binding.
            try
            {
                // For example, the text "12" parses to 12. If no listed region has that value, no
                // case matches and result stays empty.
                switch (r)
                {
                    case PriceRegion.New_England:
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

                // The switch has no default, so PriceRegion.Empty and unlisted values return the
                // initial string.Empty.
                return result;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// No text is mapped back to an integer, so the incoming value is returned as is.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
