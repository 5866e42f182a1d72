/*
 * Keeps a process-wide registry of DataCore objects, one per loaded service and price region, and
 * routes page, index, mailing, search and login requests to the core found by order number. Cores
 * are created from saved or discovered sources by InitDataCore. InitDataCore also asks the
 * welderia web service for the matching service order, validates it, and writes the result into
 * the core and into a parallel list of SubscriptionContract records. Update checks and runs are
 * sent over a TCP document-services client to this same computer. Many failures are caught here
 * and reported through static events, and the caller gets an empty result, false or null instead.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ServiceModel;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using static obdaLor.Model.Common.Helpers;
using obdaLor.Model.DataAccess;
using SqlCeData = obdaLor.Model.DataAccess.SqlCeData;
using obdaLor.Model.DataContract;
using obdaLor.Model.welderiaWCFService;
using obdaLor.Model.welderiaWCFService.Client;
using obdaLor.Model.RemoteFileManager;
using obdaLor.Models;

#endregion

namespace obdaLor.Model.HostService {
    /// <summary>
    /// All members are static, so every caller in the process shares the same core list, contract
    /// list, check lists and event subscribers.
    /// </summary>
    public class DocumentDataCores {
        #region Host Service Events

        /// <summary>
        /// Backing delegate for OnInternetException. Because it is static, a subscriber stays
        /// attached until it removes itself.
        /// </summary>
        private static InternetExceptionEventHandler _onInternetException;

        /// <summary>
        /// The explicit add and remove accessors combine handlers into the static field that
        /// RaiseOnInternetException invokes.
        /// </summary>
        public static event InternetExceptionEventHandler OnInternetException {
            add { _onInternetException += value; }
            remove { _onInternetException -= value; }
        }

        /// <summary>
        /// Raised by InitDataCores and InitDataCore when a database cannot be found or opened.
        /// </summary>
        private static DataExceptionEventHandler _onDataException;

        public static event DataExceptionEventHandler OnDataException {
            add { _onDataException += value; }
            remove { _onDataException -= value; }
        }

        /// <summary>
        /// Raised by Login, and only when the database returns a non-empty user ID.
        /// </summary>
        private static UserLoggedInEventHandler _onUserLoggedIn;

        public static event UserLoggedInEventHandler OnUserLoggedIn {
            add { _onUserLoggedIn += value; }
            remove { _onUserLoggedIn -= value; }
        }

        /// <summary>
        /// Raised by Ping, and only when DataCore.LoginPing returns true.
        /// </summary>
        private static UserPingedEventHandler _onUserPinged;

        public static event UserPingedEventHandler OnUserPinged {
            add { _onUserPinged += value; }
            remove { _onUserPinged -= value; }
        }

        /// <summary>
        /// Raised by Logout after the database logout call returns without throwing.
        /// </summary>
        private static UserLoggedOutEventHandler _onUserLoggedOut;

        public static event UserLoggedOutEventHandler OnUserLoggedOut {
            add { _onUserLoggedOut += value; }
            remove { _onUserLoggedOut -= value; }
        }

        /// <summary>
        /// Raised once at the end of InitDataCores, after every local source has been tried, even
        /// when none loaded.
        /// </summary>
        private static DocumentServicesEventHandler _onContentSourcesInitialized;

        public static event DocumentServicesEventHandler OnContentSourcesInitialized {
            add { _onContentSourcesInitialized += value; }
            remove { _onContentSourcesInitialized -= value; }
        }

        /// <summary>
        /// Raised by WriteServiceOrderToDatabaseAndValidate after a core has taken a service order.
        /// </summary>
        private static ServiceOrderRefreshedEventHandler _onServiceOrderRefreshed;

        public static event ServiceOrderRefreshedEventHandler OnServiceOrderRefreshed {
            add { _onServiceOrderRefreshed += value; }
            remove { _onServiceOrderRefreshed -= value; }
        }

        #endregion

        #region Events Initiating Methods

        /// <summary>
        /// The sender is null and the arguments are EventArgs.Empty because the event is static and
        /// carries no data. It fires only when at least one handler is attached.
        /// </summary>
        public static void RaiseContentInitializedEvent() {
            if (_onContentSourcesInitialized != null) {
                _onContentSourcesInitialized(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Copying the delegate to a local before the null check means a handler removed on another
        /// thread between the check and the call cannot cause a null invocation.
        /// </summary>
        public static void RaiseOnUserLoggedIn(LoginUserEventArgs args) {
            UserLoggedInEventHandler tmp = _onUserLoggedIn;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnUserLoggedOut(LoginUserEventArgs args) {
            UserLoggedOutEventHandler tmp = _onUserLoggedOut;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnUserPinged(LoginUserEventArgs args) {
            UserPingedEventHandler tmp = _onUserPinged;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnDataException(DataExceptionEventArgs args) {
            DataExceptionEventHandler tmp = _onDataException;
            if (tmp != null) {
                tmp(args);
            }
        }

        /// <summary>
        /// Handlers receive the bare exception. Page repair, archive download and machine ID
        /// registration report through this event.
        /// </summary>
        public static void RaiseOnInternetException(Exception exception) {
            InternetExceptionEventHandler tmp = _onInternetException;
            if (tmp != null) {
                tmp(exception);
            }
        }

        public static void RaiseOnServiceOrderRefreshed(ServiceOrderRefreshedEventArgs args) {
            ServiceOrderRefreshedEventHandler tmp = _onServiceOrderRefreshed;
            if (tmp != null) {
                tmp(args);
            }
        }

        #endregion

        #region Intialization

        /// <summary>
        /// Shared registry of loaded cores. Lookups scan in order and take the first match, so when
        /// two entries share an order number or a service and region pair, only the earlier one is
        /// reachable. InitDataCore adds a core only when no core for that service and region is
        /// present.
        /// </summary>
        private static List<DataCore> _dataCores = new List<DataCore>();

        /// <summary>
        /// Contracts mirror the cores. The lookups here build a probe that carries only OrderNumber
        /// and pass it to IndexOf.
        /// </summary>
        private static List<SubscriptionContract> _SubscriptionContracts = new List<SubscriptionContract>();
        /// <summary>
        /// FindCheckList matches entries by their DataCore's Database.OrderNum.
        /// </summary>
        private static List<CheckList> _checkLists = new List<CheckList>();

        /// <summary>
        /// Passed to the DataCore constructor in InitDataCore. Changing it affects only cores
        /// created afterwards.
        /// </summary>
        public static bool UseConnectionPooling = true;

        public static List<DataCore> DataCores {
            get { return _dataCores; }
            set { _dataCores = value; }
        }

        /// <summary>
        /// InitDataCores and LoadLocalDataCoreSources use this license for every core they create.
        /// When it is null or empty, InitDataCore leaves the new core's license as the constructor
        /// set it.
        /// </summary>
        public static string License { get; set; }

        public static List<SubscriptionContract> SubscriptionContracts {
            // Every read of this property refreshes each stored contract from its core before
            // returning the list. A method that touches SubscriptionContracts several times
            // repeats the whole refresh on each access.
            get {
                for (int i = 0; i < _SubscriptionContracts.Count; i++) {
                    _SubscriptionContracts[i] = RefreshSubscriptionContractFromDatabase(_SubscriptionContracts[i]);
                }
                return _SubscriptionContracts;
            }
            set { _SubscriptionContracts = value; }
        }

        /// <summary>
        /// Finds the stored contract with a probe carrying only the order number. Returns null when
        /// none matches; otherwise returns that contract refreshed from its core.
        /// </summary>
        public static SubscriptionContract RefreshSubscriptionContractFromDatabase(int iOrderNum) {
            SubscriptionContract findSub = new SubscriptionContract {
                OrderNumber = iOrderNum
            };
            int lIndex = _SubscriptionContracts.IndexOf(findSub);
            if (lIndex == -1) {
                return null;
            }
            return RefreshSubscriptionContractFromDatabase(_SubscriptionContracts[lIndex]);
        }

        /// <summary>
        /// Copies the core's current state onto the given contract in place and returns the same
        /// instance. A null contract returns null. A zero order number or a missing core throws
        /// inside the try. The catch stores the exception in LastException and returns the
        /// contract; fields assigned before the failure keep their new values.
        /// </summary>
        public static SubscriptionContract RefreshSubscriptionContractFromDatabase(SubscriptionContract sub) {
            try {
                if (sub == null) {
                    return null;
                }

                if (sub.OrderNumber == 0) {
                    throw new Exception(
                        "Failed to retrieve data core for subscription contract. Subscription contract order number is zero.");
                }
                DataCore dataCore = GetDataCore(sub.OrderNumber);
                if (dataCore == null) {
                    throw new Exception(
                        "Failed to retrieve data core for subscription contract. Data core returned was NULL.");
                }
                sub.eService = dataCore.eService;
                sub.eRegion = dataCore.ePriceRegion;
                sub.ExpiryDate = dataCore.OrderExpiryDate;
                sub.LastUpdate = dataCore.LastUpdate;
                sub.LastUpdateCheck = dataCore.LastUpdateCheck;
                sub.MaxUsers = dataCore.MaxUsers;
                sub.PageCount = dataCore.PageCount;
                sub.StartDate = dataCore.OrderStartDate;
                // Status is blanked on every refresh. InitDataCoreSubscriptions sets it to "Valid
                // Order", and contracts created in WriteServiceOrderToDatabaseAndValidate get the
                // order status name.
                sub.Status = "";
                sub.Term = dataCore.Term;
                // The Uri constructor throws on a relative database path, which sends the refresh
                // into the catch with LastException set.
                sub.Uri = new Uri(dataCore.Database.DatabaseEngine.DatabasePath);
                sub.UserCount = dataCore.UserCount;
                sub.Users = dataCore.Users.ToList();
                sub.IsServiceOrderRefreshed = dataCore.IsWebServiceRefreshed;
                sub.IsOrderValid = dataCore.IsOrderValid;

                return sub;
            }
            catch (Exception ex) {
                sub.LastException = ex;

                return sub;
            }
        }

        public static List<CheckList> CheckLists {
            get { return _checkLists; }
            set { _checkLists = value; }
        }

        /// <summary>
        /// Matches on the core's Database.OrderNum, the value InitDataCore sets only when it is
        /// given a positive order number.
        /// </summary>
        private static int DataCoreIndex(int orderNum) {
            for (int i = 0; i < _dataCores.Count; i++) {
                DataCore dataCore = _dataCores[i];
                if (dataCore.Database.OrderNum == orderNum) {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Matches the service and price region pair and returns the first hit, or -1.
        /// </summary>
        private static int DataCoreIndex(Service service, PriceRegion priceRegion) {
            for (int i = 0; i < _dataCores.Count; i++) {
                DataCore dataCore = _dataCores[i];
                if (dataCore.eService == service && dataCore.ePriceRegion == priceRegion) {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Checks only the in-memory list. The public overload below checks for the database on
        /// disk instead.
        /// </summary>
        private static bool DataCoreExists(int iOrderNum) {
            return GetDataCore(iOrderNum) != null;
        }

        /// <summary>
        /// Accepts any object and ignores anything that is not an ICommunicationObject. Only
        /// channels in the Opened state are closed, and any exception from Close is swallowed, so
        /// this method does not throw.
        /// </summary>
        public static void DisconnectClient(object client) {
            try {
                if (client == null || !(client is ICommunicationObject)) {
                    return;
                }
                var channel = client as ICommunicationObject;
                if (channel.State == CommunicationState.Opened) {
                    channel.Close();
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Asks the document-services endpoint on this same computer to check for updates to one
        /// order, passing this computer's name as the requester. The channel is closed through
        /// DisconnectClient afterwards.
        /// </summary>
        public static void CheckUpdate(int orderNum) {
            var channel =
                HostServiceFactory.
                    TcpDocumentServiceClient(NetworkBrowser.FullComputerName(),
                                             welderiaEndpoint.WindowsServiceDocumentServicesPort);

            channel.RequestCheckUpdate(orderNum, NetworkBrowser.FullComputerName());

            DisconnectClient(channel);
        }

        /// <summary>
        /// Returns null when no core is loaded for the order number. Most wrappers below turn that
        /// null into an empty result.
        /// </summary>
        public static DataCore GetDataCore(int orderNum) {
            int lIndex = DataCoreIndex(orderNum);
            if (lIndex > -1) {
                return _dataCores[lIndex];
            }
            return null;
        }
        public static DataCore GetDataCore(Service service, PriceRegion priceRegion) {
            int lIndex = DataCoreIndex(service, priceRegion);
            if (lIndex > -1) {
                return _dataCores[lIndex];
            }
            return null;
        }
        /// <summary>
        /// Reads checkList.DataCore.Database on every entry, so each check list must have a core
        /// and a database set.
        /// </summary>
        private static int CheckListIndex(int orderNum) {
            for (int i = 0; i < _checkLists.Count; i++) {
                CheckList checkList = _checkLists[i];
                if (checkList.DataCore.Database.OrderNum == orderNum) {
                    return i;
                }
            }
            return -1;
        }

        public static CheckList FindCheckList(int iOrderNum) {
            int lIndex = CheckListIndex(iOrderNum);
            if (lIndex > -1) {
                return _checkLists[lIndex];
            }
            return null;
        }

        /// <summary>
        /// Casts the integer iService and iPriceRegion to the enums without a range check. Returns
        /// true only when InitDataCore yields a core. InitDataCore reports its own failures through
        /// OnDataException and returns null, which becomes false here.
        /// </summary>
        public static bool InstallDataCore(string rootPath, ServiceOrder serviceOrder) {
            var eService = (Service) serviceOrder.iService;
            var ePriceRegion = (PriceRegion) serviceOrder.iPriceRegion;
            try {
                DataCore dataCore = InitDataCore(rootPath, serviceOrder.iNumber, eService,
                                                 ePriceRegion, serviceOrder.sLicense);
                if (dataCore == null) {
                    return false;
                }

                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds cores from saved source strings. Only sources recorded for this computer are
        /// loaded; sources for other machines pass through unchanged. The returned collection
        /// excludes sources whose drive could not be found.
        /// </summary>
        public static DataCoreSources InitDataCores(StringCollection dataCoreSourcesStr) {
            var dataCoreSources = new DataCoreSources();
            dataCoreSources.Deserialize(dataCoreSourcesStr);

            var badSources = new List<DataCoreSource>();
            foreach (DataCoreSource source in dataCoreSources) {
                // A source saved without a language gets one from its region: Fpq gets French and
                // every other region gets English. InitDataCore uses the same rule.
                if (source.eLanguage == Language.Empty) {
                    if (source.ePriceRegion == PriceRegion.Fpq) {
                        source.eLanguage = Language.French;
                    }
                    else {
                        source.eLanguage = Language.English;
                    }
                }

                // CurrentCultureIgnoreCase lets "pc01" and "PC01" match.
                if (string.Equals(source.MachineName, NetworkBrowser.FullComputerName(),
                                  StringComparison.CurrentCultureIgnoreCase)) {
                    // The first attempt uses the stored root path. If a database exists there, the
                    // core is loaded and the drive search is skipped, whether or not the load
                    // succeeded.
                    if (DataCoreExists(source.RootPath, source.eService, source.ePriceRegion,
                                       source.eLanguage)) {
                        try {
                            InitDataCore(source.RootPath, source.eService, source.ePriceRegion, License);
                        }
                        catch (Exception ex) {
                            RaiseOnDataException(new DataExceptionEventArgs {
                                Service = source.eService,
                                PriceRegion = source.ePriceRegion,
                                DatabasePath = source.RootPath,
                                Message =
                                    string.Format(
                                        Utils.GetResourceString(380),
                                        source.RootPath),
                                Exception = ex
                            });
                        }
                        continue;
                    }

                    // When the stored path has no database, the source's DeviceID is compared with
                    // drive serial numbers to find where the drive is mounted now. For example, a
                    // source saved as "E:\welderia" whose drive now appears as F: is rewritten to
                    // drive F: and path "F:\welderia".
                    DriveMetrics.DriveDescription driveDescription = FindDataCoreDriveOnDevices(source.DeviceID);
                    if (driveDescription == null) {
                        // A source with no matching drive is reported and queued for removal.
                        // Removal waits until after the loop, so the foreach enumerates an
                        // unchanged collection.
                        badSources.Add(source);
                        RaiseOnDataException(new DataExceptionEventArgs {
                            Service = source.eService,
                            PriceRegion = source.ePriceRegion,
                            DatabasePath = source.RootPath,
                            Message =
                                string.Format(
                                    Utils.GetResourceString(380),
                                    source.RootPath),
                            Exception =
                                new Exception(
                                string.Format(
                                Utils.GetResourceString(470),
                                source.RootPath))
                        });
                        continue;
                    }
                    source.DriveLetter = driveDescription.DriveLetter;
                    source.RootPath = driveDescription.DriveLetter + @"\welderia";

                    // Retries at the remapped path. If there is still no database, the source
                    // stays in the result with its updated letter but no core, and no event is
                    // raised.
                    if (DataCoreExists(source.RootPath, source.eService, source.ePriceRegion, source.eLanguage)) {
                        try {
                            InitDataCore(source.RootPath, source.eService, source.ePriceRegion, License);
                        }
                        catch (Exception ex) {
                            RaiseOnDataException(new DataExceptionEventArgs {
                                Service = source.eService,
                                PriceRegion = source.ePriceRegion,
                                DatabasePath = source.RootPath,
                                Message =
                                    string.Format(Utils.GetResourceString(380),
                                    source.RootPath),
                                Exception = ex
                            });
                        }
                    }
                }
            }

            foreach (DataCoreSource badSource in badSources) {
                dataCoreSources.Remove(badSource);
            }

            RaiseContentInitializedEvent();

            return dataCoreSources;
        }

        /// <summary>
        /// Looks under "&lt;drive&gt;\welderia" on every drive in Network.DriveSerialNumbers for a
        /// database for each combination of non-Empty Service and PriceRegion, and loads each one
        /// found. For example, 3 services and 2 regions over 2 drives give 12 existence checks.
        /// Load failures are swallowed and leave no source.
        /// </summary>
        public static DataCoreSources LoadLocalDataCoreSources() {
            var dataCoreSources = new DataCoreSources();

            Dictionary<string, string> driveSerialNumbers = Network.DriveSerialNumbers;

            foreach (string driveLetter in driveSerialNumbers.Keys) {
                string[] service = Enum.GetNames(typeof (Service));
                var eServices = new List<Service>();
                foreach (string sService in service) {
                    var eService = (Service) Enum.Parse(typeof (Service), sService);
                    if (eService != Service.Empty) {
                        eServices.Add(eService);
                    }
                }

                string[] priceRegions = Enum.GetNames(typeof (PriceRegion));
                var ePriceRegions = new List<PriceRegion>();
                foreach (string sPriceRegion in priceRegions) {
                    var ePriceRegion = (PriceRegion) Enum.Parse(typeof (PriceRegion), sPriceRegion);
                    if (ePriceRegion != PriceRegion.Empty) {
                        ePriceRegions.Add(ePriceRegion);
                    }
                }

                foreach (Service eService in eServices) {
                    foreach (PriceRegion ePriceRegion in ePriceRegions) {
                        // InitDataCore takes the first two characters of this path as the drive
                        // letter, so a key "C:" gives the path "C:\welderia" and the drive letter
                        // "C:".
                        string rootPath = driveLetter + @"\welderia";

                        Language eLanguage = Language.Empty;
                        if (ePriceRegion == PriceRegion.Fpq) {
                            eLanguage = Language.French;
                        }
                        else {
                            eLanguage = Language.English;
                        }

                        // If a core for this service and region is already loaded, InitDataCore
                        // returns that existing core. The source added here then carries this
                        // drive's letter and path, but the existing core's DeviceID and OrderNum.
                        if (DataCoreExists(rootPath, eService, ePriceRegion, eLanguage)) {
                            try {
                                DataCore dataCore = InitDataCore(rootPath, eService, ePriceRegion,
                                                                 License);
                                if (dataCore == null) {
                                    continue;
                                }

                                dataCoreSources.Add(new DataCoreSource
                                {
                                    eService =  eService,
                                    ePriceRegion =  ePriceRegion,
                                    eLanguage =  eLanguage,
                                    RootPath =  rootPath,
                                    MachineName =  NetworkBrowser.FullComputerName(),
                                    DriveLetter = driveLetter,
                                    DeviceID =  dataCore.DeviceID,
                                    OrderNum =  dataCore.OrderNum
                                }
                                    );
                            }
                            catch {
                            }
                        }
                    }
                }
            }

            return dataCoreSources;
        }
        /// <summary>
        /// Finds the slot with IndexOf on newDataCore itself. It replaces the entry only when the
        /// list already holds an equal item, returns false otherwise, and never adds.
        /// </summary>
        public static bool RefreshDataCore(int orderNum, DataCore newDataCore) {
            int index = _dataCores.IndexOf(newDataCore);
            if (index > -1) {
                _dataCores[index] = newDataCore;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Compares serial numbers by exact string equality and returns the first matching drive,
        /// or null when none matches.
        /// </summary>
        public static DriveMetrics.DriveDescription FindDataCoreDriveOnDevices(string deviceID) {
            DriveMetrics.DriveDescriptionList list = DriveMetrics.GetDriveDescriptions;
            foreach (DriveMetrics.DriveDescription driveDescription in list) {
                if (driveDescription.DriveSerialNumber == deviceID) {
                    return driveDescription;
                }
            }
            return null;
        }
        /// <summary>
        /// Checks only that a database path exists for the combination under rootPath. It does not
        /// open or load anything.
        /// </summary>
        public static bool DataCoreExists(string rootPath, Service eService, PriceRegion ePriceRegion, Language eLanguage) {
            return SqlCeData.Engine.DatabasePathExists(eService, ePriceRegion, eLanguage, rootPath);
        }
        /// <summary>
        /// Closes each core's connections but leaves the cores in the list, so lookups still find
        /// them.
        /// </summary>
        public static void CloseDataCores() {
            for (int i = 0; i < _dataCores.Count; i++) {
                DataCore dataCore = _dataCores[i];
                dataCore.CloseConnections();
            }
        }
        /// <summary>
        /// Flattens the users of every core into one list. Users appearing in several cores appear
        /// once per core.
        /// </summary>
        public static List<string> DataCoresUsers() {
            var users = new List<string>();
            for (int i = 0; i < _dataCores.Count; i++) {
                DataCore dataCore = _dataCores[i];
                List<string> dataCoreUsers = dataCore.Users.ToList();
                foreach (string dataCoreUser in dataCoreUsers) {
                    users.Add(dataCoreUser);
                }
            }
            return users;
        }
        /// <summary>
        /// This getter and the ones below return 0 or DateTime.MinValue when no core is loaded.
        /// Callers cannot tell that default from a real zero.
        /// </summary>
        public static int UserCount(int orderNum) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore != null) {
                return dataCore.UserCount;
            }
            return 0;
        }
        public static int MaxUsers(int orderNum) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore != null) {
                return dataCore.MaxUsers;
            }
            return 0;
        }
        public static DateTime LastUpdate(int orderNum) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore != null) {
                return dataCore.LastUpdate;
            }
            return DateTime.MinValue;
        }
        public static int PageCount(int orderNum) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore != null) {
                return dataCore.PageCount;
            }
            return 0;
        }
        public static DateTime LastUpdateCheck(int orderNum) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore != null) {
                return dataCore.LastUpdateCheck;
            }
            return DateTime.MinValue;
        }
        /// <summary>
        /// Each entry reads "user @ machine", for example "user1 @ PC01". The list is empty when no
        /// core is loaded.
        /// </summary>
        public static List<string> UserList(int orderNum) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return new List<string>();
            }

            var list = new List<string>();
            foreach (SqlCeData.Database.LoginUser loginUser in dataCore.Users) {
                list.Add(string.Format("{0} @ {1}", loginUser.UserName, loginUser.MachineName));
            }
            return list;
        }
        /// <summary>
        /// Returns whatever dataCore.Sections yields. The local empty list is only the fallback for
        /// a missing core.
        /// </summary>
        public static List<string> Sections(int orderNum) {
            var sections = new List<string>();
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return sections;
            }
            sections = dataCore.Sections;
            return sections;
        }
        public static Dictionary<string, string> SectionIDs(int orderNum) {
            var sections = new Dictionary<string, string>();
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return sections;
            }
            sections = dataCore.SectionIDs;
            return sections;
        }
        /// <summary>
        /// Gets the page dictionary for one section from the core, or an empty dictionary when no
        /// core is loaded.
        /// </summary>
        public static Dictionary<string, string> SectionPages(int orderNum, string section) {
            var pages = new Dictionary<string, string>();
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return pages;
            }
            pages = dataCore.SectionPages(section);
            return pages;
        }
        public static List<string> SectionPageList(int orderNum, string section) {
            var list = new List<string>();
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return list;
            }
            list = dataCore.SectionPageList(section);
            return list;
        }
        public static List<string> TitleList(int orderNum, string section) {
            var list = new List<string>();
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return list;
            }
            list = dataCore.SectionPageTitles(section);
            return list;
        }
        public static List<Mailing> MailingList(int orderNum) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return new List<Mailing>();
            }
            return dataCore.MailingList();
        }
        public static List<MailingItem> MailingItems(int orderNum, string mailingNumber) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return new List<MailingItem>();
            }
            return dataCore.MailingItems(mailingNumber);
        }
        /// <summary>
        /// Returns an empty list when no core is loaded; otherwise returns the core's mailing items
        /// for the page.
        /// </summary>
        public static List<MailingItem> PageMailingItems(int orderNum, string pageNumber) {
            DataCore dataCore = GetDataCore(orderNum);
            return dataCore == null ? new List<MailingItem>() : dataCore.PageMailingItems(pageNumber);
        }
        public static List<string> PageNumbers(int orderNum, string section, string title) {
            var pageNumbers = new List<string>();
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return pageNumbers;
            }
            pageNumbers = dataCore.PageNumbers(section, title);
            return pageNumbers;
        }
        /// <summary>
        /// Returns an empty string when no core is loaded. The repair and archive download paths
        /// use this section to build a page URI.
        /// </summary>
        public static string PageSection(int orderNum, string page) {
            DataCore dataCore = GetDataCore(orderNum);
            return dataCore == null ? string.Empty : dataCore.PageSection(page);
        }
        /// <summary>
        /// Does not throw. It returns the page bytes, or an empty array on any failure, including a
        /// missing core. When the stored document is empty, it tries to download a replacement
        /// through RepairPackageRawBytes.
        /// </summary>
        public static byte[] PackageBytes(int orderNum, string pageNumber) {
            try {
                DataCore dataCore = GetDataCore(orderNum);
                if (dataCore == null) {
                    throw new Exception("Could get a reference to the DataCore object.");
                }
                byte[] fileBytes = dataCore.DocumentBytes(pageNumber);
                // Non-empty stored bytes are returned as they are, without the parse check that
                // repair applies. A null from DocumentBytes throws at Length and ends in the outer
                // catch as an empty array.
                if(fileBytes.Length == 0) {
                    try {
                        return RepairPackageRawBytes(pageNumber, dataCore);
                    }
                    catch {
                        throw new Exception("Repair operation failed. Did not return document data.");
                    }
                }
                try {
                    return fileBytes;
                }
                catch {
                    try {
                        return RepairPackageRawBytes(pageNumber, dataCore);
                    }
                    catch {
                        throw new Exception("Return document data is corrupted. Repair operation failed.");
                    }
                }
            }
            catch {
                return new byte[0];
            }
        }
        /// <summary>
        /// Downloads one page again from the remote location for its core's service and region. It
        /// checks that the bytes form an xpsPage, then stores them in the core so later reads are
        /// local. Any failure is raised through OnInternetException and an empty array is returned,
        /// so callers never see the exception.
        /// </summary>
        public static byte[] RepairPackageRawBytes(string page, DataCore dataCore) {
            try {
                var rfm = new RemoteFileManager.RemoteFileManager(dataCore.eService, dataCore.ePriceRegion);
                var client = new System.Net.WebClient();
                // PageUri needs both the page number and the section the core reports for that
                // page.
                Uri uri = rfm.PageUri(page, dataCore.PageSection(page));
                byte[] tempBytes = client.DownloadData(uri);
                if(tempBytes.Length > 0) {
                    try {
                        // The xpsPage constructor acts as the validity check. If it throws, the
                        // error is rewrapped with a "Could not repair page." prefix and the bytes
                        // are not stored.
                        var xpsPage = new Documents.xpsPage(page, tempBytes);
                        if(xpsPage != null) {
                            dataCore.SetDocumentBytes(tempBytes, page);
                            return tempBytes;
                        }
                        throw new Exception("Downloaded page data could not be formed into a page document.");
                    }
                    catch(Exception ex) {
                        throw new Exception(string.Format("Could not repair page. {0}", ex.Message));
                    }
                }
                throw new Exception("Could not repair page. Document data download failed.");
            }
            catch (Exception ex) {
                RaiseOnInternetException(ex);
                return new byte[0];
            }
        }
        /// <summary>
        /// Returns null when no core is loaded, unlike the empty array from PackageBytes. Callers
        /// must handle both null and an empty array.
        /// </summary>
        public static byte[] ArchivePackageBytes(int orderNum, string pageNumber, string mailingNumber) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return null;
            }
            byte[] tempBytes = dataCore.ArchiveDocumentBytes(pageNumber, mailingNumber);

            // The fallback download builds its URI from the page number and its section only;
            // mailingNumber is not part of it. The result is stored through SetDocumentBytes under
            // the page number.
            if (tempBytes.Length == 0) {
                try {
                    var rfm = new RemoteFileManager.RemoteFileManager(dataCore.eService, dataCore.ePriceRegion);
                    string pageSection = dataCore.PageSection(pageNumber);
                    var client = new System.Net.WebClient();
                    Uri uri = rfm.PageUri(pageNumber, pageSection);
                    tempBytes = client.DownloadData(uri);

                    // An empty download counts as a failure: it is thrown as a WebException,
                    // reported through OnInternetException, and returned as an empty array.
                    if(tempBytes.Length == 0) {
                        throw new System.Net.WebException("Document does not have any data in it.");
                    }

                    dataCore.SetDocumentBytes(tempBytes, pageNumber);
                }
                catch (Exception ex) {
                    RaiseOnInternetException(ex);
                    return new byte[0];
                }
            }

            return tempBytes;
        }
        /// <summary>
        /// Returns the core's index letters, or an empty list when no core is loaded.
        /// </summary>
        public static List<string> IndexLetters(int orderNum) {
            var indexLetters = new List<string>();
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return indexLetters;
            }
            indexLetters = dataCore.Index;
            return indexLetters;
        }
        /// <summary>
        /// Returns the page titles filed under one index letter.
        /// </summary>
        public static List<string> IndexTitles(int orderNum, string indexLetter) {
            var indexTitles = new List<string>();
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return indexTitles;
            }
            indexTitles = dataCore.IndexPageTitles(indexLetter);
            return indexTitles;
        }
        /// <summary>
        /// The subject string is passed to DataCore.TitlePages.
        /// </summary>
        public static List<string> SubjectPages(int orderNum, string subject) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return new List<string>();
            }
            return dataCore.TitlePages(subject);
        }
        public static List<string> SubjectSections(int orderNum, string subject) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return new List<string>();
            }
            return dataCore.PageTitleSections(subject);
        }
        /// <summary>
        /// Returns a new empty collection when no core is loaded, so callers always get a non-null
        /// result.
        /// </summary>
        public static ExObservableCollection<KeywordSearchResult> Find(int orderNum, string keyword) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return new ExObservableCollection<KeywordSearchResult>();
            }
            return dataCore.Find(keyword);
        }
        /// <summary>
        /// Rebuilds the contract list from the loaded cores. Clear goes through the property, so
        /// existing contracts are refreshed just before being dropped. Each core yields one
        /// contract. Copy failures and missing required values both land in LastException, and a
        /// later check overwrites an earlier copy error.
        /// </summary>
        public static void InitDataCoreSubscriptions() {
            SubscriptionContracts.Clear();

            foreach (DataCore core in DataCores) {
                var contract = new SubscriptionContract();
                
                try {
                    contract.DriveLetter = core.DriveLetter;
                    contract.License = core.License;
                    contract.eService = core.eService;
                    contract.eRegion = core.ePriceRegion;
                    contract.OrderNumber = core.OrderNum;
                    contract.MaxUsers = core.MaxUsers;
                    contract.StartDate = core.OrderStartDate;
                    contract.ExpiryDate = core.OrderExpiryDate;
                    contract.PageCount = core.PageCount;
                    contract.Users = core.Users.ToList();
                    contract.UserCount = core.UserCount;
                    contract.LastUpdate = core.LastUpdate;
                    contract.LastUpdateCheck = core.LastUpdateCheck;
                    contract.ServiceOrder = new ServiceOrder();
                    // Uses the current culture's short date format "d", so the "start - end" text
                    // differs by locale.
                    contract.Term = string.Format("{0} - {1}", core.OrderStartDate.ToString("d"),
                                                  core.OrderExpiryDate.ToString("d"));
                    // Status is set to this fixed text even when the core's IsOrderValid is false.
                    contract.Status = "Valid Order";
                    contract.Uri = new Uri(core.Database.DatabaseEngine.DatabasePath);
                    contract.IsServiceOrderRefreshed = core.IsWebServiceRefreshed;
                    contract.IsOrderValid = core.IsOrderValid;
                }
                catch (Exception ex) {
                    contract.LastException = ex;
                }

                if (contract.Users != null) {
                    foreach (SqlCeData.Database.LoginUser loginUser in core.Users) {
                        contract.Users.Add(string.Format("{0} @ {1}", loginUser.UserName, loginUser.MachineName));
                    }
                }

                // The required-value checks run in order: drive letter, license, order number,
                // service, region. Only the first failure is recorded, because the throw leaves
                // the try.
                try {
                    if(core.DriveLetter == string.Empty) {
                        throw new Exception("Could not load subscription contract. Data core drive letter property is empty.");
                    }
                    if(core.License == string.Empty) {
                        throw new Exception("Could not load subscription contract. Data core license property is empty.");
                    }
                    if (core.OrderNum == 0) {
                        throw new Exception("Could not load subscription contract. Data core order number property is empty.");
                    }
                    if(core.eService == Service.Empty) {
                        throw new Exception("Could not load subscription contract. Data core service property is empty.");
                    }
                    if(core.ePriceRegion == PriceRegion.Empty) {
                        throw new Exception("Could not load subscription contract. Data core price region property is empty.");
                    }
                }
                catch(Exception ex) {
                    contract.LastException = ex;
                }

                // Replaces an equal contract if one is present, otherwise appends. Each access to
                // SubscriptionContracts here refreshes every stored contract again.
                int loadedIndex = SubscriptionContracts.IndexOf(contract);
                if (loadedIndex > -1) {
                    SubscriptionContracts[loadedIndex] = contract;
                }
                else {
                    SubscriptionContracts.Add(contract);
                }
            }
        }

        /// <summary>
        /// True means no exception escaped while refreshing all cores. It does not mean each core
        /// got an order, because the per-core results are discarded.
        /// </summary>
        public static bool WriteServiceOrderToDatabaseAndValidate(string license) {
            try {
                RefreshServiceOrderUsingWebService(license);

                return true;
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// Applies one service order to a loaded core and records the outcome in the contract list.
        /// An orderNum below 1 finds the core by the order's service and region, which suits cores
        /// with no order number yet; otherwise the core is found by order number. Returns false
        /// when no core matches or on any exception.
        /// </summary>
        public static bool WriteServiceOrderToDatabaseAndValidate(int orderNum, ServiceOrder serviceOrder) {
            try {
                int index = -1;

                if(orderNum < 1) {
                    var service = (Service)serviceOrder.iService;
                    var priceRegion = (PriceRegion)serviceOrder.iPriceRegion;

                    index = DataCoreIndex(service, priceRegion);

                    if(index < 0) {
                        return false;
                    }
                }
                else {
                    index = DataCoreIndex(orderNum);
                }


                if (index > -1) {
                    DataCore dataCore = _dataCores[index];
                    // The core's order number becomes the order's iNumber, so from here on
                    // GetDataCore finds the core under the new number.
                    dataCore.OrderNum = serviceOrder.iNumber;
                    dataCore.License = serviceOrder.sLicense;
                    dataCore.MaxUsers = serviceOrder.iMaxUsers;
                    dataCore.OrderStartDate = serviceOrder.dStartDate;
                    dataCore.OrderExpiryDate = serviceOrder.dExpiryDate;
                    dataCore.IsWebServiceRefreshed = true;

                    // The first failing test marks the order invalid: license parses as a GUID,
                    // MaxUsers is non-zero, today is not after expiry, today is not before start,
                    // status is Active. Only date parts are compared, so an order expiring today
                    // stays valid through that day. For example, a GUID license, 5 users and
                    // Active status pass; the same order with MaxUsers 0 fails.
                    Guid guid;
                    if (!Guid.TryParse(serviceOrder.sLicense, out guid)) {
                        dataCore.IsOrderValid = false;
                    }
                    else if (dataCore.MaxUsers == 0) {
                        dataCore.IsOrderValid = false;
                    }
                    else if (DateTime.Now.Date > dataCore.OrderExpiryDate.Date) {
                        dataCore.IsOrderValid = false;
                    }
                    else if (DateTime.Now.Date < dataCore.OrderStartDate.Date) {
                        dataCore.IsOrderValid = false;
                    }
                    else if (serviceOrder.iStatus != (int)Common.Enums.WinSub.Status.Active) {
                        dataCore.IsOrderValid = false;
                    }
                    else {
                        dataCore.IsOrderValid = true;
                    }

                    _dataCores[index] = dataCore;

                    // The contract is found by the orderNum argument and then given the order's
                    // iNumber. When no contract matches, a full contract is built from the core.
                    index = SubscriptionContracts.IndexOf(new SubscriptionContract{ OrderNumber = orderNum});
                    if (index > -1) {
                        SubscriptionContract sub = SubscriptionContracts[index];
                        sub.OrderNumber = serviceOrder.iNumber;
                        sub.ServiceOrder = serviceOrder;
                        sub.IsOrderValid = dataCore.IsOrderValid;
                        sub.IsServiceOrderRefreshed = dataCore.IsWebServiceRefreshed;

                        SubscriptionContracts[index] = sub;
                    }
                    else {
                        var sub = new SubscriptionContract {
                            DriveLetter = dataCore.DriveLetter,
                            eService = dataCore.eService,
                            eRegion = dataCore.ePriceRegion,
                            ExpiryDate = dataCore.OrderExpiryDate,
                            LastUpdate = dataCore.LastUpdate,
                            LastUpdateCheck = dataCore.LastUpdateCheck,
                            License = dataCore.License,
                            MaxUsers = dataCore.MaxUsers,
                            OrderNumber = dataCore.OrderNum,
                            PageCount = dataCore.PageCount,
                            ServiceOrder = serviceOrder,
                            StartDate = dataCore.OrderStartDate,
                            Status = ((Common.Enums.WinSub.Status) serviceOrder.iStatus).ToString(),
                            Term = dataCore.Term,
                            Uri = new Uri(dataCore.Database.DatabaseEngine.DatabasePath),
                            UserCount = dataCore.UserCount,
                            Users = dataCore.Users.ToList(),
                            IsServiceOrderRefreshed = dataCore.IsWebServiceRefreshed,
                            IsOrderValid = dataCore.IsOrderValid
                        };
                        SubscriptionContracts.Add(sub);
                    }

                    // This event carries the orderNum argument. The DataCoreRefreshed event that
                    // follows carries the core's updated OrderNum.
                    RaiseOnServiceOrderRefreshed(new ServiceOrderRefreshedEventArgs {
                        OrderNumber = orderNum,
                        ServiceOrder = serviceOrder
                    });

                    DocumentServices.RaiseOnDataCoreRefreshed(new DocumentServices.DataCoreRefreshedEventArgs {
                        DriveLetter = dataCore.DriveLetter,
                        ePriceRegion = dataCore.ePriceRegion,
                        eService = dataCore.eService,
                        MachineID = dataCore.DeviceID,
                        MachineName = NetworkBrowser.FullComputerName(),
                        OrderNum = dataCore.OrderNum
                    });

                    return true;
                }
                return false;
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// Stamps the license onto every core, then refreshes each core by its order number. The
        /// per-core results are not collected.
        /// </summary>
        public static void RefreshServiceOrderUsingWebService(string license) {
            for (int i = 0; i < _dataCores.Count; i++) {
                DataCore dataCore = _dataCores[i];
                dataCore.License = license;

                int orderNum = dataCore.OrderNum;
                RefreshServiceOrderUsingWebService(license, orderNum);
            }
        }
        /// <summary>
        /// Refreshes one core by order number, passing its service, region and DeviceID to the full
        /// overload. Returns false when no core is loaded for that number.
        /// </summary>
        public static bool RefreshServiceOrderUsingWebService(string license, int orderNum) {
            DataCore dataCore = GetDataCore(orderNum);
            try {
                if (dataCore == null) {
                    return false;
                }
                return RefreshServiceOrderUsingWebService(license, dataCore.eService,
                                                         dataCore.ePriceRegion, dataCore.DeviceID);
            }
            catch {
                throw;
            }
        }
        /// <summary>
        /// Fetches this core's service order from the welderia web service and applies it. Returns
        /// false for a missing machine ID, a missing core, a failed write or an exception. Every
        /// path where the service cannot be reached or yields no license, order or match leaves the
        /// core valid but not refreshed and returns true. Only a successful write through
        /// WriteServiceOrderToDatabaseAndValidate marks it refreshed.
        /// </summary>
        public static bool RefreshServiceOrderUsingWebService(string license, Service service, PriceRegion priceRegion, string installedMachineID) {
            if(string.IsNullOrEmpty(installedMachineID)) {
                return false;
            }

            DataCore dataCore = GetDataCore(service, priceRegion);
            if(dataCore == null) {
                return false;
            }

            // The flags are reset before any remote call, so an exception later leaves the core
            // marked invalid and not refreshed.
            dataCore.IsWebServiceRefreshed = false;
            dataCore.IsOrderValid = false;

            int index = DataCoreIndex(service, priceRegion);
            if (index < 0) {
                return false;
            }
            try {
                var serviceOrders = new List<ServiceOrder>();

                if(!welderiaWCFServiceClient.Ping()) {
                    dataCore.IsOrderValid = true;
                    dataCore.IsWebServiceRefreshed = false;
                    return true;
                }

                // Without a license, the license registered to the installed machine ID is used.
                if (string.IsNullOrEmpty(license)) {
                    license = welderiaWCFServiceClient.GetLicenseFromMachineID(installedMachineID);

                    if (string.IsNullOrEmpty(license)) {
                        dataCore.IsOrderValid = true;
                        dataCore.IsWebServiceRefreshed = false;
                        return true;
                    }
                }

                if (!string.IsNullOrEmpty(license)) {
                    serviceOrders = welderiaWCFServiceClient.AllOrders(license);

                    // An empty order list for the given license triggers one retry with the
                    // machine ID's license. The local license is replaced, so the registration
                    // calls below use it.
                    if (serviceOrders.Count == 0) {
                        license = welderiaWCFServiceClient.GetLicenseFromMachineID(installedMachineID);
                        serviceOrders = welderiaWCFServiceClient.AllOrders(license);

                        if (serviceOrders.Count == 0) {
                            dataCore.IsOrderValid = true;
                            dataCore.IsWebServiceRefreshed = false;
                            return true;
                        }
                    }
                }

                // A core without an order number adopts the first Active order for the same
                // service, region and exactly this machine ID. It is applied with orderNum 0, so
                // the write finds the core by service and region. The core stays valid either way
                // and is marked refreshed only if the write succeeded.
                if (dataCore.OrderNum == 0) {
                    ServiceOrder freeSOrder = null;
                    foreach (ServiceOrder serviceOrder in serviceOrders) {
                        if (serviceOrder.iService == (int)service && 
                            serviceOrder.iPriceRegion == (int)priceRegion &&
                            serviceOrder.sMachineID == installedMachineID &&
                            serviceOrder.iStatus == (int)Common.Enums.WinSub.Status.Active) {
                            freeSOrder = serviceOrder;
                            break;
                        }
                    }
                    if (freeSOrder == null) {
                        dataCore.IsOrderValid = true;
                        dataCore.IsWebServiceRefreshed = false;
                        return true;
                    }

                    bool freeRefreshed = WriteServiceOrderToDatabaseAndValidate(0, freeSOrder);
                    dataCore.IsOrderValid = true;
                    dataCore.IsWebServiceRefreshed = freeRefreshed;
                    _dataCores[index] = dataCore;
                    return freeRefreshed;
                }


                // Picks the order matching the service, region and the core's order number. An
                // Active match is taken at once. An inactive match is replaced by FindChildOrder's
                // Active order when one exists; otherwise it is remembered and the scan goes on,
                // so a later Active duplicate still wins. For example, expired order 100 with
                // active order 205 on the same machine resolves to 205.
                ServiceOrder activeOrder = null;
                foreach(ServiceOrder serviceOrder in serviceOrders) {
                    var sOrderService = (Service) serviceOrder.iService;
                    var sOrderPriceRegion = (PriceRegion) serviceOrder.iPriceRegion;
                    
                    if (sOrderService == service && sOrderPriceRegion == priceRegion && 
                        serviceOrder.iNumber == dataCore.OrderNum) {
                        if (serviceOrder.iStatus != (int) Common.Enums.WinSub.Status.Active) {
                            ServiceOrder parentOrder = FindChildOrder(serviceOrder, serviceOrders);
                            if (parentOrder != null) {
                                activeOrder = parentOrder;
                                break;
                            }
                            activeOrder = serviceOrder;
                        }
                        else {
                            activeOrder = serviceOrder;
                            break;
                        }
                    }
                }

                if(activeOrder == null) {
                    dataCore.IsOrderValid = true;
                    dataCore.IsWebServiceRefreshed = false;

                    return true;
                }

                // When the chosen order has no machine ID, distinct non-empty machine IDs are
                // collected across orders of the same service and region. Only when exactly one is
                // found is it assigned and registered. For example, "M1" and "M1" give one ID;
                // "M1" and "M2" assign nothing.
                if (string.IsNullOrEmpty(activeOrder.sMachineID)) {
                    var mIDs = new List<string>();
                    foreach (ServiceOrder serviceOrder in serviceOrders) {
                        if (serviceOrder.iService == (int)service &&
                            serviceOrder.iPriceRegion == (int)priceRegion &&
                            !string.IsNullOrEmpty(serviceOrder.sMachineID) &&
                            !mIDs.Contains(serviceOrder.sMachineID))
                            mIDs.Add(serviceOrder.sMachineID);
                    }
                    if (mIDs.Count == 1) {
                        activeOrder.sMachineID = mIDs[mIDs.Count - 1]; // active order for uknown machine ID is set to a known machine ID on the same order number
                        RegisterMachineID(license, activeOrder.iNumber, activeOrder.sMachineID);
                    }
                }
                // The core is found by its current order number, then takes activeOrder.iNumber
                // inside the write.
                dataCore.IsWebServiceRefreshed = WriteServiceOrderToDatabaseAndValidate(dataCore.OrderNum, activeOrder);

                _dataCores[index] = dataCore;

                // After a successful refresh, the device ID is registered under the new order
                // number and a login ping is sent. An exception there returns false from the
                // catch, although the order has already been applied.
                if (dataCore.IsWebServiceRefreshed) {
                    welderiaWCFServiceClient.RegisterMachineID(license, dataCore.OrderNum, dataCore.DeviceID);
                    welderiaWCFServiceClient.PingLogin(license, dataCore.OrderNum, dataCore.DeviceID);
                    return true;
                }
                return false;
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// Returns the first Active order that shares service, region and machine ID with the given
        /// order, or null. Only inactive orders are passed in, so the result is never the argument
        /// itself. Machine IDs are compared by string equality, so two orders that both lack a
        /// machine ID match.
        /// </summary>
        public static ServiceOrder FindChildOrder(ServiceOrder parentServiceOrder, List<ServiceOrder> serviceOrders) {
            foreach(ServiceOrder serviceOrder in serviceOrders) {
                if(serviceOrder.iService == parentServiceOrder.iService)
                    if(serviceOrder.iPriceRegion == parentServiceOrder.iPriceRegion)
                        if(serviceOrder.sMachineID == parentServiceOrder.sMachineID)
                            if(serviceOrder.iStatus == (int)Common.Enums.WinSub.Status.Active)
                                return serviceOrder;
            }
            return null;
        }
        /// <summary>
        /// Returns false without calling the service when the license or machine ID is null or
        /// empty. Service errors are raised through OnInternetException and give false.
        /// </summary>
        public static bool RegisterMachineID(string license, int orderNum, string machineID) {
            try {
                if (string.IsNullOrEmpty(license) || string.IsNullOrEmpty(machineID)) {
                    return false;
                }
                return welderiaWCFServiceClient.RegisterMachineID(license, orderNum, machineID);
            }
            catch (Exception ex) {
                RaiseOnInternetException(ex);
                return false;
            }
        }
        /// <summary>
        /// Skips cores marked invalid. The first exception propagates out of the loop, and the
        /// remaining cores are not checked.
        /// </summary>
        public static void CheckUpdates() {
            for (int i = 0; i < _dataCores.Count; i++) {
                DataCore dataCore = _dataCores[i];
                if (!dataCore.IsOrderValid) {
                    continue;
                }
                int orderNum = dataCore.OrderNum;

                try {
                    CheckUpdate(orderNum);
                }
                catch (Exception ex) {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Requires a core to be both valid and refreshed. RunUpdate itself checks only validity.
        /// </summary>
        public static void RunUpdates() {
            for (int i = 0; i < _dataCores.Count; i++) {
                DataCore dataCore = _dataCores[i];
                int orderNum = dataCore.OrderNum;
                try {
                    if (dataCore.IsOrderValid && dataCore.IsWebServiceRefreshed) {
                        RunUpdate(orderNum);
                    }
                }
                catch (Exception ex) {
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Sends a run-update request to the document-services endpoint on this computer. The
        /// finally block closes the channel if it is open, even when the request throws, and the
        /// exception still propagates.
        /// </summary>
        public static void RunUpdate(int orderNum) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return;
            }
            if(!dataCore.IsOrderValid) {
                return;
            }
            var channel =
                HostServiceFactory.
                    TcpDocumentServiceClient(NetworkBrowser.FullComputerName(),
                                             welderiaEndpoint.WindowsServiceDocumentServicesPort);
            try {
                channel.RequestRunUpdate(orderNum, NetworkBrowser.FullComputerName());
            }
            finally {
                try {
                    var ch = (channel as ICommunicationObject);
                    if (ch != null && ch.State == CommunicationState.Opened) {
                        ch.Close();
                    }
                }
                catch {
                }
            }
        }
        /// <summary>
        /// Casts the order's service and region and passes its number and license on. Exceptions
        /// are rethrown to the caller.
        /// </summary>
        public static DataCore InitDataCore(string rootPath, ServiceOrder serviceOrder) {
            try {
                var service = (Service) serviceOrder.iService;
                var priceRegion = (PriceRegion) serviceOrder.iPriceRegion;
                int orderNum = serviceOrder.iNumber;
                return InitDataCore(rootPath, orderNum, service, priceRegion, serviceOrder.sLicense);
            }
            catch (Exception ex) {
                throw ex;
            }
        }
        /// <summary>
        /// Passes order number 0, so the database keeps the order number it already has.
        /// </summary>
        public static DataCore InitDataCore(string rootPath, Service service, PriceRegion priceRegion, string license) {
            return InitDataCore(rootPath, 0, service, priceRegion, license);
        }
        /// <summary>
        /// Finds or creates the core for a service and region at rootPath. The drive letter is the
        /// first two characters, so "E:\welderia" gives "E:"; a shorter path throws into the catch.
        /// Any failure is raised through OnDataException with "Could not open database connection."
        /// and null is returned.
        /// </summary>
        public static DataCore InitDataCore(string rootPath, int orderNum, Service service, PriceRegion priceRegion, string license) {
            Language eLanguage;
            try {
                eLanguage = Language.English;
                if(priceRegion == PriceRegion.Fpq) {
                    eLanguage = Language.French;
                }
                string driveLetter = rootPath.Substring(0, 2);

                // The nested initializer sets service and region on the Database.DatabaseEngine
                // object the constructor created, rather than replacing that object.
                var newCore = new DataCore(driveLetter,
                                    service,
                                    priceRegion,
                                    (priceRegion == PriceRegion.Fpq ? Language.French : Language.English),
                                    UseConnectionPooling) { Database = {
                                        DatabaseEngine = {
                                            eService = service,
                                            ePriceRegion = priceRegion
                                        }
                                    }};

                if(!string.IsNullOrEmpty(license)) {
                    newCore.License = license;
                }

                if (orderNum > 0) {
                    newCore.Database.OrderNum = orderNum;
                }

                // A new core starts valid and not refreshed. The web-service refresh below may
                // change both flags.
                newCore.IsOrderValid = true;
                newCore.IsWebServiceRefreshed = false;

                // When a core for this pair already exists, the new core is not added. The
                // existing core is refreshed with the new core's license and device ID and
                // returned; the root path and order number given here do not replace its own.
                int index = DataCoreIndex(service, priceRegion);
                if (index > -1) {
                    RefreshServiceOrderUsingWebService(newCore.License, newCore.eService,
                                                       newCore.ePriceRegion, newCore.DeviceID);
                    return DataCores[index];
                }

                // A core is added only after its database reports that it can connect, so lookups
                // never reach an unreachable database.
                if (newCore.Database.CanConnect) {
                    DataCores.Add(newCore);

                    // The slot is read again after the refresh, because the refresh writes the
                    // core back into that same slot.
                    index = DataCores.IndexOf(newCore);
                    RefreshServiceOrderUsingWebService(newCore.License, newCore.eService,
                                                       newCore.ePriceRegion, newCore.DeviceID);

                    newCore = DataCores[index];
                    DocumentServices.RaiseOnDataCoreLoaded(
                        new DocumentServices.DataCoreLoadedEventArgs {
                            eService = newCore.eService,
                            ePriceRegion = newCore.ePriceRegion,
                            eLanguage = eLanguage,
                            OrderNum = newCore.OrderNum,
                            DriveLetter = newCore.DriveLetter,
                            RootPath = newCore.Database.DatabaseEngine.RootPath,
                            MachineName = NetworkBrowser.FullComputerName(),
                            MachineID = newCore.DeviceID
                        });
                    return newCore;
                }

                // For an unreachable database, TryConnect supplies the reason, which is thrown so
                // the catch reports it. If TryConnect returns no exception, null is returned and
                // no event is raised.
                Exception exception = newCore.Database.TryConnect();
                if (exception != null) {
                    throw exception;
                }
                return null;
            }
            catch (Exception ex) {
                var eventArgs = new DataExceptionEventArgs {
                        DatabasePath = rootPath,
                        Service = service,
                        PriceRegion = priceRegion,
                        Exception = ex,
                        Message = "Could not open database connection."
                    };
                RaiseOnDataException(eventArgs);
                return null;
            }
        }
        /// <summary>
        /// Returns the new user ID. It returns an empty string when no core is loaded, when login
        /// throws, or when the database gives an empty ID. The login event fires only for a
        /// non-empty ID.
        /// </summary>
        public static string Login(int orderNum, string userName, string machineName) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return string.Empty;
            }
            try {
                SqlCeData.Database.LoginUser user = dataCore.Database.Login(userName, machineName);
                if (user.UserID != "") {
                    RaiseOnUserLoggedIn(new LoginUserEventArgs {
                        Service = dataCore.eService,
                        PriceRegion = dataCore.ePriceRegion,
                        OrderNumber = orderNum,
                        DriveLetter = dataCore.DriveLetter,
                        UID = user.UserID,
                        UserName = user.UserName,
                        MachineName = user.MachineName,
                        LoginDate = user.LoginDate,
                        LastPing = user.PingDate
                    });
                    return user.UserID;
                }
                return user.UserID;
            }
            catch {
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns false when no core is loaded or the database logout throws; the event is raised
        /// only when the logout succeeds.
        /// </summary>
        public static bool Logout(int orderNum, string uid, string userName, string machineName) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return false;
            }
            try {
                dataCore.Database.Logout(uid, userName, machineName);
                RaiseOnUserLoggedOut(new LoginUserEventArgs {
                    Service = dataCore.eService,
                    PriceRegion = dataCore.ePriceRegion,
                    DriveLetter = dataCore.DriveLetter,
                    OrderNumber = orderNum,
                    UID = uid,
                    MachineName = machineName,
                    UserName = userName
                });
                return true;
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// The event's LastPing is the local time at this call, not a value read from the database.
        /// </summary>
        public static bool Ping(string machineName, string userName, int orderNum, string uID) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return false;
            }
            bool result = dataCore.LoginPing(uID, userName, machineName);
            if (result) {
                RaiseOnUserPinged(new LoginUserEventArgs {
                    MachineName = machineName,
                    UserName = userName,
                    Service = dataCore.eService,
                    PriceRegion = dataCore.ePriceRegion,
                    DriveLetter = dataCore.DriveLetter,
                    OrderNumber = orderNum,
                    UID = uID,
                    LastPing = DateTime.Now
                });
            }
            return result;
        }
        /// <summary>
        /// Returns false when no core is loaded; otherwise the core decides from uid, user name and
        /// machine name.
        /// </summary>
        public static bool IsLoggedIn(int orderNum, string uid, string userName, string machineName) {
            DataCore dataCore = GetDataCore(orderNum);
            if (dataCore == null) {
                return false;
            }
            return dataCore.IsLoggedIn(uid, userName, machineName);
        }
        /// <summary>
        /// Returns false when no core is loaded for the order.
        /// </summary>
        public static bool IsMaxUsersLoggedIn(int orderNum) {
            DataCore dataCore = GetDataCore(orderNum);
            return dataCore != null && dataCore.IsAtMaxUsers;
        }
        #endregion

        #region Event Arg Types
        /// <summary>
        /// Carries the context of a failed data operation. MessageExpanded turns it into display
        /// text.
        /// </summary>
        public class DataExceptionEventArgs {
            public Service Service { get; set; }
            public PriceRegion PriceRegion { get; set; }
            public Exception Exception { get; set; }
            public string DatabasePath { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// Builds "Service: X" and "Price Region: Y" lines, a blank line, then Message followed
            /// by a blank line unless Message is the empty string, then "Error Detail:" with the
            /// exception chain. A null Message is not equal to string.Empty, so it adds only the
            /// two line breaks.
            /// </summary>
            public string MessageExpanded {
                get {
                    string errMessage = "";
                    errMessage = errMessage + "Service: " + Service + Environment.NewLine;
                    errMessage = errMessage + "Price Region: " + PriceRegion + Environment.NewLine;
                    errMessage += Environment.NewLine;
                    if (Message != string.Empty) {
                        errMessage = errMessage + Message + Environment.NewLine + Environment.NewLine;
                    }
                    if (Exception != null) {
                        string expandExceptionMessage = "";
                        ExpandExceptionMsg(ref expandExceptionMessage, Exception);
                        if (expandExceptionMessage != string.Empty) {
                            errMessage = errMessage + "Error Detail:" + Environment.NewLine +
                                         expandExceptionMessage;
                        }
                    }
                    return errMessage + Environment.NewLine;
                }
            }

            /// <summary>
            /// Appends each message along the InnerException chain, outermost first, one per line.
            /// For example, an outer "A" wrapping an inner "B" appends "A", a newline, "B", a
            /// newline.
            /// </summary>
            public void ExpandExceptionMsg(ref string message, Exception e) {
                message += e.Message + Environment.NewLine;

                if (e.InnerException != null) {
                    ExpandExceptionMsg(ref message, e.InnerException);
                }
            }
        }
        /// <summary>
        /// OrderNumber is the order number the caller passed to
        /// WriteServiceOrderToDatabaseAndValidate, which can differ from the order's new iNumber.
        /// </summary>
        public class ServiceOrderRefreshedEventArgs {
            public int OrderNumber { get; set; }
            public ServiceOrder ServiceOrder { get; set; }
        }
        /// <summary>
        /// Login events fill LoginDate and LastPing from the database. Ping events set only
        /// LastPing, and logout events leave both at their defaults.
        /// </summary>
        public class LoginUserEventArgs {
            public Service Service { get; set; }
            public PriceRegion PriceRegion { get; set; }
            public int OrderNumber { get; set; }
            public string DriveLetter { get; set; }
            public string UID { get; set; }
            public string UserName { get; set; }
            public string MachineName { get; set; }
            public DateTime LoginDate { get; set; }
            public DateTime LastPing { get; set; }
        }
        #endregion

        #region EventHandler delegates

        /// <summary>
        /// DocumentServicesEventHandler is the only delegate with a sender and EventArgs. The
        /// others pass their payload directly.
        /// </summary>
        public delegate void InternetExceptionEventHandler(Exception e);
        public delegate void DataExceptionEventHandler(DataExceptionEventArgs e);
        public delegate void UserLoggedInEventHandler(LoginUserEventArgs e);
        public delegate void UserPingedEventHandler(LoginUserEventArgs e);
        public delegate void UserLoggedOutEventHandler(LoginUserEventArgs e);
        public delegate void DocumentServicesEventHandler(object sender, EventArgs e);
        public delegate void ServiceOrderRefreshedEventHandler(ServiceOrderRefreshedEventArgs e);
        #endregion
    }
}
