/*
 * Each instance represents one machine that hosts the document service, and it doubles as a
 * bindable, comparable view model for that machine. It caches the machine's installed
 * subscriptions, its purchased but uninstalled orders and its hosted drives. Nearly every
 * operation opens a TCP document-service client for MachineName on the shared document-services
 * port, makes one call and closes the client in a finally block through DisconnectClient. Failures
 * mostly become empty results, false or a stored LastException. The Async methods move blocking
 * calls onto the thread pool with TaskEx.Run, so some collection updates and property-change
 * events happen off the calling thread, while license and purchased-order checks go through the
 * static welderiaWCFServiceClient instead of the machine's own service.
 */
namespace obdaLor.Models {
    using obdaLor.Model.Common;
    using obdaLor.Model.Common.Enums;
    using obdaLor.Model.DataAccess;
    using obdaLor.Model.welderiaWCFService;
    using obdaLor.Model.welderiaWCFService.Client;
    using obdaLor.Model.HostService;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.Sockets;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Input;

    /// <summary>
    /// Equality is by machine name only, compared case-insensitively under the current culture, so
    /// two instances for the same host are equal whatever their other state.
    /// </summary>
    public class welderiaEndpoint : INotifyPropertyChanged, IEquatable<welderiaEndpoint> {
        #region enums

        /// <summary>
        /// Chosen by the machineName constructor. A name matching this computer or "localhost"
        /// gives one of the two local kinds, any other name gives RemoteEndpoint, and the
        /// parameterless constructor leaves Empty. The value is copied onto every subscription
        /// built in this class.
        /// </summary>
        public enum HostType {
            Empty = 0,
            LocalEndpoint = 1,
            LocalWindowsServiceEndpoint = 2,
            RemoteEndpoint = 3,
        }

        /// <summary>
        /// Only Connected makes IsConnected true; assigning any other value to ConnectionState
        /// turns IsConnected false.
        /// </summary>
        public enum eConnectionState {
            Empty = 0,
            Connecting = 1,
            ConnectionFailed =2,
            Connected = 3,
            Disconnected = 4
        }

        /// <summary>
        /// Within this class only VerifyingLicense, RefreshingPurchasedUninstalledPriceGuides and
        /// Empty are ever assigned to State.
        /// </summary>
        public enum eState {
            Empty = 0,
            RefreshingServiceSettings = 1,
            RefreshingPriceGuides = 2,
            RefreshingPurchasedUninstalledPriceGuides = 3,
            VerifyingLicense = 4,
            RegisteringMachineID = 5,
            InstallingDataCore = 6,
            IsProcessMode = 7,
            IsRequestMode = 8
        }

        #endregion

        #region public fields

        /// <summary>
        /// Static and mutable, so a change affects every endpoint at once; every service call in
        /// this class connects on this port.
        /// </summary>
        public static int WindowsServiceDocumentServicesPort = 9500;
        public static int WindowsServiceSettingsServicesPort = 9501;
        public static int WindowsServiceNotificationsServicesPort = 9502;

        public CancellationToken CancellationTokenAsync;
        /// <summary>
        /// Disconnect cancels this source, and a cancelled source stays cancelled, so any token
        /// taken from it afterwards is already cancelled.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();

        #endregion

        #region private fields

        private Language _eLanguage;
        private HostType _eHostType;
        private string _Description;
        private string _MachineName;
        private eState _state;
        private eConnectionState _ConnectionState;
        private bool _IsConnected;
        /// <summary>
        /// Holds either text that parses as a GUID or an empty string, as enforced by the License
        /// setter; it starts as null until License is first set.
        /// </summary>
        private string _license;
        private bool _autoRunUpdate;
        private bool _remoteClientsCanRunUpdate;
        private bool _remoteClientsNotifiedOfUpdates;
        //data structs
        private string _proxyAddress = string.Empty;
        private bool _useProxyAuthorization;
        private string _proxyUrl = string.Empty;
        private int _proxyPort;
        private string _proxyUserName = string.Empty;
        private string _proxyPassword = string.Empty;
        /// <summary>
        /// Replaced wholesale by the constructors and LoadPriceGuidesAsync; the other methods edit
        /// the existing instance in place.
        /// </summary>
        private welderiaSubscriptions _installedSubscriptions = new welderiaSubscriptions();
        private PurchasedOrdersCollection _purchasedServiceOrders = new PurchasedOrdersCollection();
        /// <summary>
        /// Declared as the sortable type but created as an ExObservableCollection, which therefore
        /// derives from it. GetLocalDrivesAsync refills this instance in place rather than
        /// replacing it.
        /// </summary>
        private SortableObservableCollection<DriveInfoContract> _serviceHostedLocalDrives = new ExObservableCollection<DriveInfoContract>();
        private string _notificationMessage;
        private bool _isServicesHeaderVisible;
        private string _servicesDropDownMessage;
        private bool _isPriceGuidesToInstall;
        private bool _isProxyValid;
        private string _proxySettingsMessage;
        private bool _isProxySettingsMessageVisible;
        private DateTime _lastConnectionPing;

        #endregion

        #region data props

        /// <summary>
        /// Written on failure by SubscriptionContracts and PingMachine. Only PingMachine clears it
        /// beforehand, so after other calls it can still hold an older error. Setting it raises no
        /// PropertyChanged.
        /// </summary>
        public Exception LastException { get; set; }

        #endregion

        /// <summary>
        /// Call this method when you want to notify the UI bound to this object's property of a property change
        /// </summary>
        /// <param name="propertyName"></param>
        public void RaisePropertyChanged(string propertyName) {
            // Several callers invoke this from thread-pool work, for example GetLocalDrivesAsync
            // and the State reset inside InitPurchasedOrdersAsync, so subscribers may run off the
            // UI thread.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region public props

        public Language eLanguage {
            get {
                return this._eLanguage;
            }
            set {
                // Like most setters here, it returns early when the value is unchanged, so
                // bindings receive PropertyChanged only for real changes.
                if (_eLanguage == value) return;
                _eLanguage = value;
                RaisePropertyChanged("eLanguage");
            }
        }

        public HostType eHostType {
            get {
                return this._eHostType;
            }
            set {
                if (_eHostType == value) return;
                _eHostType = value;
                RaisePropertyChanged("eHostType");
            }
        }

        public string Description {
            get {
                return this._Description;
            }
            set {
                if (_Description == value) return;
                _Description = value;
                RaisePropertyChanged("Description");
            }
        }

        public string MachineName {
            get {
                return this._MachineName;
            }
            set {
                if (_MachineName == value) return;
                _MachineName = value;
                RaisePropertyChanged("MachineName");
            }
        }

        public eState State {
            get {
                return this._state;
            }
            set {
                if (_state == value) return;
                _state = value;
                RaisePropertyChanged("State");
            }
        }

        public eConnectionState ConnectionState {
            get {
                return this._ConnectionState;
            }
            set {
                if (_ConnectionState == value) return;
                _ConnectionState = value;
                RaisePropertyChanged("ConnectionState");
                // IsConnected is derived after the ConnectionState event, so listeners see
                // ConnectionState first. Going from Connecting to Connected raises both events,
                // while Connecting to ConnectionFailed raises only ConnectionState because
                // IsConnected is already false.
                IsConnected = _ConnectionState == eConnectionState.Connected;
            }
        }

        public bool IsConnected {
            get {
                return this._IsConnected;
            }
            set {
                if (_IsConnected == value) return;
                _IsConnected = value;
                RaisePropertyChanged("IsConnected");
            }
        }

        public string License {
            get {
                return this._license;
            }
            set {
                // The guard compares the raw input with the stored value, so a rejected value
                // never matches it. Setting "abc" stores an empty string and raises the event, and
                // setting "abc" again does the same, while setting an empty string over an empty
                // one does nothing.
                if (_license == value) return;
                Guid gId;
                // Only text that Guid.TryParse accepts is stored as given. Anything else, such as
                // "abc" or null after a license was set, is stored as an empty string, and an
                // empty license makes InitPurchasedOrdersAsync return false without contacting the
                // service.
                if (Guid.TryParse(value, out gId)) {
                    _license = value;
                    RaisePropertyChanged("License");
                    return;
                }
                _license= string.Empty;
                RaisePropertyChanged("License");
            }
        }

        public bool AutoRunUpdate {
            get {
                return _autoRunUpdate;
            }
            set {
                if (_autoRunUpdate == value) return;
                _autoRunUpdate = value;
                RaisePropertyChanged("AutoRunUpdate");
            }
        }

        public bool RemoteClientsCanRunUpdate {
            get {
                return _remoteClientsCanRunUpdate;
            }
            set {
                if (_remoteClientsCanRunUpdate == value) return;
                _remoteClientsCanRunUpdate = value;
                RaisePropertyChanged("RemoteClientsCanRunUpdate");
            }
        }

        public bool RemoteClientsNotifiedOfUpdates
        {
            get
            {
                return _remoteClientsNotifiedOfUpdates;
            }
            set
            {
                if (_remoteClientsNotifiedOfUpdates == value) return;
                _remoteClientsNotifiedOfUpdates = value;
                RaisePropertyChanged("RemoteClientsNotifiedOfUpdates");
            }
        }

        public string ProxyAddress {
            get {
                return _proxyAddress;
            }
            set {
                if (_proxyAddress == value) return;
                _proxyAddress = value;
                RaisePropertyChanged("ProxyAddress");
            }
        }

        public bool UseProxyAuthorization {
            get {
                return _useProxyAuthorization;
            }
            set {
                if (_useProxyAuthorization == value) return;
                _useProxyAuthorization = value;
                RaisePropertyChanged("UseProxyAuthorization");
            }
        }

        public string ProxyUrl {
            get {
                return _proxyUrl;
            }
            set {
                if (_proxyUrl == value) return;
                _proxyUrl = value;
                RaisePropertyChanged("ProxyUrl");
            }
        }

        public int ProxyPort {
            get {
                return _proxyPort;
            }
            set {
                if (_proxyPort == value) return;
                _proxyPort = value;
                RaisePropertyChanged("ProxyPort");
            }
        }

        public string ProxyUserName {
            get {
                return _proxyUserName;
            }
            set {
                if (_proxyUserName == value) return;
                _proxyUserName = value;
                RaisePropertyChanged("ProxyUserName");
            }
        }

        public string ProxyPassword {
            get {
                return _proxyPassword;
            }
            set {
                if (_proxyPassword == value) return;
                _proxyPassword = value;
                RaisePropertyChanged("ProxyPassword");
            }
        }

        public welderiaSubscriptions InstalledSubscriptions {
            get {
                return _installedSubscriptions;
            }
            set {
                // The collection setters have no equality guard and always raise the event. The
                // handlers attached in the constructor stay on the old instance when a new
                // collection is assigned here.
                _installedSubscriptions = value;
                RaisePropertyChanged("InstalledSubscriptions");
            }
        }

        public PurchasedOrdersCollection PurchasedServiceOrders {
            get {
                return _purchasedServiceOrders;
            }
            set {
                _purchasedServiceOrders = value;
                RaisePropertyChanged("PurchasedServiceOrders");
            }
        }

        public SortableObservableCollection<DriveInfoContract> ServiceHostedLocalDrives {
            get {
                return _serviceHostedLocalDrives;
            }
            set {
                _serviceHostedLocalDrives = value;
                RaisePropertyChanged("ServiceHostedLocalDrives");
            }
        }

        public string NotificationMessage {
            get {
                return _notificationMessage;
            }
            set {
                if (_notificationMessage == value) return;
                _notificationMessage = value;
                RaisePropertyChanged("NotificationMessage");
            }
        }

        public bool IsServicesHeaderVisible {
            get {
                return _isServicesHeaderVisible;
            }
            set {
                if (_isServicesHeaderVisible == value) return;
                _isServicesHeaderVisible = value;
                RaisePropertyChanged("IsServicesHeaderVisible");
            }
        }

        public string ServicesDropDownMessage {
            get {
                return _servicesDropDownMessage;
            }
            set {
                if (_servicesDropDownMessage == value) return;
                _servicesDropDownMessage = value;
                RaisePropertyChanged("ServicesDropDownMessage");
            }
        }

        public bool IsPriceGuidesToInstall {
            get {
                return _isPriceGuidesToInstall;
            }
            set {
                if (_isPriceGuidesToInstall == value) return;
                _isPriceGuidesToInstall = value;
                RaisePropertyChanged("IsPriceGuidesToInstall");
            }
        }

        public bool IsProxyValid {
            get {
                return _isProxyValid;
            }
            set {
                if (_isProxyValid == value) return;
                _isProxyValid = value;
                RaisePropertyChanged("IsProxyValid");
            }
        }

        public string ProxySettingsMessage {
            get {
                return _proxySettingsMessage;
            }
            set {
                if (_proxySettingsMessage == value) return;
                _proxySettingsMessage = value;
                RaisePropertyChanged("ProxySettingsMessage");
                // Visibility follows the message: non-empty shows it and empty hides it. The
                // constructor assigns an empty string, which passes the guard because the field
                // starts null, and visibility stays false.
                IsProxySettingsMessageVisible = value.Length > 0;
            }
        }

        public bool IsProxySettingsMessageVisible {
            get {
                return _isProxySettingsMessageVisible;
            }
            set {
                if (_isProxySettingsMessageVisible == value) return;
                _isProxySettingsMessageVisible = value;
                RaisePropertyChanged("IsProxySettingsMessageVisible");
            }
        }

        public DateTime LastConnectionPing {
            get {
                return _lastConnectionPing;
            }
            set {
                if (_lastConnectionPing == value) return;
                _lastConnectionPing = value;
                RaisePropertyChanged("LastConnectionPing");
            }
        }

        #endregion

        /// <summary>
        /// Creates both collections, attaches their collection-changed handlers and takes the
        /// language from ResourceStrings. eHostType stays Empty and MachineName stays null until
        /// the other constructor or a caller sets them.
        /// </summary>
        public welderiaEndpoint() {
            eLanguage = ResourceStrings.eLanguage;
            InstalledSubscriptions = new welderiaSubscriptions();
            InstalledSubscriptions.CollectionChanged += InstalledSubscriptions_CollectionChanged;
            PurchasedServiceOrders = new PurchasedOrdersCollection();
            PurchasedServiceOrders.CollectionChanged += PurchasedServiceOrders_CollectionChanged;
            ProxySettingsMessage = string.Empty;
            eHostType = HostType.Empty;
        }

        public welderiaEndpoint(string machineName)
            : this() {
            MachineName = machineName;
            Description = MachineName;
            // Replaces the collection made by the parameterless constructor, so the new instance
            // has no InstalledSubscriptions_CollectionChanged handler attached.
            InstalledSubscriptions = new welderiaSubscriptions();
            bool localEndpoint = false;
            if (string.Equals(Helpers.NetworkBrowser.FullComputerName(), machineName, StringComparison.CurrentCultureIgnoreCase)) localEndpoint = true;
            else if (string.Equals(machineName, "localhost", StringComparison.CurrentCultureIgnoreCase)) localEndpoint = true;
            if (localEndpoint) {
                // For a local name, the kind depends on Helpers.IstelroLorRunning at construction
                // time, and this is not checked again later.
                eHostType = Helpers.IstelroLorRunning ? HostType.LocalWindowsServiceEndpoint : HostType.LocalEndpoint;
                return;
            }
            eHostType = HostType.RemoteEndpoint;
        }

        private void PurchasedServiceOrders_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
        }

        private void InstalledSubscriptions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {

        }

        /// <summary>
        /// Any exception from the remote call yields an empty string, so an empty result covers
        /// both a failed call and no license.
        /// </summary>
        string GetLicenseFromMachineID(string machineId) {
            try {
                return welderiaWCFServiceClient.GetLicenseFromMachineID(machineId);
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs the blocking SubscriptionContracts on the thread pool; the task never ends in an
        /// exception because that method catches everything.
        /// </summary>
        private async Task<List<SubscriptionContract>> SubscriptionContractsAsync() {
            return await TaskEx.Run(new Func<List<SubscriptionContract>>(SubscriptionContracts));
        }

        /// <summary>
        /// Two nested tries separate failure to create the client from failure of the calls. Both
        /// record LastException and return an empty list, and once the client exists it is closed
        /// in either case.
        /// </summary>
        List<SubscriptionContract> SubscriptionContracts() {
            List<SubscriptionContract> contracts;
            try {
                IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
                try {
                    // LoadSubscriptions runs first and its result is not used. Subscriptions is
                    // read only after it returns, and a throw from LoadSubscriptions skips the
                    // listing.
                    client.LoadSubscriptions();
                    contracts = client.Subscriptions();
                }
                catch(Exception ex) {
                    LastException = ex;
                    contracts = new List<SubscriptionContract>();
                }
                finally {
                    welderiaEndpoint.DisconnectClient(client);
                }
            }
            catch(Exception ex) {
                LastException = ex;
                contracts = new List<SubscriptionContract>();
            }
            return contracts;
        }

        /// <summary>
        /// On any failure this returns a newly constructed SubscriptionContract rather than null,
        /// and it records no LastException.
        /// </summary>
        SubscriptionContract SubscriptionContract(int orderNum) {
            SubscriptionContract contract;
            try {
                IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
                try {
                    contract = client.SubscriptionContract(orderNum);
                } catch {
                    contract = new SubscriptionContract();
                } finally {
                    welderiaEndpoint.DisconnectClient(client);
                }
            } catch {
                contract = new SubscriptionContract();
            }
            return contract;
        }

        /// <summary>
        /// Rebuilds PurchasedServiceOrders from the license's unactivated orders that are not
        /// already installed on this endpoint. It returns true only when the license service
        /// answered the ping and the order query.
        /// </summary>
        private async Task<bool> InitPurchasedOrdersAsync(string license) {
            try {
                try {
                    PurchasedServiceOrders.Clear();
                } catch {
                    // If Clear throws, a fresh collection is assigned instead, and that collection
                    // has no PurchasedServiceOrders_CollectionChanged handler.
                    PurchasedServiceOrders = new PurchasedOrdersCollection();
                }
                State = eState.RefreshingPurchasedUninstalledPriceGuides;
                var initDelegate = (Func<bool>)delegate {
                    // An empty license, which the License setter stores for any non-GUID value,
                    // gives false with no network call.
                    if (license == string.Empty) return false;
                    try {
                        // A failed ping returns false before the order list is requested.
                        if (!welderiaWCFServiceClient.Ping()) return false;
                        List<ServiceOrder> unactivatedOrders = welderiaWCFServiceClient.UnactivatedOrders(license);
                        foreach (ServiceOrder order in unactivatedOrders) {
                            int idx = InstalledSubscriptions.FindSubscriptionIndex(order.iNumber);
                            // Orders already present as installed subscriptions are skipped. With
                            // installed orders 101 and 102 and unactivated orders 102 and 103,
                            // only 103 is added. The adds run on the thread-pool thread.
                            if (idx <= -1) PurchasedServiceOrders.Add(new PurchasedOrdersCollectionItem { Order = order, eLanguage = eLanguage });
                        }
                        return true;
                    } catch (Exception) {
                        return false;
                    } finally {
                        // Resets State on the worker thread once the service work in the try ends,
                        // whether it returned or threw.
                        State = eState.Empty;
                    }
                };
                bool result = await TaskEx.Run(initDelegate);
                return result;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// The client is created before the try, so a failure to create it reaches the caller. A
        /// failed call returns an empty array, not null.
        /// </summary>
        public byte[] GetPagePackageBytes(int orderNum, string page) {
            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
            try {
                return client.PackageRawBytes(orderNum, page);
            } catch {
                return new byte[0];
            } finally {
                DisconnectClient(client);
            }
        }

        /// <summary>
        /// Only moves GetUpdatePagePackageBytes onto the thread pool; a failure to create the
        /// client surfaces when the task is awaited.
        /// </summary>
        public async Task<byte[]> GetUpdatePagePackageBytesAsync(int orderNum, string section, string page) {
            var packageDelegate = (Func<byte[]>)delegate {
                return GetUpdatePagePackageBytes(orderNum, section, page);
            };
            return await TaskEx.Run(packageDelegate);
        }

        /// <summary>
        /// Follows the same pattern as GetPagePackageBytes but asks for the pending checklist
        /// package of a page within a section; an empty array means the call failed.
        /// </summary>
        public byte[] GetUpdatePagePackageBytes(int orderNum, string section, string page) {
            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
            try {
                return client.ChecklistPendingPagePackage(orderNum, section, page);
            } catch {
                return new byte[0];
            } finally {
                DisconnectClient(client);
            }
        }

        public async Task<welderiaSubscription> GetSubscriptionAsync(int orderNum) {
            var subscriptionDelegate = (Func<welderiaSubscription>)delegate {
                return GetSubscription(orderNum);
            };
            return await TaskEx.Run(subscriptionDelegate);
        }

        /// <summary>
        /// Builds a full welderiaSubscription from the host's contract. Any failure, including
        /// failure to create the client, returns a new empty welderiaSubscription with no
        /// LastException, and an OrderNumber of 0 returns one whose LastException is set.
        /// </summary>
        public welderiaSubscription GetSubscription(int orderNum) {
            try {
                IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
                try {
                    welderiaSubscription sub = new welderiaSubscription();
                    SubscriptionContract contract = client.SubscriptionContract(orderNum);
                    // An OrderNumber of 0 in the returned contract is treated as meaning the host
                    // has no such order.
                    if (contract.OrderNumber == 0) {
                        sub.LastException = new Exception("Failed to retrieve order.");
                        return sub;
                    }
                    // DatabasePath joins the URI's local path and the machine name, so
                    // C:\Data\a.db on SRV1 becomes "C:\Data\a.db @ SRV1". The Users list is copied
                    // into a new observable collection.
                    sub = new welderiaSubscription {
                        License = contract.License
                        , eService = contract.eService
                        , iService = (int)contract.eService
                        , eRegion = contract.eRegion
                        , OrderNumber = contract.OrderNumber
                        , MaxUsers = contract.MaxUsers
                        , Uri = contract.Uri
                        , UserCount = contract.UserCount
                        , LastUpdate = contract.LastUpdate
                        , LastUpdateCheck = contract.LastUpdateCheck
                        , PageCount = contract.PageCount
                        , StartDate = contract.StartDate
                        , ExpiryDate = contract.ExpiryDate
                        , Status = contract.Status
                        , Users = new ExObservableCollection<string>(contract.Users)
                        , ServiceOrder = contract.ServiceOrder
                        , Term = contract.Term
                        , DriveLetter = contract.DriveLetter
                        , DatabasePath = string.Format("{0} @ {1}", contract.Uri.LocalPath, MachineName)
                        , LastException = null
                        , IsServiceOrderRefreshed = contract.IsServiceOrderRefreshed
                        , eHostType = eHostType
                    };
                    // A refreshed service order leaves the subscription Idle with no message.
                    // Otherwise it is marked as not validated and shows two resource strings
                    // joined by a space.
                    if (contract.IsServiceOrderRefreshed) {
                        sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Idle;
                        sub.StatusMessage = string.Empty;
                    }
                    else {
                        sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.CheckedServiceOrderNotValidated;
                        sub.StatusMessage = string.Concat(Utils.GetResourceString(291), " ", Utils.GetResourceString(446));
                    }
                    return sub;
                } catch {
                    return new welderiaSubscription();
                } finally {
                    DisconnectClient(client);
                }
            } catch {
                return new welderiaSubscription();
            }
        }

        /// <summary>
        /// Only moves welderiaSubscriptions() onto the thread pool; the wrapped method already
        /// turns every failure into an empty collection.
        /// </summary>
        public async Task<welderiaSubscriptions> welderiaSubscriptionsAsync() {
            var contractsDelegate = (Func<welderiaSubscriptions>)delegate {
                return welderiaSubscriptions();
            };
            return await TaskEx.Run(contractsDelegate);
        }

        /// <summary>
        /// Lists the host's subscriptions as a new collection owned by this endpoint and leaves
        /// InstalledSubscriptions untouched. Unlike GetSubscription, it leaves iService,
        /// DatabasePath, IsServiceOrderRefreshed and PriceUpdateState unset and copies the
        /// contract's LastException.
        /// </summary>
        public welderiaSubscriptions welderiaSubscriptions() {
            try {
                IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
                try {
                    welderiaSubscriptions list = new welderiaSubscriptions(this);
                    List<SubscriptionContract> contracts = client.Subscriptions();

                    foreach (SubscriptionContract contract in contracts) {
                        // A null user list is replaced on the contract itself, so the collection
                        // copy below always receives a list.
                        if (contract.Users == null) contract.Users = new List<string>();
                        var subscription = new welderiaSubscription {
                            License = contract.License
                            , eService = contract.eService
                            , eRegion = contract.eRegion
                            , OrderNumber = contract.OrderNumber
                            , MaxUsers = contract.MaxUsers
                            , Uri = contract.Uri
                            , UserCount = contract.UserCount
                            , LastUpdate = contract.LastUpdate
                            , LastUpdateCheck = contract.LastUpdateCheck
                            , PageCount = contract.PageCount
                            , StartDate = contract.StartDate
                            , ExpiryDate = contract.ExpiryDate
                            , Status = contract.Status
                            , Users = new ExObservableCollection<string>(contract.Users)
                            , ServiceOrder = contract.ServiceOrder
                            , Term = contract.Term
                            , DriveLetter = contract.DriveLetter
                            , LastException = contract.LastException
                            , eHostType = eHostType
                        };
                        if (contract.IsServiceOrderRefreshed) {
                            subscription.StatusMessage = string.Empty;
                        } else {
                            subscription.StatusMessage = string.Concat(Utils.GetResourceString(291), " ", Utils.GetResourceString(446));
                        }
                        list.Add(subscription);
                    }
                    return list;
                } catch {
                    // A failure partway through the loop discards the subscriptions built so far
                    // and returns an empty collection, not a partial one.
                    return new welderiaSubscriptions(this);
                } finally {
                    DisconnectClient(client);
                }
            }
            catch {
                return new welderiaSubscriptions(this);
            }
        }

        /// <summary>
        /// Unlike most methods here it has no catch, so an error from creating the client or from
        /// the Drives call ends the returned task with that exception.
        /// </summary>
        private async Task<bool> GetLocalDrivesAsync() {
            var drivesDelegate = (Func<bool>)delegate {
                IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
                try {
                    List<DriveInfoContract> drives = client.Drives();
                    // The list is cleared only after Drives returns, so a failed call leaves the
                    // previous list in place.
                    ServiceHostedLocalDrives.Clear();
                    foreach (DriveInfoContract drive in drives) {
                        // Drives whose volume label contains RECOVERY in any letter case, such as
                        // "Recovery", are left out, while a drive labelled "DATA" is kept.
                        if (!drive.VolumeLabel.ToUpper().Contains("RECOVERY")) ServiceHostedLocalDrives.Add(drive);
                    }
                    return true;
                } finally {
                    DisconnectClient(client);
                    // Raised on the worker thread even when the call fails, so bindings re-read
                    // the list in every case.
                    RaisePropertyChanged("ServiceHostedLocalDrives");
                }
            };
            return await TaskEx.Run(drivesDelegate);
        }

        /// <summary>
        /// Returns true when the license service answers the ping and ValidateLicence accepts the
        /// license. It returns false on a failed ping or on any exception, and State shows
        /// VerifyingLicense while the check runs.
        /// </summary>
        private async Task<bool> LicenseExistsAsync(string license) {
            // Starts true, but every path overwrites it: the delegate sets it from the ping or
            // from validation, and the catch sets false.
            bool success = true;
            Action validateLicenseDelegate = delegate {
                if (!welderiaWCFServiceClient.Ping()) {
                    success = false;
                    return;
                }
                success = welderiaWCFServiceClient.ValidateLicence(license);
            };
            try {
                State = eState.VerifyingLicense;
                await TaskEx.Run(validateLicenseDelegate);
                State = eState.Empty;
            } catch {
                success = false;
            }
            return success;
        }

        public bool Equals(welderiaEndpoint other) {
            return string.Equals(MachineName, other.MachineName, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Takes object so any client can be passed. Only ICommunicationObject instances in the
        /// Opened state are closed; null, other types and channels in any other state are left as
        /// they are, and errors from Close are swallowed.
        /// </summary>
        public static void DisconnectClient(object client) {
            try {
                if (client == null) return;
                if (!(client is ICommunicationObject)) return;
                ICommunicationObject comClient = client as ICommunicationObject;
                if (comClient.State == CommunicationState.Opened) comClient.Close();
            }
            catch { }
        }

        /// <summary>
        /// The lookup uses a probe subscription with only OrderNumber set. It finds an entry only
        /// if welderiaSubscription equality matches on OrderNumber. When no entry matches, no
        /// service call is made.
        /// </summary>
        public async Task RefreshSubscriptionAsync(int orderNumber) {
            Action refreshValuesDelegate = delegate {
                int idx = InstalledSubscriptions.IndexOf(new welderiaSubscription { OrderNumber = orderNumber });
                if (idx == -1) return;
                IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
                // Any error from the call or the update below is swallowed, and changes already
                // made to the cached subscription remain.
                try {
                    SubscriptionContract contract = client.SubscriptionContract(orderNumber);
                    // A null contract leaves the cached subscription untouched.
                    if (contract == null) return;
                    welderiaSubscription subscription = InstalledSubscriptions[idx];
                    // The user list is rebuilt from the contract with duplicates dropped, so users
                    // "a", "b" and "a" give a list of two and a UserCount of 2.
                    if (subscription.Users == null) subscription.Users = new ExObservableCollection<string>();
                    else subscription.Users.Clear();
                    List<string> contractUsers = contract.Users;
                    foreach(var newUserInfo in contractUsers) {
                        if(!subscription.Users.Contains(newUserInfo)) subscription.Users.Add(newUserInfo);
                    }
                    subscription.UserCount = subscription.Users.Count;
                    subscription.PageCount = contract.PageCount;
                    subscription.LastUpdate = contract.LastUpdate;
                    subscription.LastUpdateCheck = contract.LastUpdateCheck;
                    if (contract.IsServiceOrderRefreshed) {
                        subscription.StatusMessage = string.Empty;
                    } else {
                        subscription.StatusMessage = string.Concat(Utils.GetResourceString(291), " ", Utils.GetResourceString(446));
                    }
                }
                catch {
                }
                finally {
                    DisconnectClient(client);
                }
            };
            await TaskEx.Run(refreshValuesDelegate);
        }

        /// <summary>
        /// Fetches the contract on the thread pool and then builds and adds the subscription on the
        /// awaiting context. A failed fetch adds nothing, an exception from Add is swallowed, and
        /// the caller gets no result either way.
        /// </summary>
        public async Task AddSubscriptionDataContractAsync(int orderNumber, string path, string driveLetter) {
            Func<SubscriptionContract> subscriptionContractDelegate = delegate {
                IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
                try {
                    return client.SubscriptionContract(orderNumber);
                }
                catch {
                    return null;
                }
                finally {
                    DisconnectClient(client);
                }
            };
            SubscriptionContract contract = await TaskEx.Run(subscriptionContractDelegate);
            if (contract == null) return;
            welderiaSubscription subscription = new welderiaSubscription {
                License = contract.License
                , eService = contract.eService
                , iService = (int)contract.eService
                , eRegion = contract.eRegion
                , OrderNumber = contract.OrderNumber
                , MaxUsers = contract.MaxUsers
                , DatabasePath = path
                , LastUpdate = contract.LastUpdate
                , LastUpdateCheck = contract.LastUpdateCheck
                , PageCount = contract.PageCount
                , StartDate = contract.StartDate
                , ExpiryDate = contract.ExpiryDate
                , Status = contract.Status
                , ServiceOrder = contract.ServiceOrder
                , Term = contract.Term
                #pragma warning disable 612,618
                , eLanguage = eLanguage
                #pragma warning restore 612,618
                , DriveLetter = driveLetter
                , eHostType = eHostType
            };
            subscription.LastUpdate = contract.LastUpdate;
            subscription.LastUpdateCheck = contract.LastUpdateCheck;
            subscription.PageCount = contract.PageCount;
            try {
                InstalledSubscriptions.Add(subscription);
            } catch { }
        }

        /// <summary>
        /// Builds a subscription from a locally installed DataCore and its order, adds it to
        /// InstalledSubscriptions and returns it, or returns null if Add throws.
        /// </summary>
        public welderiaSubscription AddSubscriptionDataCore(DataCore dataCore, ServiceOrder order) {
            // Status is the name of the WinSub.Status member matching the order's iStatus; a value
            // with no named member yields its digits instead.
            welderiaSubscription subscription = new welderiaSubscription {
                DatabasePath = dataCore.Database.DatabaseEngine.DatabasePath
                , DriveLetter = dataCore.Database.DatabaseEngine.DriveLetter
                , eLanguage = eLanguage
                , eRegion = dataCore.ePriceRegion
                , eService = dataCore.eService
                , ExpiryDate = dataCore.OrderStartDate
                , iService = (int)dataCore.eService
                , LastUpdate = dataCore.LastUpdate
                , LastUpdateCheck = dataCore.LastUpdateCheck
                , License = dataCore.License
                , MaxUsers = dataCore.MaxUsers
                , OrderNumber = dataCore.OrderNum
                , PageCount = dataCore.PageCount
                , ServiceOrder = order
                , StartDate = dataCore.OrderStartDate
                , Status = ((WinSub.Status)order.iStatus).ToString()
                , Term = dataCore.Term
                , eHostType = eHostType
            };
            try {
                InstalledSubscriptions.Add(subscription);
                return subscription;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Asks the host's document service to answer a ping. LastException is cleared first, so
        /// after a false result it holds the cause, or stays null when the host itself answered
        /// false.
        /// </summary>
        public async Task<bool> PingMachine() {
            var pingDelegate = (Func<bool>)delegate {
                IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
                try {
                    return client.PingHost();
                } catch (Exception ex) {
                    LastException = ex;
                    return false;
                } finally {
                    DisconnectClient(client);
                }
            };
            try {
                LastException = null;
                return await TaskEx.Run(pingDelegate);
            }
            catch (Exception ex) {
                LastException = ex;
                return false;
            }
        }

        /// <summary>
        /// Asks the host to check its remote connections and passes its own machine name. Request
        /// errors are swallowed, but a failure to create the client reaches the caller.
        /// </summary>
        public void CheckServiceConnections() {
            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
            try {
                client.RequestCheckRemoteConnections(MachineName);
            } catch {
            } finally {
                welderiaEndpoint.DisconnectClient(client);
            }
        }

        /// <summary>
        /// An empty name marks the endpoint as already disconnected, so a second call does not
        /// cancel again. MachineName is cleared before cancelling, so token callbacks, which run
        /// during Cancel, already see it empty.
        /// </summary>
        public void Disconnect() {
            if (MachineName == string.Empty) return;
            MachineName = string.Empty;
            CancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Awaits GetLocalDrivesAsync and rethrows its exceptions unchanged, keeping the original
        /// stack trace.
        /// </summary>
        public async Task<bool> GetLocalDrives() {
            bool success;
            try {
                success = await GetLocalDrivesAsync();
            } catch (Exception) {
                throw;
            }
            return success;
        }

        /// <summary>
        /// Replaces InstalledSubscriptions with the host's subscriptions and gives each one this
        /// endpoint's language, showing the AppStarting cursor while it works.
        /// </summary>
        public async Task<bool> LoadPriceGuidesAsync() {
            bool success;
            try {
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.AppStarting;
                // SubscriptionContractsAsync swallows host errors, so an unreachable host still
                // gives true with an empty collection and the error in LastException.
                List<SubscriptionContract> contracts = await SubscriptionContractsAsync();
                // The new collection has no InstalledSubscriptions_CollectionChanged handler
                // attached.
                InstalledSubscriptions = new welderiaSubscriptions(this);
                foreach (SubscriptionContract subscriptionContract in contracts) InstalledSubscriptions.AddSubscription(subscriptionContract);
                foreach (welderiaSubscription subscription in InstalledSubscriptions) subscription.eLanguage = eLanguage;
                Mouse.OverrideCursor = null;
                success = true;
            } catch (Exception ex) {
                LastException = ex;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Passes the current License, so an unset or non-GUID license returns false straight away.
        /// </summary>
        public async Task<bool> LoadPurchasedPriceGuidesAsync() {
            try {
                bool success = await InitPurchasedOrdersAsync(License);
                return success;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Checks the current License; the catch here ensures the returned task never ends in an
        /// exception.
        /// </summary>
        public async Task<bool> LicenseExists() {
            try {
                bool success = await LicenseExistsAsync(License);
                return success;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// True only means the install request call returned without throwing. A failure to create
        /// the client reaches the caller instead of returning false.
        /// </summary>
        public bool InstallOrder(string rootPath, int orderNum, string fromMachine, string machineID, string license) {
            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
            try {
                client.RequestInstallOrder(rootPath, orderNum, fromMachine, machineID, license);
                return true;
            } catch {
                return false;
            } finally {
                DisconnectClient(client);
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it or see its exceptions; every failure is
        /// swallowed here. The client is created inside the try and is closed only after the
        /// request is sent. The request is sent even when no installed subscription has this order
        /// number.
        /// </summary>
        public async void RefreshSubscriptionServiceOrder(int orderNum) {
            IDocumentServicesContract client = null;
            try {
                client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
                // The index and the subscription are looked up separately by the same order
                // number, and the modified object is written back at that index.
                int index = InstalledSubscriptions.FindSubscriptionIndex(orderNum);
                if (index > -1) {
                    welderiaSubscription subscription = InstalledSubscriptions.FindSubscription(orderNum);
                    // The reset button is disabled and a busy message set on the cached
                    // subscription before the request is sent, so the UI shows the change first.
                    subscription.IsResetOrderButtonEnabled = false;
                    subscription.ResetOrderMessageContent = Utils.GetResourceString(426);
                    InstalledSubscriptions[index] = subscription;
                    var updateDelegate = (Action)delegate {
                        // Re-raises every property notification of the subscription from a worker
                        // thread before the delay below.
                        InstalledSubscriptions[index].RaiseNotifyPropertiesChangedEvents();
                    };
                    await TaskEx.Run(updateDelegate);
                    await TaskEx.Delay(500); //give property changed events a chance to update UI
                }
                // The refresh request passes this machine's name along with the order number.
                client.RequestRefreshServiceOrder(orderNum, MachineName);
            }
            catch {
            } finally {
                DisconnectClient(client);
            }
        }

        /// <summary>
        /// Asks the host whether a price update is available for the order. Request errors are
        /// swallowed, but a failure to create the client reaches the caller.
        /// </summary>
        public void CheckPriceUpdateAvailable(int orderNum) {
            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
            try {
                client.RequestCheckUpdate(orderNum, MachineName);
            }
            catch {
            }
            finally {
                DisconnectClient(client);
            }
        }

        /// <summary>
        /// Static form for callers that have only a machine name; it behaves the same way on the
        /// shared port.
        /// </summary>
        public static void CheckPriceUpdateAvailable(int orderNum, string machineName) {
            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(machineName, WindowsServiceDocumentServicesPort);
            try {
                client.RequestCheckUpdate(orderNum, machineName);
            }
            catch {
            }
            finally {
                DisconnectClient(client);
            }
        }

        /// <summary>
        /// Returns the order's pending checklist pages, or an empty list on any failure, including
        /// failure to create the client.
        /// </summary>
        public List<ChecklistPage> PriceUpdatePendingPages(int orderNum) {
            try {
                IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
                try {
                    return client.ChecklistPages(orderNum);
                }
                catch {
                    return new List<ChecklistPage>();
                } 
                finally {
                    DisconnectClient(client);
                }
            }
            catch {
                return new List<ChecklistPage>();
            }
            
        }

        /// <summary>
        /// Requests cancellation of the order's price update. Request errors are swallowed, and a
        /// failure to create the client reaches the caller.
        /// </summary>
        public void CancelPriceUpdate(int orderNum) {
            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
            try {
                client.RequestCancelUpdate(orderNum, MachineName);
            }
            catch {
            } finally {
                DisconnectClient(client);
            }
        }

        /// <summary>
        /// Requests that the host run the order's price update. The call's outcome is not reported,
        /// and only failure to create the client reaches the caller.
        /// </summary>
        public void RunPriceUpdate(int orderNum)
        {
            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(MachineName, WindowsServiceDocumentServicesPort);
            try {
                client.RequestRunUpdate(orderNum, MachineName);
            }
            catch { }
            finally {
                DisconnectClient(client);
            }
        }

        /// <summary>
        /// Static form of RunPriceUpdate for a given machine name, using the shared
        /// document-services port.
        /// </summary>
        public static void RunPriceUpdate(int orderNum, string machineName)
        {
            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(machineName, WindowsServiceDocumentServicesPort);
            try {
                client.RequestRunUpdate(orderNum, machineName);
            }
            catch { }
            finally {
                welderiaEndpoint.DisconnectClient(client);
            }
        }
    }
}
