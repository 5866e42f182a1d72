using System.Collections.Specialized;
using System.Configuration;

namespace obdaLor.Properties
{
    /// <summary>
    /// User settings of the manager. MachineList has no default, so it reads null until the main
    /// window creates it.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting()]
        public StringCollection MachineList
        {
            get { return ((StringCollection)(this["MachineList"])); }
            set { this["MachineList"] = value; }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ApplicationVersion
        {
            get { return ((string)(this["ApplicationVersion"])); }
            set { this["ApplicationVersion"] = value; }
        }
    }
}
