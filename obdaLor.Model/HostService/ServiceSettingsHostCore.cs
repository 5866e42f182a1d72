/*
 * Builds the client side of the settings endpoint. An address and an unsecured net.tcp binding
 * with HostServiceFactory's default timeouts are put together into a typed channel on
 * IServicesSettingsContract. The host's endpoint must use a matching binding for calls to go
 * through.
 */
using System;
using System.ServiceModel;

namespace obdaLor.Model.HostService
{
    /// <summary>
    /// Address, binding and client of the settings endpoint, on net.tcp like the document and
    /// notification endpoints.
    /// </summary>
    public static class ServiceSettingsHostCore
    {
        public const string ServiceEndpointName = "welderiasettingsservices";

        public static string NetTcpServiceAddress(string machineName, int port)
        {
            return String.Format("net.tcp://{0}:{1}/{2}", machineName, port, ServiceEndpointName);
        }

        public static NetTcpBinding NetTcpSettingsServiceBinding
        {
            get
            {
                // Each read of the property builds a new binding, so a caller that changes one
                // leaves the others as they are.
                NetTcpBinding binding = new NetTcpBinding();
                binding.Security.Mode = SecurityMode.None;
                binding.CloseTimeout = HostServiceFactory.DefaultTimeout;
                binding.OpenTimeout = HostServiceFactory.DefaultTimeout;
                binding.ReceiveTimeout = HostServiceFactory.DefaultTimeout;
                binding.SendTimeout = HostServiceFactory.DefaultTimeout;
                return binding;
            }
        }

        public static IServicesSettingsContract TcpClient(string machineName, int port)
        {
            // A null or empty machine name gives null instead of a channel, so callers must check
            // the result.
            if (String.IsNullOrEmpty(machineName)) return null;

            ChannelFactory<IServicesSettingsContract> cf = new ChannelFactory<IServicesSettingsContract>(
                NetTcpSettingsServiceBinding, NetTcpServiceAddress(machineName, port));
            // No connection is made here: the channel opens on its first call, so an unreachable
            // host shows up only when an operation is called.
            return cf.CreateChannel();
        }
    }
}
