/*
 * Builds WCF addresses, bindings, service hosts and duplex client channels for a notification
 * service, and keeps one process-wide host. The transport choice and the ports live in static
 * fields that the address helpers read, so they must be set before any address, factory or client
 * is built. On the server side, StartHost runs NetTcpStartHost, which builds the binding and the
 * host, opens the host and stores it in the static Host. ShutDownHost and Dispose close that host.
 * On the client side, a machine name becomes an address with the matching binding, and a
 * DuplexChannelFactory supplies the channel.
 */
namespace obdaLor.Model.HostService
{
    using System;
    using System.ServiceModel;
    using static obdaLor.Model.Common.Helpers;

    public class HostServiceCallbackFactory : IDisposable
    {
        public const string ServiceEndpointName = "welderiadocumentnoticationservices";
        /// <summary>
        /// The one-argument factory and client overloads read these default ports, as do
        /// NetServiceAddress and the start helpers. A change affects only objects built after it.
        /// </summary>
        private static int _serviceHttpHostPort = 80;
        private static int _serviceTcpHostPort = 9502;
        /// <summary>
        /// The default is Tcp, so NetServiceAddress returns a net.tcp address until this is set to
        /// something else.
        /// </summary>
        private static HostTransport _serviceHostTransport = HostTransport.Tcp;
        /// <summary>
        /// Ensures the body of Dispose(bool) runs at most once per instance.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// One host shared across all instances. The start helpers assign it, ShutDownHost closes
        /// it, and Dispose(true) sets it to null.
        /// </summary>
        public static ServiceHost Host;

        /// <summary>
        /// Passes false, so the finalizer only marks the instance disposed and leaves the shared
        /// Host untouched.
        /// </summary>
        ~HostServiceCallbackFactory()
        {
            Dispose(false);
        }

        public enum HostTransport
        {
            /// <summary>
            /// Empty, or any value other than Tcp or Http, makes NetServiceAddress return an empty
            /// string.
            /// </summary>
            Empty,
            Tcp,
            Http
        }

        #region net service address info

        public static int ServiceHttpHostPort
        {
            get { return _serviceHttpHostPort; }
            set { _serviceHttpHostPort = value; }
        }

        public static int ServiceTcpHostPort
        {
            get { return _serviceTcpHostPort; }
            set { _serviceTcpHostPort = value; }
        }

        public static HostTransport ServiceHostTransport
        {
            get { return _serviceHostTransport; }
            set { _serviceHostTransport = value; }
        }

        public static string NetServiceAddress(string machineName)
        {
            if (ServiceHostTransport == HostTransport.Http)
            {
                return NetHttpServiceAddress(machineName, _serviceHttpHostPort);
            }
            if (ServiceHostTransport == HostTransport.Tcp)
            {
                return NetTcpServiceAddress(machineName, _serviceTcpHostPort);
            }
            return string.Empty;
        }

        public static string NetHttpServiceAddress(string machineName, int port)
        {
            return string.Format("http://{0}:{1}/{2}", machineName, port, ServiceEndpointName);
        }

        public static string NetTcpServiceAddress(string machineName, int port)
        {
            return string.Format("net.tcp://{0}:{1}/{2}", machineName, port, ServiceEndpointName);
        }

        /// <summary>
        /// Wraps whatever NetServiceAddress returns. With the Empty transport, that is an empty
        /// string.
        /// </summary>
        public static EndpointAddress NetServiceEndpoint(string machineName)
        {
            return new EndpointAddress(NetServiceAddress(machineName));
        }
        #endregion

        /// <summary>
        /// Creates a new binding on every get, so a caller can change its copy without affecting
        /// hosts or factories built earlier.
        /// </summary>
        public static WSDualHttpBinding WSHttpDocumentServiceBinding
        {
            get
            {
                var wsHttpDocumentServiceBinding = new WSDualHttpBinding
                {
                    Security = { Mode = WSDualHttpSecurityMode.None },
                    CloseTimeout = DefaultTimeout,
                    OpenTimeout = DefaultTimeout,
                    ReceiveTimeout = DefaultTimeout,
                    SendTimeout = DefaultTimeout,
                    MaxReceivedMessageSize = 512000

                };
                // Raises the array quota to the full message size of 512000, so an array as large
                // as the whole message is not cut off by the reader quota first.
                wsHttpDocumentServiceBinding.ReaderQuotas.MaxArrayLength = (int)wsHttpDocumentServiceBinding.MaxReceivedMessageSize;

                return wsHttpDocumentServiceBinding;

            }
        }

        /// <summary>
        /// Also creates a new instance on every get, with the same timeouts and size limits as the
        /// HTTP binding.
        /// </summary>
        public static NetTcpBinding NetTcpDocumentServiceBinding
        {
            get
            {
                var netTcpDocumentServiceBinding = new NetTcpBinding
                {
                    Security = { Mode = SecurityMode.None },
                    CloseTimeout = DefaultTimeout,
                    OpenTimeout = DefaultTimeout,
                    ReceiveTimeout = DefaultTimeout,
                    SendTimeout = DefaultTimeout,
                    MaxReceivedMessageSize = 512000
                };
                netTcpDocumentServiceBinding.ReaderQuotas.MaxArrayLength = (int)netTcpDocumentServiceBinding.MaxReceivedMessageSize;
                // Mono's NetTcpBinding has no ReliableSession (null); on .NET it is switched off.
                if (netTcpDocumentServiceBinding.ReliableSession != null)
                    netTcpDocumentServiceBinding.ReliableSession.Enabled = false;

                return netTcpDocumentServiceBinding;

            }
        }
        /// <summary>
        /// Unlike the TCP variant, this attaches no Faulted handler.
        /// </summary>
        public static ServiceHost NetHttpDocumentServiceHost(string hostAddress, WSDualHttpBinding hostBinding)
        {
            var host = new ServiceHost(typeof(DocumentServicesNotificationsService));

            host.AddServiceEndpoint((typeof(IDocumentServicesNotificationsPublisherContract)), hostBinding, hostAddress);

            return host;
        }
        public static ServiceHost NetTcpDocumentServiceHost(string hostAddress, NetTcpBinding hostBinding)
        {
            var host = new ServiceHost(typeof(DocumentServicesNotificationsService));

            host.AddServiceEndpoint((typeof(IDocumentServicesNotificationsPublisherContract)), hostBinding, hostAddress);

            // A faulted communication object can no longer be opened or closed normally, so the
            // handler aborts it.
            host.Faulted += OnHostFaulted;

            return host;
        }

        /// <summary>
        /// Casts the sender to ICommunicationObject, aborts it, and only then writes the trace
        /// entry.
        /// </summary>
        private static void OnHostFaulted(object sender, EventArgs e)
        {
            var communicationObject = (ICommunicationObject)sender;
            communicationObject.Abort();
            System.Diagnostics.Trace.TraceError("Host faulted. " + sender.ToString());
        }


        /// <summary>
        /// These overloads fill in the stored port, so they depend on the current
        /// ServiceHttpHostPort and ServiceTcpHostPort.
        /// </summary>
        public static DuplexChannelFactory<IDocumentServicesNotificationsPublisherContract> NetHttpDocumentServiceChannelFactory(string hostMachineName)
        {
            return NetHttpDocumentServiceChannelFactory(hostMachineName, _serviceHttpHostPort);
        }
        public static DuplexChannelFactory<IDocumentServicesNotificationsPublisherContract> NetTcpDocumentServiceChannelFactory(string hostMachineName)
        {
            return NetTcpDocumentServiceChannelFactory(hostMachineName, _serviceTcpHostPort);
        }
        /// <summary>
        /// Each call constructs a new factory object, which the caller receives and owns.
        /// </summary>
        public static DuplexChannelFactory<IDocumentServicesNotificationsPublisherContract> NetHttpDocumentServiceChannelFactory(string hostMachineName, int port)
        {
            return new DuplexChannelFactory<IDocumentServicesNotificationsPublisherContract>(WSHttpDocumentServiceBinding,
            NetHttpServiceAddress(hostMachineName, port));

        }
        public static DuplexChannelFactory<IDocumentServicesNotificationsPublisherContract> NetTcpDocumentServiceChannelFactory(string hostMachineName, int port)
        {
            return new DuplexChannelFactory<IDocumentServicesNotificationsPublisherContract>(NetTcpDocumentServiceBinding,
            NetTcpServiceAddress(hostMachineName, port));

        }
        public static IDocumentServicesNotificationsPublisherContract NetHttpDocumentServiceClient(string hostMachineName)
        {
            return NetHttpDocumentServiceClient(hostMachineName, _serviceHttpHostPort);
        }

        public static IDocumentServicesNotificationsPublisherContract NetTcpDocumentServiceClient(string hostMachineName)
        {
            return NetTcpDocumentServiceClient(hostMachineName, _serviceTcpHostPort);
        }

        /// <summary>
        /// Builds a new factory and returns only the channel it creates; this method keeps no
        /// reference to the factory.
        /// </summary>
        public static IDocumentServicesNotificationsPublisherContract NetHttpDocumentServiceClient(string hostMachineName, int port)
        {
            var channelFactory = NetHttpDocumentServiceChannelFactory(hostMachineName,port);
            return channelFactory.CreateChannel();
        }
        public static IDocumentServicesNotificationsPublisherContract NetTcpDocumentServiceClient(string hostMachineName, int port)
        {
            var channelFactory = NetTcpDocumentServiceChannelFactory(hostMachineName, port);
            return channelFactory.CreateChannel();
        }
       

        /// <summary>
        /// Thirty seconds, used for all four timeouts on both bindings.
        /// </summary>
        public static TimeSpan DefaultTimeout
        {
            get
            {
                return TimeSpan.FromSeconds(30);
            }
        }
        /// <summary>
        /// Starts the host.
        /// </summary>
        public static bool StartHost()
        {
            // Always takes the TCP path. NetTcpStartHost either returns true or throws, so the
            // result here is never false.
            return NetTcpStartHost();
        }

        #region helpers

        private static bool NetHttpStartHost()
        {
            // The address combines the name from NetworkBrowser.FullComputerName with the stored
            // HTTP port.
            var hostAddress = NetHttpServiceAddress(NetworkBrowser.FullComputerName(),_serviceHttpHostPort);
            try
            {
                var hostBinding = WSHttpDocumentServiceBinding;
                Host = NetHttpDocumentServiceHost(hostAddress, hostBinding);
                Host.Open();
                return true;
            }

            catch (AddressAlreadyInUseException ex)
            {
                // This catch comes before the general one so that an address clash gets its own
                // message. The original exception is kept as the inner exception.
                var message = string.Format("The WCF host endpoint address of \"{0}\" is already in use by another process.",
                                          hostAddress);
                throw new Exception(message, ex);
            }

            catch (Exception ex)
            {
                // Any other failure is rewrapped with the address, so the caller sees a plain
                // Exception whose inner exception is the real cause.
                var message = string.Format("The WCF host at \"{0}\" failed to start.", hostAddress);
                throw new Exception(message, ex);

            }
        }

        private static bool NetTcpStartHost()
        {
            // The TCP host name comes from NetworkBrowser.LocalHostServiceMachineName, a different
            // source from the one the HTTP path uses.
            var hostMachineName = NetworkBrowser.LocalHostServiceMachineName();
            var hostAddress = NetTcpServiceAddress(hostMachineName, _serviceTcpHostPort);
            try
            {
                var hostBinding = NetTcpDocumentServiceBinding;
                // Host is assigned before Open is called. If Open throws, Host still refers to the
                // host that failed to open.
                Host = NetTcpDocumentServiceHost(hostAddress, hostBinding);
                Host.Open();
                return true;
            }

            catch (AddressAlreadyInUseException ex)
            {
                // Gets the same wrapping as the HTTP path, so callers can handle both transports
                // in the same way.
                var message = string.Format("The WCF host endpoint address of \"{0}\" is already in use by another process.",
                                          hostAddress);
                throw new Exception(message, ex);
            }

            catch (Exception ex)
            {
                var message = string.Format("The WCF host at \"{0}\" failed to start.", hostAddress);
                throw new Exception(message, ex);

            }
        }

        /// <summary>
        /// Shuts the host down.
        /// </summary>
        public static void ShutDownHost()
        {
            // Closes the host but leaves Host set. Only Dispose(true) clears it.
            if (Host != null) Host.Close();
        }

        #endregion

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because Dispose(true) has already done the cleanup.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Disposing any instance closes and clears the static host, which affects
                    // every other user of Host.
                    if (Host != null) ShutDownHost();
                    Host = null;
                }

                _disposed = true;
            }
        }
        #endregion
    }
}
