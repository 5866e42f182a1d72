/*
 * Exposes the installed orders over the service contract and starts long jobs on them. Queries
 * pass straight to the static DocumentDataCores by order number, so shared state lives there and
 * in its CheckLists registry, which OrderCheckList fills on first use. Check, run, install,
 * connection-test and refresh requests start a Task.Run and return at once, and their outcome
 * arrives later through the static events. Exceptions crossing the boundary, in returned contracts
 * or event arguments, are first cut down to a plain Exception holding only the message.
 */
namespace obdaLor.Model.HostService {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using obdaLor.Model.Common;
    using obdaLor.Model.Common.Enums;
    using obdaLor.Model.DataAccess;
    using obdaLor.Model.DataContract;
    using obdaLor.Model.welderiaWCFService;
    using obdaLor.Model.welderiaWCFService.Client;
    using static obdaLor.Model.Common.Helpers;

    /// <summary>
    /// The document service hosted for IDocumentServicesContract. Each operation hands on to the
    /// data cores, check lists and web-service client that do the work; its static events tell the
    /// Windows service what the data cores and price updates did.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DocumentServices : IDocumentServicesContract {
        /// <summary>
        /// With the PerCall behaviour a new instance serves each call, so nothing kept in instance
        /// fields would reach the next call.
        /// </summary>
        public DocumentServices() {
        }

        #region Contract Operations

        /// <summary>
        /// Answers without touching any data core, so true shows only that the host can be reached.
        /// </summary>
        public bool PingHost() {
            return true;
        }

        public bool PingUser(string machineName, string userName, int orderNum, string uid) {
            return DocumentDataCores.Ping(machineName, userName, orderNum, uid);
        }

        public List<string> Sections(int orderNum) {
            return DocumentDataCores.Sections(orderNum);
        }

        public int UserCount(int orderNum) {
            return DocumentDataCores.UserCount(orderNum);
        }

        public int MaxUsers(int orderNum) {
            return DocumentDataCores.MaxUsers(orderNum);
        }

        public Dictionary<string, string> SectionIDs(int orderNum) {
            return DocumentDataCores.SectionIDs(orderNum);
        }

        public Dictionary<string, string> SectionPages(int orderNum, string section) {
            return DocumentDataCores.SectionPages(orderNum, section);
        }

        public List<string> SectionPageList(int orderNum, string section) {
            return DocumentDataCores.SectionPageList(orderNum, section);
        }

        public string PageSection(int orderNum, string page) {
            return DocumentDataCores.PageSection(orderNum, page);
        }

        public List<string> SectionSubjectList(int orderNum, string section) {
            return DocumentDataCores.TitleList(orderNum, section);
        }

        public List<string> SectionSubjectPageList(int orderNum, string section, string title) {
            return DocumentDataCores.PageNumbers(orderNum, section, title);
        }

        public byte[] PackageRawBytes(int orderNum, string page) {
            return DocumentDataCores.PackageBytes(orderNum, page);
        }

        public byte[] ArchivePackageRawBytes(int orderNum, string page, string mailingNumber) {
            return DocumentDataCores.ArchivePackageBytes(orderNum, page, mailingNumber);
        }

        public List<string> Index(int orderNum) {
            return DocumentDataCores.IndexLetters(orderNum);
        }

        public List<string> IndexSubjectList(int orderNum, string indexLetter) {
            return DocumentDataCores.IndexTitles(orderNum, indexLetter);
        }

        public string LoginUser(int orderNum, string userName, string machineName) {
            return DocumentDataCores.Login(orderNum, userName, machineName);
        }

        public bool LogoutUser(int orderNum, string uid, string userName, string machineName) {
            return DocumentDataCores.Logout(orderNum, uid, userName, machineName);
        }

        public bool IsUserLoggedIn(int orderNum, string uid, string userName, string machineName) {
            return DocumentDataCores.IsLoggedIn(orderNum, uid, userName, machineName);
        }

        public bool IsAtMaxUsers(int orderNum) {
            return DocumentDataCores.IsMaxUsersLoggedIn(orderNum);
        }

        public List<string> SubjectPageList(int orderNum, string subject) {
            return DocumentDataCores.SubjectPages(orderNum, subject);
        }

        public List<string> SubjectSectionList(int orderNum, string subject) {
            return DocumentDataCores.SubjectSections(orderNum, subject);
        }

        public DataCoreSources LoadDataCores() {
            return DocumentDataCores.LoadLocalDataCoreSources();
        }

        public void LoadSubscriptions() {
            DocumentDataCores.InitDataCoreSubscriptions();
        }

        public List<SubscriptionContract> Subscriptions() {
            // LastException is reassigned on the contract objects the property returns, swapping
            // each exception for one carrying only its message.
            List<SubscriptionContract> contracts = DocumentDataCores.SubscriptionContracts;
            foreach (SubscriptionContract contract in contracts) {
                contract.LastException = PlainException(contract.LastException);
            }
            return contracts;
        }

        public ExObservableCollection<KeywordSearchResult> Find(int orderNum, string keyword) {
            return DocumentDataCores.Find(orderNum, keyword);
        }

        public List<Mailing> MailingList(int orderNum) {
            return DocumentDataCores.MailingList(orderNum);
        }

        public List<MailingItem> MailingItems(int orderNum, string mailingNumber) {
            return DocumentDataCores.MailingItems(orderNum, mailingNumber);
        }

        public List<MailingItem> PageMailingItems(int orderNum, string pageNumber) {
            return DocumentDataCores.PageMailingItems(orderNum, pageNumber);
        }

        public DateTime LastUpdate(int orderNum) {
            return DocumentDataCores.LastUpdate(orderNum);
        }

        public int PageCount(int orderNum) {
            return DocumentDataCores.PageCount(orderNum);
        }

        public DateTime LastUpdateCheck(int orderNum) {
            return DocumentDataCores.LastUpdateCheck(orderNum);
        }

        public List<string> UserList(int orderNum) {
            return DocumentDataCores.UserList(orderNum);
        }

        public List<DriveInfoContract> Drives() {
            // Every drive the host reports is listed, ready or not.
            var drives = new List<DriveInfoContract>();
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                drives.Add(DriveContract(drive));
            }
            return drives;
        }

        public DriveInfoContract DriveProfile(int orderNum) {
            // An unknown order number gives null rather than an exception; otherwise the drive is
            // the one named by the data core's DriveLetter.
            DataCore dataCore = DocumentDataCores.GetDataCore(orderNum);
            if (dataCore == null) {
                return null;
            }
            return DriveContract(new DriveInfo(dataCore.DriveLetter));
        }

        /// <summary>
        /// Loads the order's check list in the background; the result reaches the Windows service
        /// through OnCheckedPriceUpdateAvailable.
        /// </summary>
        public void RequestCheckUpdate(int orderNum, string fromMachine) {
            // A null check list means no data core exists for the order; the request then ends
            // with no event.
            CheckList checkList = OrderCheckList(orderNum);
            if (checkList == null) {
                return;
            }
            // The call returns as soon as the task is queued, and the caller learns the result
            // only from the event.
            Task.Run(async () => {
                // LoadAsync runs only when InitializeAsync reports success. The event below is
                // raised either way, so a failed initialization still reports whatever pending
                // pages and LastError the check list holds.
                if (await checkList.InitializeAsync()) {
                    await checkList.LoadAsync();
                }
                // DocumentCount is the number of pending pages the check list holds at this point.
                RaiseOnCheckedPriceUpdateAvailable(new CheckedPriceUpdateAvailableEventArgs {
                    MachineName = NetworkBrowser.FullComputerName(),
                    OrderNumber = orderNum.ToString(),
                    DocumentCount = checkList.PendingPages.Count,
                    Error = PlainException(checkList.LastError)
                });
            });
        }

        /// <summary>
        /// Runs the order's pending pages in the background, loading them first when no check has;
        /// the check list raises the progress, completed and aborted events.
        /// </summary>
        public void RequestRunUpdate(int orderNum, string fromMachine) {
            DataCore dataCore = DocumentDataCores.GetDataCore(orderNum);
            // Only a known order whose IsOrderValid is true can be run; because the data core
            // exists here, OrderCheckList below cannot return null.
            if (dataCore == null || !dataCore.IsOrderValid) {
                return;
            }
            CheckList checkList = OrderCheckList(orderNum);
            Task.Run(async () => {
                // Pages already loaded by an earlier check are kept, and only an empty list
                // triggers a fresh initialize and load. RunAsync is called even when initializing
                // fails.
                if (checkList.PendingPages.Count == 0 && await checkList.InitializeAsync()) {
                    await checkList.LoadAsync();
                }
                await checkList.RunAsync();
            });
        }

        public void RequestCancelUpdate(int orderNum, string fromMachine) {
            // FindCheckList creates nothing, so a cancel for an order with no registered check
            // list is ignored. Otherwise the cancel goes to the token source of the check list
            // that check and run requests share.
            CheckList checkList = DocumentDataCores.FindCheckList(orderNum);
            if (checkList != null) {
                checkList.CancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Fetches the purchased order from the web service and registers the machine ID to it in
        /// the background. Only an order registered this way is handed on to be installed.
        /// </summary>
        public void RequestInstallOrder(string rootPath, int orderNum, string fromMachine, string machineID, string license) {
            // Everything runs on a background task, and both events below are raised on success
            // and on failure alike.
            Task.Run(() => {
                ServiceOrder serviceOrder = null;
                bool result = false;
                Exception error = null;
                try {
                    serviceOrder = welderiaWCFServiceClient.OrderInfo(license, orderNum);
                    // An order the license does not hold comes back as null; throwing here sends
                    // it down the same path as a failed web-service call. Example: an unknown
                    // order 512 gives Error "Order 512 was not found for this license." and Result
                    // false in both events.
                    if (serviceOrder == null) {
                        throw new Exception(string.Format("Order {0} was not found for this license.", orderNum));
                    }
                    // The machine ID is registered only after the order has been found.
                    result = DocumentDataCores.RegisterMachineID(license, orderNum, machineID);
                    if (result) {
                        // The fetched order is stamped with the machine ID only when registration
                        // succeeded.
                        serviceOrder.sMachineID = machineID;
                    }
                }
                catch (Exception ex) {
                    // Any failure from the lookup or the registration ends here, with Result left
                    // false and the exception reduced to its message.
                    error = PlainException(ex);
                }
                // When no order was fetched, a ServiceOrder holding just the order number and
                // machine ID is sent, so receivers of this event get an order in every case.
                RaiseOnMachineIDRegistered(new MachineIDRegisteredEventArgs {
                    Machine = fromMachine,
                    ServiceOrder = serviceOrder ?? new ServiceOrder { iNumber = orderNum, sMachineID = machineID },
                    Result = result,
                    Error = error
                });
                // The order goes on for installing only when Result is true; otherwise
                // ServiceOrder is null.
                RaiseOnDataCoreInstalled(new DataCoreInstalledEventArgs {
                    Machine = fromMachine,
                    RootPath = rootPath,
                    ServiceOrder = result ? serviceOrder : null,
                    Result = result,
                    Error = error
                });
            });
        }

        /// <summary>
        /// Tests the web service and the content site in the background, one event per test.
        /// </summary>
        public void RequestCheckRemoteConnections(string fromMachine) {
            // The two tests run one after the other on the same task, and each raises its own
            // event as soon as it finishes.
            Task.Run(() => {
                // An empty message counts as a passed test; any other text is the failure reported
                // by the client.
                string message = welderiaWCFServiceClient.PingWithExceptionMessage();
                RaiseOnRemoteConnectionsTestCompleted(new RemoteConnectionsTestCompletedEventArgs {
                    Test = welderiaWCFServiceClient.EndpointAddress,
                    MachineName = NetworkBrowser.FullComputerName(),
                    Passed = message == string.Empty,
                    Message = message
                });
                RaiseOnRemoteConnectionsTestCompleted(new RemoteConnectionsTestCompletedEventArgs {
                    Test = RalbevikWebAddress,
                    MachineName = NetworkBrowser.FullComputerName(),
                    Passed = CanConnectToRalbevikDotCom
                });
            });
        }

        public void RequestRefreshServiceOrder(int orderNum, string fromMachine) {
            // The refresh needs the license stored in the order's data core; without a data core
            // nothing happens, and no event is raised from here.
            DataCore dataCore = DocumentDataCores.GetDataCore(orderNum);
            if (dataCore == null) {
                return;
            }
            Task.Run(() => DocumentDataCores.RefreshServiceOrderUsingWebService(dataCore.License, orderNum));
        }

        public SubscriptionContract SubscriptionContract(int orderNum) {
            // When the database yields no contract, an empty one is returned instead of null, and
            // its LastException is made plain as in Subscriptions.
            SubscriptionContract contract = DocumentDataCores.RefreshSubscriptionContractFromDatabase(orderNum) ?? new SubscriptionContract();
            contract.LastException = PlainException(contract.LastException);
            return contract;
        }

        public List<ChecklistPage> ChecklistPages(int orderNum) {
            // An order without a registered check list gives an empty list. Nothing is loaded
            // here, so only pages that a check or run has already loaded appear.
            var pages = new List<ChecklistPage>();
            CheckList checkList = DocumentDataCores.FindCheckList(orderNum);
            if (checkList == null) {
                return pages;
            }
            foreach (var pendingPage in checkList.PendingPages) {
                // The service, region and language come from the check list, and the rest comes
                // from each pending page.
                pages.Add(new ChecklistPage {
                    OrderNum = orderNum,
                    eService = checkList.eService,
                    eRegion = checkList.eRegion,
                    eLanguage = checkList.eLanguage,
                    Number = pendingPage.PageNumber,
                    Section = pendingPage.Section,
                    Title = pendingPage.PageTitle,
                    Date = pendingPage.PageDate,
                    Comment = pendingPage.PageComment
                });
            }
            return pages;
        }

        public byte[] ChecklistPendingPagePackage(int orderNum, string section, string page) {
            CheckList checkList = DocumentDataCores.FindCheckList(orderNum);
            // With no check list for the order, an empty array is returned instead of null.
            if (checkList == null) {
                return new byte[0];
            }
            return checkList.PendingPagePackageBytes(section, page);
        }

        /// <summary>
        /// The order's registered check list, made and registered on first use.
        /// </summary>
        private static CheckList OrderCheckList(int orderNum) {
            // Reusing the registered check list means check, run, cancel and page queries on one
            // order all share the same pending pages and token source.
            CheckList checkList = DocumentDataCores.FindCheckList(orderNum);
            if (checkList != null) {
                return checkList;
            }
            DataCore dataCore = DocumentDataCores.GetDataCore(orderNum);
            if (dataCore == null) {
                return null;
            }
            // Registering it in CheckLists lets later FindCheckList calls, such as cancel or the
            // checklist queries, find it.
            checkList = new CheckList(dataCore.eService, dataCore.ePriceRegion, dataCore);
            DocumentDataCores.CheckLists.Add(checkList);
            return checkList;
        }

        private static DriveInfoContract DriveContract(DriveInfo drive) {
            // Name, type, readiness and serial number are read for every drive; VolumeLabel starts
            // empty so that a drive that is not ready still has a non-null label.
            var contract = new DriveInfoContract {
                Name = drive.Name,
                VolumeLabel = string.Empty,
                DriveType = drive.DriveType.ToString(),
                IsReady = drive.IsReady,
                SerialNumber = DriveMetrics.DriveSerialNumber(drive.Name)
            };
            // DriveInfo throws an IOException when the label, sizes or format of a drive that is
            // not ready are read, so these fields are filled only for ready drives and keep their
            // defaults otherwise.
            if (drive.IsReady) {
                contract.VolumeLabel = drive.VolumeLabel ?? string.Empty;
                contract.AvailableFreeSpace = drive.AvailableFreeSpace;
                contract.TotalFreeSpace = drive.TotalFreeSpace;
                contract.TotalSize = drive.TotalSize;
                contract.DriveFormat = drive.DriveFormat;
            }
            return contract;
        }

        /// <summary>
        /// WCF serialises only a plain Exception, so exceptions are handed on by their message.
        /// </summary>
        private static Exception PlainException(Exception ex) {
            // Null stays null; otherwise only the message is kept, so the type, stack trace and
            // inner exceptions are lost. For example, an IOException with an inner exception
            // arrives as one Exception with the outer message.
            return ex == null ? null : new Exception(ex.Message);
        }

        #endregion
        #region Host Service Events

        /// <summary>
        /// These are static so that one subscription serves every call of every per-call instance;
        /// handlers of the events raised above run on the background task that raises them.
        /// </summary>
        public static event MachineIDRegisteredEventHandler OnMachineIDRegistered;
        public static event DataCoreInstalledEventHandler OnDataCoreInstalled;
        public static event DataCoreLoadedEventHandler OnDataCoreLoaded;
        public static event DataCoreRefreshedEventHandler OnDataCoreRefreshed;
        public static event CheckedPriceUpdateAvailableEventHandler OnCheckedPriceUpdateAvailable;
        public static event PriceUpdateProgressEventHandler OnPriceUpdateProgress;
        public static event PriceUpdateProgressEventHandler OnPriceUpdateCompleted;
        public static event PriceUpdateProgressEventHandler OnPriceUpdateAborted;
        public static event RemoteConnectionsTestCompletedEventHandler OnRemoteConnectionsTestCompleted;

        #endregion

        #region Events Initiating Methods

        public static void RaiseOnMachineIDRegistered(MachineIDRegisteredEventArgs args) {
            // Copying the handler first means an unsubscribe between the test and the call cannot
            // leave a null delegate to invoke; each Raise method follows this pattern.
            MachineIDRegisteredEventHandler tmp = OnMachineIDRegistered;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnDataCoreInstalled(DataCoreInstalledEventArgs args) {
            DataCoreInstalledEventHandler tmp = OnDataCoreInstalled;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnDataCoreLoaded(DataCoreLoadedEventArgs args) {
            DataCoreLoadedEventHandler tmp = OnDataCoreLoaded;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnDataCoreRefreshed(DataCoreRefreshedEventArgs args) {
            DataCoreRefreshedEventHandler tmp = OnDataCoreRefreshed;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnCheckedPriceUpdateAvailable(CheckedPriceUpdateAvailableEventArgs args) {
            CheckedPriceUpdateAvailableEventHandler tmp = OnCheckedPriceUpdateAvailable;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnPriceUpdateProgress(PriceUpdateProgressEventArgs args) {
            // Only progress arguments have their Error reduced to a plain exception here;
            // completed and aborted arguments pass on unchanged.
            args.Error = PlainException(args.Error);
            PriceUpdateProgressEventHandler tmp = OnPriceUpdateProgress;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnPriceUpdateCompleted(PriceUpdateProgressEventArgs args) {
            PriceUpdateProgressEventHandler tmp = OnPriceUpdateCompleted;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnPriceUpdateAborted(PriceUpdateProgressEventArgs args) {
            PriceUpdateProgressEventHandler tmp = OnPriceUpdateAborted;
            if (tmp != null) {
                tmp(args);
            }
        }

        public static void RaiseOnRemoteConnectionsTestCompleted(RemoteConnectionsTestCompletedEventArgs args) {
            RemoteConnectionsTestCompletedEventHandler tmp = OnRemoteConnectionsTestCompleted;
            if (tmp != null) {
                tmp(args);
            }
        }

        #endregion

        #region Event Arguments

        /// <summary>
        /// Error holds the message when a step threw, and Result can also be false with no Error
        /// when registration returned false.
        /// </summary>
        public class MachineIDRegisteredEventArgs : EventArgs {
            public string Machine { get; set; }
            public ServiceOrder ServiceOrder { get; set; }
            public bool Result { get; set; }
            public Exception Error { get; set; }
        }

        public class DataCoreInstalledEventArgs : EventArgs {
            public string Machine { get; set; }
            public string RootPath { get; set; }
            public ServiceOrder ServiceOrder { get; set; }
            public bool Result { get; set; }
            public Exception Error { get; set; }
        }

        public class DataCoreLoadedEventArgs : EventArgs {
            public string MachineName { get; set; }
            public string MachineID { get; set; }
            public string DriveLetter { get; set; }
            public string RootPath { get; set; }
            public int OrderNum { get; set; }
            public Service eService { get; set; }
            public PriceRegion ePriceRegion { get; set; }
            public Language eLanguage { get; set; }
        }

        public class DataCoreRefreshedEventArgs : EventArgs {
            public string MachineName { get; set; }
            public string MachineID { get; set; }
            public string DriveLetter { get; set; }
            public int OrderNum { get; set; }
            public Service eService { get; set; }
            public PriceRegion ePriceRegion { get; set; }
        }

        /// <summary>
        /// Test names the address tested; Message is set only by the web-service test and is empty
        /// when that test passed.
        /// </summary>
        public class RemoteConnectionsTestCompletedEventArgs : EventArgs {
            public string Test { get; set; }
            public string MachineName { get; set; }
            public bool Passed { get; set; }
            public string Message { get; set; }
            public Exception Error { get; set; }
        }

        #endregion

        #region EventHandler delegates

        /// <summary>
        /// The handlers take only the arguments and no sender, since the events are static and have
        /// no instance to report.
        /// </summary>
        public delegate void MachineIDRegisteredEventHandler(MachineIDRegisteredEventArgs e);
        public delegate void DataCoreInstalledEventHandler(DataCoreInstalledEventArgs e);
        public delegate void DataCoreLoadedEventHandler(DataCoreLoadedEventArgs e);
        public delegate void DataCoreRefreshedEventHandler(DataCoreRefreshedEventArgs e);
        public delegate void CheckedPriceUpdateAvailableEventHandler(CheckedPriceUpdateAvailableEventArgs e);
        public delegate void PriceUpdateProgressEventHandler(PriceUpdateProgressEventArgs e);
        public delegate void RemoteConnectionsTestCompletedEventHandler(RemoteConnectionsTestCompletedEventArgs e);

        #endregion
    }
}
