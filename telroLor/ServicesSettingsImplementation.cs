/*
 * Exposes persisted host settings over WCF. Getters read the shared ServiceSettings.Default
 * object, and setters assign a value and then call Save, so changes outlive the process. Because
 * the behavior is PerCall, each request gets a fresh instance, and all state lives in that shared
 * settings object. PingHost reloads the settings, so values changed in storage become visible to
 * later getters. Setters that return Boolean report false when assigning or saving throws; void
 * setters swallow failures silently.
 */
using System;

using System.ServiceModel;

using obdaLor.Model.HostService;

namespace telroLor
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class ServicesSettingsImplementation : IServicesSettingsContract
    {
        public Boolean PingHost()
        {
            // Reload rereads the stored values, so a ping also refreshes what the getters return.
            ServiceSettings.Default.Reload();
            return true;
        }

        public String GetLicense()
        {
            return ServiceSettings.Default.License;
        }

        public Boolean SetLicense(String _value)
        {
            try
            {
                ServiceSettings.Default.License = _value;
                ServiceSettings.Default.Save();
                return true;
            }
            catch
            {
                return false;
            }
            
        }

        public Boolean GetAutoRunUpdate()
        {
            return ServiceSettings.Default.AutoRunUpdate;
        }

        public Boolean SetAutoRunUpdate(Boolean _value)
        {
            try
            {
                ServiceSettings.Default.AutoRunUpdate = _value;
                ServiceSettings.Default.Save();
                return true;
            }
            catch
            {
                return false;
            }
            
        }



        public String GetProxyAddress()
        {
            return ServiceSettings.Default.ProxyAddress;
        }

        public void SetProxyAddress(String _value)
        {
            try
            {
                ServiceSettings.Default.ProxyAddress = _value;
                ServiceSettings.Default.Save();
                // The proxy is pushed to Core.GlobalProxyAddress only after a successful save; if
                // Save throws, the global keeps its old value.
                CreateGlobalProxyAddress();
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Copies the saved proxy into Core.GlobalProxyAddress. Null or empty maps to string.Empty,
        /// and a throwing read also falls back to string.Empty, so this method never assigns null.
        /// </summary>
        public static void CreateGlobalProxyAddress()
        {
            try
            {
                if (ServiceSettings.Default.ProxyAddress != null && ServiceSettings.Default.ProxyAddress != string.Empty)
                {
                    Core.GlobalProxyAddress = ServiceSettings.Default.ProxyAddress;
                }
                else
                {
                    Core.GlobalProxyAddress = string.Empty;
                }
            }
            catch
            {
                Core.GlobalProxyAddress = string.Empty;
            }
        }


        public Boolean GetRemoteClientsCanRunUpdates()
        {
            return ServiceSettings.Default.RemoteClientsCanRunUpdates;
        }

        public void SetRemoteClientsCanRunUpdates(Boolean _value)
        {
            try
            {
                ServiceSettings.Default.RemoteClientsCanRunUpdates = _value;
                ServiceSettings.Default.Save();
            }
            catch
            {

            }
        }

        public Boolean GetRemoteClientsNotifiedOfUpdates()
        {
            return ServiceSettings.Default.RemoteClientsNotifiedOfUpdates;
        }

        public void SetRemoteClientsNotifiedOfUpdates(Boolean _value)
        {
            try
            {
                ServiceSettings.Default.RemoteClientsNotifiedOfUpdates = _value;
                ServiceSettings.Default.Save();
            }
            catch
            {

            }
        }

    }
}
