/*
 * Keeps the service's user settings through ApplicationSettingsBase, with one shared instance
 * reached through Default. Each property reads and writes the base indexer under its own name.
 * When no saved value exists, the base turns the DefaultSettingValue string into the property's
 * type. After loading, WebServiceAddress is written back to itself so that the value read from the
 * store, or its default, is kept.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace telroLor
{
    /// <summary>
    /// The service's user-scoped settings, saved between runs.
    /// </summary>
    public sealed class ServiceSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Created once, when the class is first used. Synchronized makes the base indexer lock
        /// around reads and writes, so the service's threads can share this one object.
        /// </summary>
        private static ServiceSettings _default = (ServiceSettings)Synchronized(new ServiceSettings());

        public static ServiceSettings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// The base call comes first so the loaded values are in place before WebServiceAddress is
        /// read and assigned back to itself.
        /// </summary>
        protected override void OnSettingsLoaded(object sender, SettingsLoadedEventArgs e)
        {
            base.OnSettingsLoaded(sender, e);
            // Mono saves a string setting that was never set as empty; setting it keeps its value.
            this["WebServiceAddress"] = this["WebServiceAddress"];
        }

        /// <summary>
        /// The indexer key must equal the property name, because the base looks the setting up by
        /// that name and throws when none matches. The same holds for every property below.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string License
        {
            get { return (string)this["License"]; }
            set { this["License"] = value; }
        }

        /// <summary>
        /// Has no DefaultSettingValue, so until a value is saved the getter gives null rather than
        /// an empty collection, and callers have to handle that.
        /// </summary>
        [UserScopedSetting]
        public StringCollection DataCoreSources
        {
            get { return (StringCollection)this["DataCoreSources"]; }
            set { this["DataCoreSources"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string EmailServer
        {
            get { return (string)this["EmailServer"]; }
            set { this["EmailServer"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string EmailUserName
        {
            get { return (string)this["EmailUserName"]; }
            set { this["EmailUserName"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string EmailPassword
        {
            get { return (string)this["EmailPassword"]; }
            set { this["EmailPassword"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string EmailFromAddress
        {
            get { return (string)this["EmailFromAddress"]; }
            set { this["EmailFromAddress"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string EmailToAddress
        {
            get { return (string)this["EmailToAddress"]; }
            set { this["EmailToAddress"] = value; }
        }

        /// <summary>
        /// The string default is parsed into an int, so a fresh store gives 0 here and 100000 for
        /// EmailTimeout below.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int EmailPort
        {
            get { return (int)this["EmailPort"]; }
            set { this["EmailPort"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("100000")]
        public int EmailTimeout
        {
            get { return (int)this["EmailTimeout"]; }
            set { this["EmailTimeout"] = value; }
        }

        /// <summary>
        /// "False" is parsed into a bool, giving false for this and the two update flags below
        /// until a value is saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool EmailUseSSL
        {
            get { return (bool)this["EmailUseSSL"]; }
            set { this["EmailUseSSL"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoRunUpdate
        {
            get { return (bool)this["AutoRunUpdate"]; }
            set { this["AutoRunUpdate"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RemoteClientsCanRunUpdates
        {
            get { return (bool)this["RemoteClientsCanRunUpdates"]; }
            set { this["RemoteClientsCanRunUpdates"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RemoteClientsNotifiedOfUpdates
        {
            get { return (bool)this["RemoteClientsNotifiedOfUpdates"]; }
            set { this["RemoteClientsNotifiedOfUpdates"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ProxyAddress
        {
            get { return (string)this["ProxyAddress"]; }
            set { this["ProxyAddress"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ApplicationVersion
        {
            get { return (string)this["ApplicationVersion"]; }
            set { this["ApplicationVersion"] = value; }
        }

        /// <summary>
        /// The address of the maker's licence and order web service.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("http://documents.example/obdaLor.004/Service.svc")]
        public string WebServiceAddress
        {
            get { return (string)this["WebServiceAddress"]; }
            set { this["WebServiceAddress"] = value; }
        }
    }
}
