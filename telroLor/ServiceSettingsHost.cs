/*
 * Opens one net.tcp ServiceHost that serves IServicesSettingsContract through
 * ServicesSettingsImplementation, at an address built from the local machine name and a fixed
 * port. The static Host links StartHost to ShutDownHost.
 */
using System.ServiceModel;
using obdaLor.Model.Common;
using obdaLor.Model.HostService;
using obdaLor.Models;

namespace telroLor
{
    /// <summary>
    /// Hosts the service's settings for IServicesSettingsContract on this machine, beside the
    /// document and notification hosts.
    /// </summary>
    public static class ServiceSettingsHost
    {
        public static ServiceHost Host;

        public static void StartHost()
        {
            string hostAddress = ServiceSettingsHostCore.NetTcpServiceAddress(
                Helpers.NetworkBrowser.LocalHostServiceMachineName(), welderiaEndpoint.WindowsServiceSettingsServicesPort);
            Host = new ServiceHost(typeof(ServicesSettingsImplementation));
            Host.AddServiceEndpoint(typeof(IServicesSettingsContract), ServiceSettingsHostCore.NetTcpSettingsServiceBinding, hostAddress);
            Host.Open();
        }

        public static void ShutDownHost()
        {
            // Host stays null until StartHost runs, so shutting down before a start does nothing.
            if (Host != null) Host.Close();
        }
    }
}
