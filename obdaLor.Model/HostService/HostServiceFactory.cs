/*
 * Builds and hosts a WCF endpoint for the document service contract, and creates client channels
 * that reach such an endpoint on a named machine. Static transport and port settings feed the
 * address builders, which produce net.tcp or http URLs ending in the fixed endpoint name. The
 * binding properties return a newly configured binding on each read, all with the same timeouts
 * and size limits. StartHost reads the transport setting, builds the matching host, stores it in
 * the shared static Host and opens it. ShutDownHost and Dispose close that same static host, while
 * the client helpers pair a binding with an address in a ChannelFactory and return a channel from
 * it.
 */
using System;
using System.ServiceModel;
using obdaLor.Model;
using static obdaLor.Model.Common.Helpers;
using System.ServiceModel.Discovery;

namespace obdaLor.Model.HostService
{
    /// <summary>
    /// WCF Service Hosting and Channel Generating.
    /// </summary>
    public class HostServiceFactory : IDisposable
    {
        /// <summary>
        /// Selects which hosting path StartHost takes; Empty, or any value other than Tcp or Http,
        /// makes StartHost throw.
        /// </summary>
        public enum HostTransport
        {
            Empty = 0, Tcp = 1, Http = 2
        }
        /// <summary>
        /// Last path segment of every address built here, so host and client URLs agree only while
        /// both use this constant.
        /// </summary>
        public const string ServiceEndpointName = "obdalors";

#region private fields

        /// <summary>
        /// Default ports used when callers give none; changing them through the static properties
        /// affects every later address built without an explicit port.
        /// </summary>
        private static int _tcpServiceHostPort = 9500;
        private static int _httpServiceHostPort = 80;
        /// <summary>
        /// Read by StartHost to choose between the TCP and HTTP hosting paths.
        /// </summary>
        private static HostTransport _serviceHostTransport = HostTransport.Tcp;
        
        /// <summary>
        /// Makes Dispose run its cleanup at most once per instance.
        /// </summary>
        private bool _disposed;
        // wcf service host member
        public static ServiceHost Host;
        
#endregion

#region constructor/destructor

        /// <summary>
        /// The finalizer passes false, so the shared host is left untouched when an instance is
        /// collected without Dispose.
        /// </summary>
        ~HostServiceFactory() { Dispose(false); }

#endregion

#region public properties

       /// <summary>
       /// Recomputed on each read and used for all four timeouts of every binding built here.
       /// </summary>
       public static TimeSpan DefaultTimeout { get { return TimeSpan.FromSeconds(60); } }
       public static int TcpServiceHostPort { get { return _tcpServiceHostPort; } set { _tcpServiceHostPort = value; } }
       public static int HttpServiceHostPort { get { return _httpServiceHostPort; } set { _httpServiceHostPort = value; } }
       public static HostTransport ServiceHostTransport { get { return _serviceHostTransport; } set { _serviceHostTransport = value; } }

#endregion

#region public methods

        public static string NetTcpServiceAddress(string machineName)
        {
            return NetTcpServiceAddress(machineName, -1);
        }
        public static string NetTcpServiceAddress(string machineName, int port)
        {
            if (port < 1)
            {
                return String.Format("net.tcp://{0}:{1}/{2}", machineName, _tcpServiceHostPort, ServiceEndpointName);
            }
            else
            {
                return String.Format("net.tcp://{0}:{1}/{2}", machineName, port, ServiceEndpointName);
            }

        }
        public static EndpointAddress NetHttpServiceEndpoint(string machineName)
        {
            return new EndpointAddress(NetHttpServiceAddress(machineName));
        }
        public static string NetHttpServiceAddress(string machineName)
        {
            return NetHttpServiceAddress(machineName, _httpServiceHostPort);
        }
        public static string NetHttpServiceAddress(string machineName, int port)
        {
            return String.Format("http://{0}:{1}/{2}", machineName, port, ServiceEndpointName);
        }
        /// <summary>
        /// Each read builds a new binding, so a caller may change the returned instance without
        /// affecting other hosts or clients.
        /// </summary>
        public static NetTcpBinding NetTcpDocumentServiceBinding
        {
            get
            {
                NetTcpBinding binding = new NetTcpBinding();
                // No transport or message security is applied; clients take their bindings from
                // the same properties, so both sides match.
                binding.Security.Mode = SecurityMode.None;
                binding.TransferMode = TransferMode.Buffered;
                binding.CloseTimeout = DefaultTimeout;
                binding.OpenTimeout = DefaultTimeout;
                binding.ReceiveTimeout = DefaultTimeout;
                binding.SendTimeout = DefaultTimeout;
                binding.MaxReceivedMessageSize = 512000L;
                // Messages over 512000 bytes are rejected, and the array quota is raised to the
                // same value so that one array in a message may be as long as the whole message
                // limit. The cast to int loses nothing at this size.
                binding.ReaderQuotas.MaxArrayLength = (int)binding.MaxReceivedMessageSize;
                return binding;
            }
        }
        public static WSHttpBinding WSHttpDocumentServiceBinding
        {
            get
            {
                WSHttpBinding binding = new WSHttpBinding();
                binding.Security.Mode = SecurityMode.None;
                binding.CloseTimeout = DefaultTimeout;
                binding.OpenTimeout = DefaultTimeout;
                binding.ReceiveTimeout = DefaultTimeout;
                binding.SendTimeout = DefaultTimeout;
                binding.MaxReceivedMessageSize = 512000L;
                binding.ReaderQuotas.MaxArrayLength = (int)binding.MaxReceivedMessageSize;
                return binding;
            }
        }
        public static WSDualHttpBinding WSDualHttpDocumentServiceBinding
        {
            get
            {
                WSDualHttpBinding binding = new WSDualHttpBinding();
                // Dual HTTP has its own security mode enum, hence WSDualHttpSecurityMode rather
                // than SecurityMode.
                binding.Security.Mode = WSDualHttpSecurityMode.None;
                binding.CloseTimeout = DefaultTimeout;
                binding.OpenTimeout = DefaultTimeout;
                binding.ReceiveTimeout = DefaultTimeout;
                binding.SendTimeout = DefaultTimeout;
                binding.MaxReceivedMessageSize = 512000L;
                binding.ReaderQuotas.MaxArrayLength = (int)binding.MaxReceivedMessageSize;
                return binding;
            }
        }

        /// <summary>
        /// Hosts the DocumentServices type with no base addresses, so the endpoint's absolute
        /// address comes entirely from hostAddress. Discovery is attached before the host is
        /// returned, still unopened.
        /// </summary>
        public static ServiceHost NetTcpDocumentServiceHost(string hostAddress, NetTcpBinding hostBinding)
        {
            try
            {
                Uri hostUri = null;
                if (Uri.TryCreate(hostAddress, UriKind.Absolute, out hostUri))
                {
                    ServiceHost host = new ServiceHost(typeof(DocumentServices), new Uri[] { });
                    host.AddServiceEndpoint(typeof(IDocumentServicesContract), hostBinding, hostUri);
                    AddWCFDiscovery(host);

                    return host;
                }

                // Reached only when hostAddress is not an absolute URI; the catch below wraps this
                // message too, so the caller sees the TCP prefix followed by this text.
                throw new Exception(String.Format("Cannot parse the host machine's name of \"{0}\" into a valid endpoint address.", hostAddress));
            }
            catch (Exception ex)
            {
                // Any failure inside, including a discovery error, leaves as a plain Exception
                // whose message holds the address and the inner message text.
                throw new Exception(String.Format("Error establishing TCP WCF service endpoint at {0}. {1}", hostAddress, ex.Message));
            }
        }
        /// <summary>
        /// Adds the WCF discovery behaviour in every case, and the UDP discovery endpoint only
        /// under the condition noted below.
        /// </summary>
        private static void AddWCFDiscovery(ServiceHost host)
        {
            try
            {
                ServiceDiscoveryBehavior sdb = new ServiceDiscoveryBehavior();
                host.Description.Behaviors.Add(sdb);
                // Mono refuses the UDP discovery endpoint, so it is added on .NET only.
                if (Type.GetType("Mono.Runtime") == null)
                    host.AddServiceEndpoint(new UdpDiscoveryEndpoint());
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Error adding WCF Discovery behaviour. {0}", ex.Message));
            }
        }

        /// <summary>
        /// HTTP counterpart of the TCP host builder; it hands the address string straight to WCF
        /// with no URI check and adds no discovery behaviour.
        /// </summary>
        public static ServiceHost NetHttpDocumentServiceHost(string hostAddress, WSHttpBinding hostBinding)
        {
            ServiceHost host = new ServiceHost(typeof(DocumentServices), new Uri[] { });
            host.AddServiceEndpoint(typeof(IDocumentServicesContract), hostBinding, hostAddress);

            return host;
        }

        /// <summary>
        /// Has no empty-name check, so an empty name goes into the address as it is.
        /// </summary>
        public static ChannelFactory<IDocumentServicesContract> NetTcpDocumentServiceChannelFactory(string hostMachineName)
        {
            return new ChannelFactory<IDocumentServicesContract>(NetTcpDocumentServiceBinding, NetTcpServiceAddress(hostMachineName));
        }
        public static ChannelFactory<IDocumentServicesContract> NetHttpDocumentServiceChannelFactory(string hostMachineName)
        {
            // Returns null only for an empty string; a null name is passed on to address building.
            if (hostMachineName == String.Empty) return null;

            return new ChannelFactory<IDocumentServicesContract>(WSHttpDocumentServiceBinding, NetHttpServiceAddress(hostMachineName));
        }

        public static ChannelFactory<IDocumentServicesContract> NetTcpDocumentServiceChannelFactory(string hostMachineName, int port)
        {
            if (hostMachineName == String.Empty) return null;

            return new ChannelFactory<IDocumentServicesContract>(NetTcpDocumentServiceBinding, NetTcpServiceAddress(hostMachineName, port));
        }
        public static ChannelFactory<IDocumentServicesContract> NetHttpDocumentServiceChannelFactory(string hostMachineName, int port)
        {
            return new ChannelFactory<IDocumentServicesContract>(WSHttpDocumentServiceBinding, NetHttpServiceAddress(hostMachineName, port));
        }

        /// <summary>
        /// Creates a new ChannelFactory on each call and returns a channel from it.
        /// </summary>
        public static IDocumentServicesContract TcpDocumentServiceClient(string hostMachineName)
        {
            ChannelFactory<IDocumentServicesContract> cf = null;
            cf = NetTcpDocumentServiceChannelFactory(hostMachineName);
            return cf.CreateChannel();
        }
        /// <summary>
        /// Yields null when the machine name is empty, because the factory method returns null for
        /// it.
        /// </summary>
        public static IDocumentServicesContract HttpDocumentServiceClient(string hostMachineName)
        {
            ChannelFactory<IDocumentServicesContract> cf = null;
            cf = NetHttpDocumentServiceChannelFactory(hostMachineName); 
            if (cf == null) return null;
            return cf.CreateChannel();
        }

        /// <summary>
        /// Port 0 takes the default-port path, which has no empty-name check. Other ports go
        /// through the overload that returns null for an empty name, and negative ports still end
        /// at the default port inside NetTcpServiceAddress.
        /// </summary>
        public static IDocumentServicesContract TcpDocumentServiceClient(string hostMachineName, int port)
        {
            ChannelFactory<IDocumentServicesContract> cf = null;

            if (port == 0)
            {
                cf = NetTcpDocumentServiceChannelFactory(hostMachineName);
                return cf.CreateChannel();
            }

            cf = NetTcpDocumentServiceChannelFactory(hostMachineName, port);

            if (cf == null) return null;

            return cf.CreateChannel();
        }
        /// <summary>
        /// Port 0 means the configured HTTP port; any other value, negative ones included, is
        /// written into the URL as given.
        /// </summary>
        public static IDocumentServicesContract HttpDocumentServiceClient(string hostMachineName, int port)
        {
            ChannelFactory<IDocumentServicesContract> cf = null;

            if (port == 0)
            {
                cf = NetHttpDocumentServiceChannelFactory(hostMachineName);
                return cf.CreateChannel();
            }
            else
            {
                cf = NetHttpDocumentServiceChannelFactory(hostMachineName, port);
                return cf.CreateChannel();
            }
        }

        /// <summary>
        /// Entry point for hosting: it picks the builder from ServiceHostTransport and returns its
        /// result, which is false only when the TCP host is found closing.
        /// </summary>
        public static bool StartHost()
        {
            try
            {
                if (ServiceHostTransport == HostTransport.Tcp) return NetTcpStartHost();
                if (ServiceHostTransport == HostTransport.Http) return NetHttpStartHost();

                // Caught just below and wrapped, so the caller receives a generic Exception with
                // this one as its inner exception.
                throw new InvalidOperationException("A service host transport enum was not specified.");
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Could not start the welderia Server endpoint. {0}", ex.Message), ex);
            }
        }
        /// <summary>
        /// Uses the local service machine name and the static TCP port, and stores the new host in
        /// the shared Host field before opening it.
        /// </summary>
        private static bool NetTcpStartHost()
        {
            string machineName = NetworkBrowser.LocalHostServiceMachineName();
            string hostAddress = NetTcpServiceAddress(machineName, _tcpServiceHostPort);

            try
            {
                NetTcpBinding hostBinding = NetTcpDocumentServiceBinding;
                Host = NetTcpDocumentServiceHost(hostAddress, hostBinding);

                // A newly built host is in the Created state, so it is opened here; states not
                // tested here fall through and the method still returns true.
                if (Host.State == CommunicationState.Closed) Host.Open();
                else if (Host.State == CommunicationState.Created) Host.Open();
                else if (Host.State == CommunicationState.Closing) return false; // let it close first
            }
            catch (AddressAlreadyInUseException ex)
            {
                // The TCP address is already bound; the message names the address that clashed.
                throw new Exception(String.Format("Application is already running at {0}.", hostAddress), ex);
            }
            catch (Exception ex)
            {
                throw new Exception("Document services endpoint failed to start.", ex);
            }
            return true;
        }
        /// <summary>
        /// The HTTP path uses the full computer name rather than the local service machine name,
        /// and opens the host without checking its state.
        /// </summary>
        private static bool NetHttpStartHost()
        {
            string machineName = NetworkBrowser.FullComputerName();
            string hostAddress = NetHttpServiceAddress(machineName, HttpServiceHostPort);
            try
            {
                WSHttpBinding hostBinding = WSHttpDocumentServiceBinding;
                Host = NetHttpDocumentServiceHost(hostAddress, hostBinding);
                Host.Open();
            }
            catch (AddressAlreadyInUseException ex)
            {
                throw new Exception(String.Format("Application is already running at {0}.", hostAddress), ex);
            }
            catch (Exception ex)
            {
                // Other errors pass up to StartHost, which wraps them.
                throw (ex);
            }

            return true;
        }

        /// <summary>
        /// Closes the shared host but keeps the reference in Host; only Dispose clears it.
        /// </summary>
        public static void ShutDownHost()
        {
            if (Host != null) Host.Close();
        }

#endregion

#region Dispose/Finalize Support Methods

        /// <summary>
        /// Implement IDisposable
        /// </summary>
        public void Dispose()
        {
            // Finalization is suppressed because the cleanup it would trigger has just run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Standard dispose pattern: the shared host is closed only when disposing is true, and the
        /// flag turns repeat calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // We must gain access to important data structures so that we can free them in this method
                    if (Host != null) ShutDownHost();
                    // Clearing the static field means a later ShutDownHost from anywhere finds
                    // nothing to close until StartHost sets Host again.
                    Host = null;
                }
                _disposed = true;
            }
        }

        #endregion

    }
}
