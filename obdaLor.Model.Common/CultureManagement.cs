/*
 * Offers a fresh en-US culture that ignores user overrides as the default, and holds one entry
 * culture, null until assigned.
 */
using System.Globalization;

namespace obdaLor.Model.Common
{
    public class CultureManagement
    {
        public static CultureInfo DefaultCultureInfo
        {
            get{return new CultureInfo("en-US",false);}
        }

        private CultureInfo _entryCultureInfo;

        public CultureInfo EntryCultureInfo
        {
            get{return _entryCultureInfo;}
            set{_entryCultureInfo = value;}
        }

    }
}
