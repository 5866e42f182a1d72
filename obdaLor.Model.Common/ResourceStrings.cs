using System.Threading;
using System.Globalization;  
using System.Resources;  
using System.Reflection;
using obdaLor.Model.Common.Enums;
namespace obdaLor.Model.Common
{
  
    public  class ResourceStrings
    {

        public static CultureInfo CultureInfo
        {
            get
            {
                // The first read adopts the calling thread's UI culture and stores it, so later
                // changes to the thread do not affect it.
                if (_cultureInfo == null)
                {
                    // Initial my Culture settings to the current setting of the Main Window

                    CultureInfo = Thread.CurrentThread.CurrentUICulture;
                }
                return _cultureInfo;
            }
            set
            {
                // The setter also changes the calling thread's UI culture, which affects every
                // resource lookup made on that thread.
                _cultureInfo = value;
                // Set Culture Info
                Thread.CurrentThread.CurrentUICulture = value;
            }
        }

        private static CultureInfo _cultureInfo=null;
        public static ResourceManager ResourceManager = new ResourceManager("obdaLor.Model.Common.resources", Assembly.GetExecutingAssembly());


        private static Language _language = Language.Empty;

        public static Language eLanguage
        {
            get { return _language; }
            set
            {
                _language = value;
                // Only English and French change the culture. Any other value, including Empty,
                // is stored but keeps the previous culture.
                if (_language == Language.English)
                    CultureInfo = new System.Globalization.CultureInfo("en-US", false);
                else if (_language == Language.French)
                    CultureInfo = new System.Globalization.CultureInfo("fr-CA", false);
            }
        }


        /// <summary>
        /// The key must not be null. A key with no "String" anywhere in it gets the prefix, so
        /// "Title" becomes "StringTitle".
        /// </summary>
        public  static string GetString(string key)
        {
            // Make it easier and more transparent so that existing code works
            if (key.Contains("String") == false)
                key = "String" + key;
            return GetString(CultureInfo, key);
        }


        /// <summary>
        /// Get Culture based resource string of this class
        /// </summary>
        /// <param name="ci">Culture to use </param>
        /// <param name="key">Key to look up</param>
        /// <returns>Resource value for the key or a temporary marker for a missing resource</returns>
        public static string GetString(CultureInfo ci, string key)
        {
            try
            {
                // A key that is missing for this culture and its fallbacks returns null rather
                // than throwing.
                return ResourceManager.GetString(key, ci);
            }
            catch
            {
                // Any exception yields a visible marker with every "String" removed, so
                // "StringTitle" gives "CIK:Title".
                return "CIK:" + key.Replace("String", "");
            }
        }
    }
}
