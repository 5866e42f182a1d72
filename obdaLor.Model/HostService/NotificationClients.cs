/*
 * Two WCF duplex client proxies for the same notification publisher contract, one over a WS HTTP
 * binding and one over net.tcp, both taking an InstanceContext that wraps the callback object the
 * service talks back to. Each constructor that takes a machine name builds the binding and
 * endpoint through HostServiceCallbackFactory, and every contract method hands its arguments
 * unchanged, in the same order, to the base class's Channel proxy. The two classes differ in
 * transport and in Unsubscribe, which only the TCP client guards against failure.
 */
using System;

using System.ServiceModel;

namespace obdaLor.Model.HostService
{
    /// <summary>
    /// Implementing the contract directly, besides using it as DuplexClientBase's type argument,
    /// lets code that holds an IDocumentServicesNotificationsPublisherContract use this client or
    /// TcpNotificationClient without knowing the transport.
    /// </summary>
    public class HttpNotificationClient : DuplexClientBase<IDocumentServicesNotificationsPublisherContract>, IDocumentServicesNotificationsPublisherContract
    {
        /// <summary>
        /// Hands everything to DuplexClientBase; the callback instance is the object that receives
        /// calls the service sends back over this duplex connection.
        /// </summary>
        public HttpNotificationClient(InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(callbackInstance, binding, remoteAddress)
        { 
        }
        /// <summary>
        /// Pairs the WS HTTP binding with the host's HTTP address for the named machine; the two
        /// must agree on transport or the channel cannot open.
        /// </summary>
        public HttpNotificationClient(InstanceContext callbackInstance, string machineName)
            : this(callbackInstance, HostServiceCallbackFactory.WSHttpDocumentServiceBinding, new EndpointAddress(HostServiceCallbackFactory.NetHttpServiceAddress(machineName, HostServiceCallbackFactory.ServiceHttpHostPort)))
        { 
        }
        
        #region Network Service Connectivity
        /// <summary>
        /// As in TcpNotificationClient, exceptions from the channel reach the caller.
        /// </summary>
        public void Subscribe()
        {
            this.Channel.Subscribe();
        }
        /// <summary>
        /// Unlike the TCP version, this call is not wrapped, so a failure while unsubscribing over
        /// HTTP propagates to the caller.
        /// </summary>
        public void Unsubscribe()
        {
            this.Channel.Unsubscribe();
        }
        #endregion

        #region IDocumentServicesNotificationsPublisher Members
        /// <summary>
        /// Each publish method from here down forwards its arguments to Channel with no checks or
        /// conversion; a new contract operation needs a matching forwarding method here and in
        /// TcpNotificationClient, because both classes implement the interface.
        /// </summary>
        public void PublishMachineIDRegistered(string machineName, string orderNumber, string machineID, bool result, Exception error)
        {
            this.Channel.PublishMachineIDRegistered(machineName, orderNumber, machineID, result, error);
        }
        public void PublishDataCoreInstalled(string machineName, string rootPath, string orderNumber, bool result, Exception error)
        {
            this.Channel.PublishDataCoreInstalled(machineName, rootPath, orderNumber, result, error);
        }
        /// <summary>
        /// mailingDate travels as a string and documentCount as an int, exactly as the caller
        /// formatted them; nothing here parses or validates either.
        /// </summary>
        public void PublishCheckedPriceUpdateAvailable(string machineName, string orderNumber, string mailingNumber, string mailingDate, int documentCount, Exception error)
        {
            this.Channel.PublishCheckedPriceUpdateAvailable(machineName, orderNumber, mailingNumber, mailingDate, documentCount, error);
        }            
        /// <summary>
        /// counter and count are passed through as given, so nothing here enforces that counter
        /// stays within count; for 3 of 10 pages the receiver gets counter 3 and count 10.
        /// </summary>
        public void PublishPriceUpdateProgress(string machineName, string orderNumber, int counter, int count, string page, string message, Exception error)
        {
            this.Channel.PublishPriceUpdateProgress(machineName, orderNumber, counter, count, page, message, error);
        }
        /// <summary>
        /// The DateTime is sent as the caller built it; no conversion to UTC or local time happens
        /// in this method.
        /// </summary>
        public void PublishConnectionPing(string machineName, DateTime time)
        {
            this.Channel.PublishConnectionPing(machineName, time);
        }
        public void PublishPriceUpdateAborted(string machineName, string orderNumber, int counter, int count, string message)
        {
            this.Channel.PublishPriceUpdateAborted(machineName, orderNumber, counter, count, message);
        }
        public void PublishPriceUpdateCompleted(string machineName, string orderNumber, int counter, int count, string message)
        {
            this.Channel.PublishPriceUpdateCompleted(machineName, orderNumber, counter, count, message);
        }
        /// <summary>
        /// Carries no arguments, so the receiver learns only that a change happened and not which
        /// devices were involved.
        /// </summary>
        public void PublishAttachedDevicesChanged()
        {
            this.Channel.PublishAttachedDevicesChanged();
        }
        public void PublishEndpointShutdown(string endpointName, Uri endpointUri)
        {
            this.Channel.PublishEndpointShutdown(endpointName, endpointUri);
        }
        public void PublishRemoteConnectionsTestCompleted(string machineName, bool passed, string exceptionMessage)
        {
            this.Channel.PublishRemoteConnectionsTestCompleted(machineName, passed, exceptionMessage);
        }
        public void PublishServiceOrderRefreshed(string machineName, string orderNumber)
        {
            this.Channel.PublishServiceOrderRefreshed(machineName, orderNumber);
        }
        public void PublishWindowsServiceUpgradeAvailable(string machineName, string version, string path)
        {
            this.Channel.PublishWindowsServiceUpgradeAvailable(machineName, version, path);
        }
        /// <summary>
        /// orderNumber is an int here, whereas the other publish methods take it as a string, so
        /// callers holding a string order number must convert it before calling.
        /// </summary>
        public void PublishUserLogin(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time)
        {
            this.Channel.PublishUserLogin(iService, iPriceRegion, orderNumber, userName, machineName, time);
        }
        /// <summary>
        /// Takes the same arguments in the same order as PublishUserLogin, so a login and its
        /// matching logout can be built from the same values.
        /// </summary>
        public void PublishUserLogout(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time)
        {
            this.Channel.PublishUserLogout(iService, iPriceRegion, orderNumber, userName, machineName, time);
        }            
        #endregion
    }
    /// <summary>
    /// Same contract and pass-through calls as HttpNotificationClient, but over the net.tcp
    /// binding. Only Unsubscribe differs, by catching every exception.
    /// </summary>
    public class TcpNotificationClient : DuplexClientBase<IDocumentServicesNotificationsPublisherContract>, IDocumentServicesNotificationsPublisherContract
    {
        /// <summary>
        /// Same pass-through constructor as the HTTP client, used when the caller already holds a
        /// binding and an address.
        /// </summary>
        public TcpNotificationClient(InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(callbackInstance, binding, remoteAddress)
        {
        }
        /// <summary>
        /// machineName is used only to build the TCP endpoint address; the binding comes from the
        /// factory and is the same for every machine.
        /// </summary>
        public TcpNotificationClient(InstanceContext callbackInstance, string machineName)
            : this(callbackInstance,                   // Service Callback Handler
                   HostServiceCallbackFactory.NetTcpDocumentServiceBinding,   // TCP Binding
                   HostServiceCallbackFactory.NetServiceEndpoint(machineName)) // TCP Service Endpoint
        {
        }
        
        #region Network Service Connectivity
        /// <summary>
        /// An exception from the subscribe call reaches the caller, so a subscription that did
        /// not take effect is not taken for one that did.
        /// </summary>
        public void Subscribe()
        {
            this.Channel.Subscribe();
        }
        /// <summary>
        /// Failures here are swallowed, so Unsubscribe can be called on a channel that is
        /// already closed or faulted without throwing.
        /// </summary>
        public void Unsubscribe()
        {
            // The empty catch also catches exceptions that are not CLS-compliant, and nothing is
            // logged, so the caller cannot tell whether the service received the unsubscribe.
            try
            {
                this.Channel.Unsubscribe();
            }                
            catch { }
        }            
        #endregion

        #region IDocumentServicesNotificationsPublisher Members
        /// <summary>
        /// Publish calls here are not wrapped in try/catch, so a faulted TCP channel throws from
        /// these methods as it does from Subscribe.
        /// </summary>
        public void PublishConnectionPing(string machineName, DateTime time)
        {
            this.Channel.PublishConnectionPing(machineName, time);
        }
        /// <summary>
        /// A failure from the service arrives as the error argument and is not thrown here; result
        /// and error go across together as the caller set them.
        /// </summary>
        public void PublishMachineIDRegistered(string machineName, string orderNumber, string machineID, bool result, Exception error)
        {
            this.Channel.PublishMachineIDRegistered(machineName, orderNumber, machineID, result, error);
        }
        public void PublishDataCoreInstalled(string machineName, string rootPath, string orderNumber, bool result, Exception error)
        {
            this.Channel.PublishDataCoreInstalled(machineName, rootPath, orderNumber, result, error);
        }
        public void PublishCheckedPriceUpdateAvailable(string machineName, string orderNumber, string mailingNumber, string mailingDate, int documentCount, Exception error)
        {
            this.Channel.PublishCheckedPriceUpdateAvailable(machineName, orderNumber, mailingNumber, mailingDate, documentCount, error);
        }
        /// <summary>
        /// page and message are free text passed through unchanged; the receiver gets whatever
        /// strings the caller supplied, null included.
        /// </summary>
        public void PublishPriceUpdateProgress(string machineName, string orderNumber, int counter, int count, string page, string message, Exception error)
        {
            this.Channel.PublishPriceUpdateProgress(machineName, orderNumber, counter, count, page, message, error);
        }            
        /// <summary>
        /// Aborted and completed take identical arguments, so the receiver tells the two outcomes
        /// apart only by which operation was called.
        /// </summary>
        public void PublishPriceUpdateAborted(string machineName, string orderNumber, int counter, int count, string message)
        {
            this.Channel.PublishPriceUpdateAborted(machineName, orderNumber, counter, count, message);
        }
        public void PublishPriceUpdateCompleted(string machineName, string orderNumber, int counter, int count, string message)
        {
            this.Channel.PublishPriceUpdateCompleted(machineName, orderNumber, counter, count, message);
        }
        public void PublishAttachedDevicesChanged()
        {
            this.Channel.PublishAttachedDevicesChanged();
        }
        /// <summary>
        /// Identifies the endpoint by name and Uri rather than by machine, unlike most other
        /// publish operations.
        /// </summary>
        public void PublishEndpointShutdown(string endpointName, Uri endpointUri)
        {
            this.Channel.PublishEndpointShutdown(endpointName, endpointUri);
        }
        /// <summary>
        /// The failure is sent as a message string rather than as an Exception, unlike the price
        /// update and install notifications.
        /// </summary>
        public void PublishRemoteConnectionsTestCompleted(string machineName, bool passed, string exceptionMessage)
        {
            this.Channel.PublishRemoteConnectionsTestCompleted(machineName, passed, exceptionMessage);
        }
        public void PublishServiceOrderRefreshed(string machineName, string orderNumber)
        {
            this.Channel.PublishServiceOrderRefreshed(machineName, orderNumber);
        }
        /// <summary>
        /// version and path are plain strings; nothing here checks that they form a valid version
        /// or an existing path.
        /// </summary>
        public void PublishWindowsServiceUpgradeAvailable(string machineName, string version, string path)
        {
            this.Channel.PublishWindowsServiceUpgradeAvailable(machineName, version, path);
        }
        /// <summary>
        /// Mirrors the HTTP client's PublishUserLogin, int orderNumber included.
        /// </summary>
        public void PublishUserLogin(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time)
        {
            this.Channel.PublishUserLogin(iService, iPriceRegion, orderNumber, userName, machineName, time);
        }
        public void PublishUserLogout(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time)
        {
            this.Channel.PublishUserLogout(iService, iPriceRegion, orderNumber, userName, machineName, time);
        }            
        #endregion
    }
}
