/*
 * Relays notifications from the host to connected duplex clients, with one instance per client
 * session. Subscribe captures that client's callback channel and attaches one handler per
 * notification kind to static events that all instances share. A Publish method on any instance
 * builds an event-args object and raises the matching static event, so each attached handler runs
 * in turn on the publisher's thread and forwards the fields to its own client. Subscribe has to
 * run before a session receives anything, and Unsubscribe detaches the session's handlers again.
 */
using System;
using System.ServiceModel;

namespace obdaLor.Model.HostService {
    /// <summary>
    /// PerSession gives each client session its own instance, so the callback and the handler
    /// fields below belong to exactly one client, while the static events are what connect the
    /// sessions.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class DocumentServicesNotificationsService : IDocumentServicesNotificationsPublisherContract {
        /// <summary>
        /// Assigned in Subscribe before any handler is attached, so a handler that fires always
        /// finds the channel back to its own client.
        /// </summary>
        private IDocumentServicesNotificationsSubscriberContract callback;

        #region Event Declarations

        /// <summary>
        /// Each field keeps the delegate this session attached, so that Unsubscribe can remove it.
        /// Delegates compare equal by target and method, so a removal detaches only this instance's
        /// handler and leaves other sessions attached to the same static event.
        /// </summary>
        private MachineIDRegisteredEventHandler machineIDRegisteredHandler;
        private DataCoreInstalledEventHandler dataCoreInstalledHandler;
        private PriceUpdateAvailableEventHandler priceUpdateAvailableHandler;
        private PriceUpdateProgressEventHandler priceUpdateProgressHandler;
        private PriceUpdateCompletedEventHandler priceUpdateCompletedHandler;
        private PriceUpdateAbortedEventHandler priceUpdateAbortedHandler;
        private ConnectionPingEventHandler connectionPingHandler;
        private AttachedDevicesChangedEventHandler attachedDevicesChangedHandler;
        private EndpointShutdownEventHandler endpointShutdownHandler;
        private RemoteConnectionsTestCompletedEventHandler remoteConnectionsTestCompletedHandler;
        private ServiceOrderRefreshedEventHandler serviceOrderRefreshedHandler;
        private WindowsServiceUpgradeAvailableEventHandler windowsServiceUpgradeAvailableHandler;
        private UserLoginEventHandler userLoginHandler;
        private UserLogoutEventHandler userLogoutHandler;

        #region Static Events

        /// <summary>
        /// Every event in this region is static, so a publish from any session instance reaches the
        /// handlers of all subscribed sessions, including the publisher's own session if it has
        /// subscribed.
        /// </summary>
        public delegate void MachineIDRegisteredEventHandler(object sender, MachineIDRegisteredEventArgs e);
        public static event MachineIDRegisteredEventHandler OnMachineIDRegistered;

        public delegate void DataCoreInstalledEventHandler(object sender, DataCoreInstalledEventArgs e);
        public static event DataCoreInstalledEventHandler OnDataCoreInstalled;

        public delegate void PriceUpdateAvailableEventHandler(object sender, CheckedPriceUpdateAvailableEventArgs e);
        public static event PriceUpdateAvailableEventHandler OnPriceUpdateAvailable;

        public delegate void PriceUpdateProgressEventHandler(object sender, PriceUpdateProgressEventArgs e);
        public static event PriceUpdateProgressEventHandler OnPriceUpdateProgress;

        public delegate void PriceUpdateCompletedEventHandler(object sender, PriceUpdateProgressEventArgs e);
        public static event PriceUpdateCompletedEventHandler OnPriceUpdateCompleted;

        public delegate void PriceUpdateAbortedEventHandler(object sender, PriceUpdateProgressEventArgs e);
        public static event PriceUpdateAbortedEventHandler OnPriceUpdateAborted;

        public delegate void ConnectionPingEventHandler(object sender, ConnectionPingEventArgs e);
        public static event ConnectionPingEventHandler OnConnectionPing;

        public delegate void AttachedDevicesChangedEventHandler(object sender, EventArgs e);
        public static event AttachedDevicesChangedEventHandler OnAttachedDevicesChanged;

        public delegate void EndpointShutdownEventHandler(object sender, EndpointShutdownEventArgs e);
        public static event EndpointShutdownEventHandler OnEndpointShutdown;

        public delegate void RemoteConnectionsTestCompletedEventHandler(object sender, RemoteConnectionsTestCompletedEventArgs e);
        public static event RemoteConnectionsTestCompletedEventHandler OnRemoteConnectionsTestCompleted;

        public delegate void ServiceOrderRefreshedEventHandler(object sender, ServiceOrderRefreshedEventArgs e);
        public static event ServiceOrderRefreshedEventHandler OnServiceOrderRefreshed;

        public delegate void WindowsServiceUpgradeAvailableEventHandler(object sender, WindowsServiceUpgradeAvailableEventArgs e);
        public static event WindowsServiceUpgradeAvailableEventHandler OnWindowsServiceUpgradeAvailable;

        public delegate void UserLoginEventHandler(object sender, UserLoginEventArgs e);
        public static event UserLoginEventHandler OnUserLogin;

        public delegate void UserLogoutEventHandler(object sender, UserLoginEventArgs e);
        public static event UserLogoutEventHandler OnUserLogout;
        #endregion

        #endregion

        public void Subscribe() {
            // OperationContext.Current is set only while a service operation runs, so Subscribe
            // works only when a client calls it over a duplex contract that supplies this callback
            // channel.
            callback = OperationContext.Current.GetCallbackChannel<IDocumentServicesNotificationsSubscriberContract>();
            // A client that drops without calling Unsubscribe ends its session; its handlers are
            // detached then.
            OperationContext.Current.InstanceContext.Closed += delegate { Unsubscribe(); };
            // A fault, such as a dropped connection, may end the session without a clean close, so
            // it needs the same cleanup as Closed.
            OperationContext.Current.InstanceContext.Faulted += delegate { Unsubscribe(); };
            // Each pair below creates this session's delegate, stores it in its field and then
            // adds it to the shared static event; the stored field is the only reference
            // Unsubscribe can later remove.
            machineIDRegisteredHandler = new MachineIDRegisteredEventHandler(MachineIDRegisteredHandler);
            DocumentServicesNotificationsService.OnMachineIDRegistered += machineIDRegisteredHandler;

            dataCoreInstalledHandler = new DataCoreInstalledEventHandler(DataCoreInstalledHandler);
            DocumentServicesNotificationsService.OnDataCoreInstalled += dataCoreInstalledHandler;

            priceUpdateAvailableHandler = new PriceUpdateAvailableEventHandler(PriceUpdateAvailableHandler);
            DocumentServicesNotificationsService.OnPriceUpdateAvailable += priceUpdateAvailableHandler;

            priceUpdateProgressHandler = new PriceUpdateProgressEventHandler(PriceUpdateProgressHandler);
            DocumentServicesNotificationsService.OnPriceUpdateProgress += priceUpdateProgressHandler;

            priceUpdateCompletedHandler = new PriceUpdateCompletedEventHandler(PriceUpdateCompletedHandler);
            DocumentServicesNotificationsService.OnPriceUpdateCompleted += priceUpdateCompletedHandler;

            priceUpdateAbortedHandler = new PriceUpdateAbortedEventHandler(PriceUpdateAbortedHandler);
            DocumentServicesNotificationsService.OnPriceUpdateAborted += priceUpdateAbortedHandler;

            connectionPingHandler = new ConnectionPingEventHandler(ConnectionPingHandler);
            DocumentServicesNotificationsService.OnConnectionPing += connectionPingHandler;

            attachedDevicesChangedHandler = new AttachedDevicesChangedEventHandler(AttachedDevicesChangedHandler);
            DocumentServicesNotificationsService.OnAttachedDevicesChanged += attachedDevicesChangedHandler;

            endpointShutdownHandler = new EndpointShutdownEventHandler(EndpointShutdownHandler);
            DocumentServicesNotificationsService.OnEndpointShutdown += endpointShutdownHandler;

            remoteConnectionsTestCompletedHandler = new RemoteConnectionsTestCompletedEventHandler(RemoteConnectionsTestCompletedHandler);
            DocumentServicesNotificationsService.OnRemoteConnectionsTestCompleted += remoteConnectionsTestCompletedHandler;

            serviceOrderRefreshedHandler = new ServiceOrderRefreshedEventHandler(ServiceOrderRefreshedHandler);
            DocumentServicesNotificationsService.OnServiceOrderRefreshed += serviceOrderRefreshedHandler;

            windowsServiceUpgradeAvailableHandler = new WindowsServiceUpgradeAvailableEventHandler(WindowsServiceUpgradeAvailableHandler);
            DocumentServicesNotificationsService.OnWindowsServiceUpgradeAvailable += windowsServiceUpgradeAvailableHandler;

            userLoginHandler = new UserLoginEventHandler(UserLoginHandler);
            DocumentServicesNotificationsService.OnUserLogin += userLoginHandler;

            userLogoutHandler = new UserLogoutEventHandler(UserLogoutHandler);
            DocumentServicesNotificationsService.OnUserLogout += userLogoutHandler;
        }

        /// <summary>
        /// This is safe to call before Subscribe, because every field is still null and removing
        /// null changes nothing. It also runs when the session's instance closes or faults, so a
        /// client that drops without calling this does not stay attached.
        /// </summary>
        public void Unsubscribe() {
            // The removals run in event order; any exception stops the remaining removals and is
            // discarded, so the caller sees no error.
            try {
                DocumentServicesNotificationsService.OnMachineIDRegistered -= machineIDRegisteredHandler;
                DocumentServicesNotificationsService.OnDataCoreInstalled -= dataCoreInstalledHandler;
                DocumentServicesNotificationsService.OnPriceUpdateAvailable -= priceUpdateAvailableHandler;
                DocumentServicesNotificationsService.OnPriceUpdateProgress -= priceUpdateProgressHandler;
                DocumentServicesNotificationsService.OnPriceUpdateCompleted -= priceUpdateCompletedHandler;
                DocumentServicesNotificationsService.OnPriceUpdateAborted -= priceUpdateAbortedHandler;
                DocumentServicesNotificationsService.OnConnectionPing -= connectionPingHandler;
                DocumentServicesNotificationsService.OnAttachedDevicesChanged -= attachedDevicesChangedHandler;
                DocumentServicesNotificationsService.OnEndpointShutdown -= endpointShutdownHandler;
                DocumentServicesNotificationsService.OnRemoteConnectionsTestCompleted -= remoteConnectionsTestCompletedHandler;
                DocumentServicesNotificationsService.OnServiceOrderRefreshed -= serviceOrderRefreshedHandler;
                DocumentServicesNotificationsService.OnWindowsServiceUpgradeAvailable -= windowsServiceUpgradeAvailableHandler;
                DocumentServicesNotificationsService.OnUserLogin -= userLoginHandler;
                DocumentServicesNotificationsService.OnUserLogout -= userLogoutHandler;
            } catch {
            }
        }

        #region Publishers and Handlers

        /// <summary>
        /// Copies the arguments into an event-args object and raises the static event with this
        /// instance as sender. The handlers ignore the sender, so which session publishes makes no
        /// difference to what clients receive. The ?. operator reads the event once, so with no
        /// subscribers nothing happens.
        /// </summary>
        public void PublishMachineIDRegistered(string machineName, string orderNumber, string machineID, bool result, Exception error) {
            MachineIDRegisteredEventArgs eventArgs = new MachineIDRegisteredEventArgs() {
                MachineName = machineName,
                OrderNumber = orderNumber,
                MachineID = machineID,
                Result = result,
                Error = error
            };

            OnMachineIDRegistered?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Forwards the event-args fields to this session's client in their original order. A call
        /// that fails is swallowed here, so the multicast invoke goes on to the remaining sessions
        /// instead of stopping at the broken one.
        /// </summary>
        public void MachineIDRegisteredHandler(object sender, MachineIDRegisteredEventArgs e) {
            try {
                callback.MachineIDRegistered(e.MachineName, e.OrderNumber, e.MachineID, e.Result, e.Error);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// The argument order here is machine name, root path, order number, and the handler below
        /// passes them to the client in that same order.
        /// </summary>
        public void PublishDataCoreInstalled(string machineName, string rootPath, string orderNumber, bool result, Exception error) {
            DataCoreInstalledEventArgs eventArgs = new DataCoreInstalledEventArgs() {
                MachineName = machineName,
                OrderNumber = orderNumber,
                RootPath = rootPath,
                Result = result,
                Error = error
            };

            OnDataCoreInstalled?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Passes RootPath before OrderNumber, matching the publisher's parameter order rather than
        /// the order of the initializer above.
        /// </summary>
        public void DataCoreInstalledHandler(object sender, DataCoreInstalledEventArgs e) {
            try {
                callback.DataCoreInstalled(e.MachineName, e.RootPath, e.OrderNumber, e.Result, e.Error);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// The values are passed through unchanged; for example, a document count of 12 reaches
        /// every subscribed client as 12, and the mailing date stays the string the caller
        /// supplied.
        /// </summary>
        public void PublishCheckedPriceUpdateAvailable(string machineName, string orderNumber, string mailingNumber, string mailingDate, int documentCount, Exception error) {
            CheckedPriceUpdateAvailableEventArgs eventArgs = new CheckedPriceUpdateAvailableEventArgs() {
                MachineName = machineName,
                OrderNumber = orderNumber,
                MailingNumber = mailingNumber,
                MailingDate = mailingDate,
                DocumentCount = documentCount,
                Error = error
            };
            
            OnPriceUpdateAvailable?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Each subscribed session runs this with the same event-args object, so all clients get
        /// identical values for one publish.
        /// </summary>
        public void PriceUpdateAvailableHandler(object sender, CheckedPriceUpdateAvailableEventArgs e) {
            try {
                callback.CheckedPriceUpdateAvailable(e.MachineName, e.OrderNumber, e.MailingNumber, e.MailingDate, e.DocumentCount, e.Error);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// Counter and count are not checked against each other; a publish of counter 3 and count
        /// 10 reaches clients as exactly 3 and 10, and any percentage is left to the client.
        /// </summary>
        public void PublishPriceUpdateProgress(string machineName, string orderNumber, int counter, int count, string page, string message, Exception error) {
            PriceUpdateProgressEventArgs eventArgs = new PriceUpdateProgressEventArgs() {
                MachineName = machineName,
                OrderNumber = orderNumber,
                Counter = counter,
                Count = count,
                PageNumber = page,
                Message = message,
                Error = error
            };

            OnPriceUpdateProgress?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// PageNumber comes from the page parameter, passed as a string and not as a number.
        /// </summary>
        public void PriceUpdateProgressHandler(object sender, PriceUpdateProgressEventArgs e) {
            try {
                callback.PriceUpdateProgress(e.MachineName, e.OrderNumber, e.Counter, e.Count, e.PageNumber, e.Message, e.Error);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// Reuses the progress event-args type but sets neither PageNumber nor Error, so those stay
        /// null; the abort callback takes neither of them.
        /// </summary>
        public void PublishPriceUpdateAborted(string machineName, string orderNumber, int counter, int count, string message) {
            PriceUpdateProgressEventArgs eventArgs = new PriceUpdateProgressEventArgs() {
                MachineName = machineName,
                OrderNumber = orderNumber,
                Counter = counter,
                Count = count,
                Message = message
            };

            OnPriceUpdateAborted?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Sends only the five fields the publisher set, so the page and error left unset in the
        /// shared args type never reach the client.
        /// </summary>
        public void PriceUpdateAbortedHandler(object sender, PriceUpdateProgressEventArgs e) {
            try {
                callback.PriceUpdateAborted(e.MachineName, e.OrderNumber, e.Counter, e.Count, e.Message);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// Completion uses the same args shape as abort, with counter and count as given; for
        /// example, 10 and 10 once every item is done, although nothing here requires that.
        /// </summary>
        public void PublishPriceUpdateCompleted(string machineName, string orderNumber, int counter, int count, string message) {
            PriceUpdateProgressEventArgs eventArgs = new PriceUpdateProgressEventArgs() {
                MachineName = machineName,
                OrderNumber = orderNumber,
                Counter = counter,
                Count = count,
                Message = message
            };

            OnPriceUpdateCompleted?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Calls the client's completion callback; completion and abort share one args type but
        /// arrive at the client through different callback methods.
        /// </summary>
        public void PriceUpdateCompletedHandler(object sender, PriceUpdateProgressEventArgs e) {
            try {
                callback.PriceUpdateCompleted(e.MachineName, e.OrderNumber, e.Counter, e.Count, e.Message);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// The time is the caller's value and is passed on as it is, not taken from the clock at
        /// the moment of delivery.
        /// </summary>
        public void PublishConnectionPing(string machineName, DateTime time) {
            ConnectionPingEventArgs eventArgs = new ConnectionPingEventArgs() {
                MachineName = machineName,
                Time = time
            };

            OnConnectionPing?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// A client that has gone away causes an exception here, which is swallowed, so this ping
        /// gives the publisher no direct sign that delivery failed.
        /// </summary>
        public void ConnectionPingHandler(object sender, ConnectionPingEventArgs e) {
            try {
                callback.ConnectionPing(e.MachineName, e.Time);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// Carries no data, so EventArgs.Empty is used instead of a new args object, and clients
        /// learn only that the device set changed.
        /// </summary>
        public void PublishAttachedDevicesChanged() {
            EventArgs eventArgs = EventArgs.Empty;

            OnAttachedDevicesChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Ignores the event args, since the client callback takes no parameters.
        /// </summary>
        public void AttachedDevicesChangedHandler(object sender, EventArgs e) {
            try {
                callback.AttachedDevicesChanged();
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// The name and Uri of the endpoint being shut down are passed to clients unchanged; a null
        /// Uri is passed on as null.
        /// </summary>
        public void PublishEndpointShutdown(string endpointName, Uri endpointUri) {
            EndpointShutdownEventArgs eventArgs = new EndpointShutdownEventArgs() {
                EndpointName = endpointName,
                EndpointUri = endpointUri
            };

            OnEndpointShutdown?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Sessions that are closing at the same time may fail here; that failure is swallowed like
        /// any other.
        /// </summary>
        public void EndpointShutdownHandler(object sender, EndpointShutdownEventArgs e) {
            try {
                callback.EndpointShutdown(e.EndpointName, e.EndpointUri);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// The passed flag and message reach clients exactly as the caller supplied them.
        /// </summary>
        public void PublishRemoteConnectionsTestCompleted(string machineName, bool passed, string message) {
            RemoteConnectionsTestCompletedEventArgs eventArgs = new RemoteConnectionsTestCompletedEventArgs() {
                MachineName = machineName,
                Passed = passed,
                Message = message
            };

            OnRemoteConnectionsTestCompleted?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Forwards the test result to this session's client only; the static event fans it out to
        /// the other sessions.
        /// </summary>
        public void RemoteConnectionsTestCompletedHandler(object sender, RemoteConnectionsTestCompletedEventArgs e) {
            try {
                callback.RemoteConnectionsTestCompleted(e.MachineName, e.Passed, e.Message);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// Sends only the machine name and order number; clients have to fetch the refreshed order
        /// content themselves.
        /// </summary>
        public void PublishServiceOrderRefreshed(string machineName, string orderNumber) {
            ServiceOrderRefreshedEventArgs eventArgs = new ServiceOrderRefreshedEventArgs() {
                MachineName = machineName,
                OrderNumber = orderNumber
            };

            OnServiceOrderRefreshed?.Invoke(this, eventArgs);
        }

        public void ServiceOrderRefreshedHandler(object sender, ServiceOrderRefreshedEventArgs e) {
            try {
                // This OnServiceOrderRefreshed is the client callback contract's method, not the
                // static event of the same name on this class.
                callback.OnServiceOrderRefreshed(e.MachineName, e.OrderNumber);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// The machine parameter fills MachineName; version and path are kept as strings with no
        /// parsing.
        /// </summary>
        public void PublishWindowsServiceUpgradeAvailable(string machine, string version, string path) {
            WindowsServiceUpgradeAvailableEventArgs eventArgs = new WindowsServiceUpgradeAvailableEventArgs() {
                MachineName = machine,
                Version = version,
                Path = path
            };

            OnWindowsServiceUpgradeAvailable?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Passes the version and path strings to the client as given, in the order machine,
        /// version, path.
        /// </summary>
        public void WindowsServiceUpgradeAvailableHandler(object sender, WindowsServiceUpgradeAvailableEventArgs e) {
            try {
                callback.WindowsServiceUpgradeAvailable(e.MachineName, e.Version, e.Path);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// Unlike the other publishers, the order number here is an int, and iService and
        /// iPriceRegion are copied as they stand.
        /// </summary>
        public void PublishUserLogin(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time) {
            UserLoginEventArgs eventArgs = new UserLoginEventArgs() {
                iService = iService,
                iPriceRegion = iPriceRegion,
                OrderNumber = orderNumber,
                UserName = userName,
                MachineName = machineName,
                LoginDate = time
            };

            OnUserLogin?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Sends all six login fields; LoginDate carries the time parameter given to the publisher.
        /// </summary>
        public void UserLoginHandler(object sender, UserLoginEventArgs e) {
            try {
                callback.UserLogin(e.iService, e.iPriceRegion, e.OrderNumber, e.UserName, e.MachineName, e.LoginDate);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }

        /// <summary>
        /// Logout reuses the login args type, so the logout time is stored in LoginDate.
        /// </summary>
        public void PublishUserLogout(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time) {
            UserLoginEventArgs eventArgs = new UserLoginEventArgs() {
                iService = iService,
                iPriceRegion = iPriceRegion,
                OrderNumber = orderNumber,
                UserName = userName,
                MachineName = machineName,
                LoginDate = time
            };

            OnUserLogout?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Calls the client's logout callback with the same six fields as login; only the callback
        /// method tells the client which of the two happened.
        /// </summary>
        public void UserLogoutHandler(object sender, UserLoginEventArgs e) {
            try {
                callback.UserLogout(e.iService, e.iPriceRegion, e.OrderNumber, e.UserName, e.MachineName, e.LoginDate);
            } catch {
                //will throw an exception if the client disconnects unexpectedly
            }
        }
        #endregion
    }
}
