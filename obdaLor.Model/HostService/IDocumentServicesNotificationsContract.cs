/*
 * Declares a duplex WCF contract pair for notifications. A client opens a session on the publisher
 * contract, and the service talks back through the subscriber callback contract on that same
 * session. Each Publish operation has a callback with the same parameter list, named without the
 * Publish prefix. All Publish operations and callbacks are one-way, while Subscribe and
 * Unsubscribe wait for a reply.
 */
using System;
using System.ServiceModel;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.RemoteFileManager;

namespace obdaLor.Model.HostService
    {
    /// <summary>
    /// SessionMode.Required needs a binding that supports sessions, and CallbackContract makes the
    /// subscriber interface the callback channel of each session.
    /// </summary>
    [ServiceContract(Namespace = "http://welderia.DocumentService.HostService.Notifications", SessionMode=SessionMode.Required, CallbackContract=typeof(IDocumentServicesNotificationsSubscriberContract))]
    public interface IDocumentServicesNotificationsPublisherContract
        {

        /// <summary>
        /// This call is two-way, so the caller blocks until the service returns and receives any
        /// fault. IsInitiating is also the WCF default for the Publish operations, so a session can
        /// begin with one of them.
        /// </summary>
        [OperationContract(IsOneWay = false, IsInitiating=true)]
        void Subscribe();

        /// <summary>
        /// IsTerminating closes the session once the reply is sent, so later calls on that channel
        /// fail and subscribing again needs a new channel.
        /// </summary>
        [OperationContract(IsOneWay = false, IsTerminating=true)]
        void Unsubscribe();

        /// <summary>
        /// One-way calls send no reply, so a failure inside the service is not reported back to the
        /// publisher.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void PublishConnectionPing(string machineName, DateTime time);
        [OperationContract(IsOneWay = true)]
        void PublishMachineIDRegistered(string machineName, string orderNumber, string machineID, bool result, Exception error);
        [OperationContract(IsOneWay = true)]
        void PublishDataCoreInstalled(string machineName, string rootPath, string orderNumber, bool result, Exception error);
        [OperationContract(IsOneWay = true)]
        void PublishCheckedPriceUpdateAvailable(string machineName, string orderNumber, string mailingNumber, string mailingDate, int documentCount, Exception error);
        [OperationContract(IsOneWay = true)]
        void PublishPriceUpdateProgress(string machineName, string orderNumber, int counter, int count, string page, string message, Exception error);
        [OperationContract(IsOneWay = true)]
        void PublishPriceUpdateAborted(string machineName, string orderNumber, int counter, int count, string message);
        [OperationContract(IsOneWay = true)]
        void PublishPriceUpdateCompleted(string machineName, string orderNumber, int counter, int count, string message);
        [OperationContract(IsOneWay = true)]
        void PublishAttachedDevicesChanged();
        [OperationContract(IsOneWay = true)]
        void PublishEndpointShutdown(string endpointName, Uri endpointUri);
        [OperationContract(IsOneWay = true)]
        void PublishRemoteConnectionsTestCompleted(string machineName, bool passed, string exceptionMessage);
        [OperationContract(IsOneWay = true)]
        void PublishServiceOrderRefreshed(string machineName,string orderNumber);
        [OperationContract(IsOneWay = true)]
        void PublishWindowsServiceUpgradeAvailable(string machineName, string version, string path);
        [OperationContract(IsOneWay = true)]
        void PublishUserLogin(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time);
        [OperationContract(IsOneWay = true)]
        void PublishUserLogout(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time);

        }

    /// <summary>
    /// This interface has no ServiceContract attribute of its own. WCF takes it as a contract
    /// through the publisher's CallbackContract setting, and the client implements it to receive
    /// notifications.
    /// </summary>
    public interface IDocumentServicesNotificationsSubscriberContract
        {

        /// <summary>
        /// The callback is one-way, so the service does not wait for the subscriber to handle the
        /// notification.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ConnectionPing(string machineName, DateTime time);
        [OperationContract(IsOneWay = true)]
        void MachineIDRegistered(string machineName, string orderNumber, string machineID, bool result, Exception error);
        [OperationContract(IsOneWay = true)]
        void DataCoreInstalled(string machineName, string rootPath, string orderNumber, bool result, Exception error);
        [OperationContract(IsOneWay = true)]
        void CheckedPriceUpdateAvailable(string machineName, string orderNumber, string mailingNumber, string mailingDate, int documentCount, Exception error);
        [OperationContract(IsOneWay = true)]
        void PriceUpdateProgress(string machineName, string orderNumber, int counter, int count, string page, string message, Exception error);
        [OperationContract(IsOneWay = true)]
        void PriceUpdateAborted(string machineName, string orderNumber, int counter, int count, string message);
        [OperationContract(IsOneWay = true)]
        void PriceUpdateCompleted(string machineName, string orderNumber, int counter, int count, string message);
        [OperationContract(IsOneWay = true)]
        void AttachedDevicesChanged();
        [OperationContract(IsOneWay = true)]
        void EndpointShutdown(string endpointName, Uri endpointUri);
        [OperationContract(IsOneWay = true)]
        void RemoteConnectionsTestCompleted(string machineName, bool passed, string exceptionMessage);
        /// <summary>
        /// Unlike the other callbacks, this one has an On prefix, so its name is not just the
        /// publisher operation without Publish.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnServiceOrderRefreshed(string machineName, string orderNumber);
        [OperationContract(IsOneWay = true)]
        void WindowsServiceUpgradeAvailable(string machineName, string version, string path);
        /// <summary>
        /// Service and price region come as plain ints here and in UserLogout, not as the enum
        /// types that DataCoreSource uses.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UserLogin(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time);
        [OperationContract(IsOneWay = true)]
        void UserLogout(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time);
        }
    }
