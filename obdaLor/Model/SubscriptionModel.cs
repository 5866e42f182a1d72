/*
 * Keeps one subscription's state (license, install path, service, price region, server order and a
 * local database wrapper) and runs its activation and price-update workflows on background
 * workers. Read-only values such as dates, users and validity come from the order when one is
 * present, otherwise from the loaded database, with fixed fallbacks when neither exists.
 * Activation registers the machine with the web service on a worker, loads a fresh database,
 * copies the order into it and creates a Synchronize object. UpdateCheck downloads a checklist,
 * has Sync load the pending update pages and copies them into PendingUpdateItems. RunUpdate then
 * drives Sync's worker, forwarding progress and logging the outcome. Sync exists only after
 * construction with a non-empty root path or after a successful activation, and the update methods
 * rely on it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess;
using obdaLor.Model.DataAccess.SqlCeData;
using static obdaLor.Model.DataAccess.SqlCeData.Database;
using static obdaLor.Model.DataAccess.SqlCeData.Database.SyncLog;
using obdaLor.Model.welderiaWCFService;
using obdaLor.Model.welderiaWCFService.Client;
using obdaLor.Model.HostService;
using obdaLor.Model.LocalizeResources;
using obdaLor.Model.Sync;

namespace obdaLor.Model {
	/// <summary>
	/// Two instances are equal only when their GuidID values match, whatever their license or
	/// order.
	/// </summary>
	public class SubscriptionModel : IEquatable<SubscriptionModel> {
		#region data members
		/// <summary>
		/// Set by Activate and read on the worker thread to build RootPath.
		/// </summary>
		private string _driveLetter;
		private BackgroundWorker _getChecklistWorker;
		private CheckList _checkList;
		/// <summary>
		/// Sent to the web service when the worker registers this machine.
		/// </summary>
		private string _machineID;
		private BackgroundWorker _activateWorker;
		/// <summary>
		/// Explicit device ID; while it is null or empty, DeviceID is derived from the drive
		/// instead.
		/// </summary>
		private string _deviceID;
		private string _rootPath;
		private WebProxy _proxy;

		/// <summary>
		/// Assigned only by the full constructor and the sole field compared by Equals, so two
		/// models built from the same data are not equal.
		/// </summary>
		public Guid GuidID;
		#endregion

		#region Properties
		public ModelServiceSubscriptionData ServiceDatabase { get; set; }

		public UpdateItemsCollection PendingUpdateItems { get; set; }

		public ServiceOrder ServiceOrder { get; set; }

		public int RenewalParentOrderNum { get; set; }

		/// <summary>
		/// Without an explicit value, the ID is the serial number of the drive that holds RootPath.
		/// It is read again on every get and not stored, and it is empty when RootPath is empty.
		/// </summary>
		public string DeviceID {
			get { 
				if(string.IsNullOrEmpty(_deviceID)) {
					if(_rootPath != string.Empty) {
						DriveInfo di = new DriveInfo(_rootPath);
						return DriveMetrics.DriveSerialNumber(di.Name);
					} else {
						return string.Empty;
				}
				} else {
					return _deviceID;
				}
			}
			set {
				_deviceID = value;
			}
		}

		public string License { get; set; }

		public Service eService { get; set; }

		/// <summary>
		/// The setter pushes the path into ServiceDatabase so both agree. In the constructor
		/// RootPath is set before ServiceDatabase exists, so that first assignment is not
		/// forwarded.
		/// </summary>
		public string RootPath {
			get { return _rootPath; }
			set {
				_rootPath = value;
				if(ServiceDatabase != null) {
					ServiceDatabase.RootPath = value;
				}
			}
		}

		public PriceRegion ePriceRegion { get; set; }

		public Language eLanguage { 
			// Only the Fpq region maps to French; every other region falls back to
			// English.
			get { if(ePriceRegion == PriceRegion.Fpq) return Language.French; else return Language.English; }
		}

		/// <summary>
		/// Zero stands for no order; Activate treats any value below 1 as unset.
		/// </summary>
		public int OrderNumber { get { return ServiceOrder == null ? 0 : ServiceOrder.iNumber; } }

		/// <summary>
		/// Reports valid whenever there is no database to ask, and the setter does nothing in that
		/// case.
		/// </summary>
		public bool IsOrderValid {
			get { return ServiceDatabase == null || ServiceDatabase.Database == null ? true : ServiceDatabase.Database.IsOrderValid; }
			set {
				if(ServiceDatabase != null && ServiceDatabase.Database != null) {
					ServiceDatabase.Database.IsOrderValid = value;
				}
			}
		}

		public bool IsActivated { get; set; }

		public bool IsInstalled { get; set; }

		/// <summary>
		/// This and the next two properties need ServiceDatabase to be non-null. They return an
		/// empty collection or zero until the database is initialized.
		/// </summary>
		public LoginUsers Users {
			get { return ServiceDatabase.IsDatabaseInitialized ? ServiceDatabase.Database.Users : new LoginUsers(); }
		}

		public int UserCount {
			get { return ServiceDatabase.IsDatabaseInitialized ? ServiceDatabase.Database.UserCount : 0; }
		}

		public int MaxUsers { 
			get { return ServiceDatabase.IsDatabaseInitialized ? ServiceDatabase.Database.MaxUsers : 0; }
		}

		/// <summary>
		/// The order takes priority over the database; DateTime.MinValue is returned when neither
		/// is available.
		/// </summary>
		public DateTime StartDate { 
			get {
				if(ServiceOrder != null) {
					return ServiceOrder.dStartDate;
				} else if(ServiceDatabase.IsDatabaseInitialized) {
					return ServiceDatabase.Database.OrderStartDate;
				}
				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Same priority as StartDate: order first, then database, then DateTime.MinValue.
		/// </summary>
		public DateTime ExpiryDate {
			get {
				if(ServiceOrder != null) {
					return ServiceOrder.dExpiryDate;
				} else if(ServiceDatabase.IsDatabaseInitialized) {
					return ServiceDatabase.Database.OrderExpiryDate;
				}
				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Both dates use the "MMM dd yyyy" pattern, so month names follow the current culture.
		/// </summary>
		public string Term {
			get { return string.Format("{0} - {1}", StartDate.ToString("MMM dd yyyy"), ExpiryDate.ToString("MMM dd yyyy")); }
		}

		public string Status {
			get { 
				if(IsOrderValid) {
					return Utils.GetResourceString(ResStr.EN_SubscriptionModel_OrderValid);
				} else {
					return Utils.GetResourceString(ResStr.EN_SubscriptionModel_OrderExpired);
				}
			}
		}

		/// <summary>
		/// Sorts the database's collection newest first before returning it; null when the database
		/// is not initialized.
		/// </summary>
		public EventLogCollection EventLogItems {
			get {
				if(ServiceDatabase.IsDatabaseInitialized) {
					EventLogCollection ec = ServiceDatabase.Database.EventLogItems;
					ec.Sort<DateTime>(p => p.Date, ListSortDirection.Descending);
					return ec;
				}
				return null;
			}
		}

		/// <summary>
		/// A Sync created later through its constructor receives only the database, not this proxy.
		/// </summary>
		public WebProxy Proxy {
			get { return _proxy; }
			set {
				_proxy = value;
				if(Sync != null) {
					Sync.Proxy = value;
				}
			}
		}

		/// <summary>
		/// Labels come from resources; the values are the enum names and the order number, which is
		/// 0 with no order.
		/// </summary>
		public string Description {
			get {
				return string.Format(Utils.GetResourceString(ResStr.EN_ProgramType) + ": {0}, " + Utils.GetResourceString(ResStr.EN_Programm_Category) + ": {1}, " + Utils.GetResourceString(ResStr.EN_ProgrammNumber) + ": {2}.", eService, ePriceRegion, OrderNumber);
			}
		}
		#endregion

		#region Cunstructor
		public SubscriptionModel() {
		}

		/// <summary>
		/// With a non-empty root path, the model counts as installed and activated. It uses the
		/// given database or creates and loads one, copies any order into it and creates Sync. With
		/// an empty path, it gets a database without a path and no Sync.
		/// </summary>
		public SubscriptionModel(string license, string rootPath, Service service, PriceRegion priceRegion, ServiceOrder _order, ModelServiceSubscriptionData _database)
			: this() {
			GuidID = Guid.NewGuid();
			License = license;
			RootPath = rootPath;
			eService = service;
			ePriceRegion = priceRegion;
			ServiceOrder = _order;
			PendingUpdateItems = new UpdateItemsCollection();
			if(rootPath != "") {
				IsInstalled = true;
				
				if(_database != null) {
					ServiceDatabase = _database;
				} else {
					ServiceDatabase = new ModelServiceSubscriptionData(license, rootPath, service, priceRegion);
					ServiceDatabase.LoadDatabase();
				}

				if(ServiceOrder != null) {
					// The order is written first, so the OrderNum read back next equals the
					// order's own number.
					WriteServiceOrderToDatabase();
					ServiceOrder.iNumber = ServiceDatabase.Database.OrderNum;
				}

				IsActivated = true;

				if(ServiceDatabase.Database.PageCount > 0) {
					IsInstalled = true;
				}
				Sync = new Synchronize(ServiceDatabase.Database);
			} else {
				IsInstalled = false;
				ServiceDatabase = new ModelServiceSubscriptionData(license, service, priceRegion);
				Sync = null;
			}
		}

		public SubscriptionModel(string license, string rootPath, Service service, PriceRegion priceRegion, ModelServiceSubscriptionData _database) 
			: this(license, rootPath, service, priceRegion, null, _database) {

		}

		public SubscriptionModel(string license, string rootPath, Service service, PriceRegion priceRegion, ServiceOrder _order)
			: this(license, rootPath, service, priceRegion, _order, null) {

		}

		public SubscriptionModel(string license, string rootPath, Service service, PriceRegion priceRegion)
			: this(license, rootPath, service, priceRegion, null, null) {

		}
		#endregion

		#region Activation procedures
		/// <summary>
		/// The begin event fires before any check. A failure before the worker starts resets the
		/// machine ID on the server when an order number exists, and raises the end event with the
		/// exception as Result.
		/// </summary>
		public void Activate(string driveLetter, string machineID) {
			RaiseOnBeginActivation(new ActivationEventArgs() { Result = null, Subscription = this });
			_driveLetter = driveLetter;
			_machineID = machineID;
			try {
				if(OrderNumber < 1) {
					throw new NullReferenceException("Order number has not been set.");
				}
				Run();
			} catch(Exception ex) {
				if(OrderNumber > 0) {
					welderiaWCFServiceClient.ResetMachineID(License, OrderNumber);
				}
				RaiseOnEndActivation(new ActivationEventArgs() { Result = ex, Subscription = this });
			}
		}

		/// <summary>
		/// BackgroundWorker raises RunWorkerCompleted through the synchronization context of the
		/// starting thread, so the completion events reach UI callers on their own thread.
		/// </summary>
		private void Run() {
			_activateWorker = new BackgroundWorker();
			_activateWorker.WorkerSupportsCancellation = true;
			_activateWorker.DoWork += ActivationWorkerRun;
			_activateWorker.RunWorkerCompleted += ActivationWorkerCompleted;
			_activateWorker.RunWorkerAsync();
		}

		/// <summary>
		/// An exception makes IsActivated false, and a bool is copied. A null Result, left when the
		/// server refuses registration, leaves IsActivated as it was.
		/// </summary>
		private void ActivationWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			if(e.Result is Exception) {
				IsActivated = false;
			} else if(e.Result is bool) {
				IsActivated = (bool)e.Result;
			}

			if(IsActivated) {
				// Sync is rebuilt over the database the worker just loaded.
				Sync = new Synchronize(ServiceDatabase.Database);
				DocumentDataCores.WriteServiceOrderToDatabaseAndValidate(OrderNumber, ServiceOrder);
			}
			RaiseOnEndActivation(new ActivationEventArgs() { Subscription = this, Result = e.Result });
		}

		private void ActivationWorkerRun(object sender, DoWorkEventArgs e) {
			AsyncActivate(e);
		}

		/// <summary>
		/// Runs on the worker thread and stores any exception in Result instead of throwing, so the
		/// completion handler sees it.
		/// </summary>
		private void AsyncActivate(DoWorkEventArgs e) {
			try {
				// For example, drive letter "E:" gives "E:\welderia". This must be set before the
				// new database is created, because that database takes its path from here.
				RootPath = _driveLetter + "\\welderia";
				// If registration returns false, Result stays null and nothing below runs.
				bool registered = welderiaWCFServiceClient.RegisterMachineID(License, ServiceOrder.iNumber, _machineID);
				if(registered) {
					// The server's copy of the order replaces the local one before it is written
					// to the database.
					ServiceOrder = welderiaWCFServiceClient.OrderInfo(License, ServiceOrder.iNumber);
					// The database is created without a path, given RootPath, and only then
					// loaded.
					ServiceDatabase = new ModelServiceSubscriptionData(License, eService, ePriceRegion);
					ServiceDatabase.RootPath = RootPath;
					ServiceDatabase.LoadDatabase();
					WriteServiceOrderToDatabase();
					e.Result = true;
				}
			} catch(Exception ex) {
				e.Result = ex;
			}
		}
		#endregion

		/// <summary>
		/// Copies license, user limit, dates and number from the order. It does nothing unless the
		/// order, the wrapper and its database all exist.
		/// </summary>
		public void WriteServiceOrderToDatabase() {
			if(ServiceOrder != null && ServiceDatabase != null && ServiceDatabase.Database != null) {
				ServiceDatabase.Database.Database.License = ServiceOrder.sLicense;
				ServiceDatabase.Database.Database.MaxUsers = ServiceOrder.iMaxUsers;
				ServiceDatabase.Database.OrderExpiryDate = ServiceOrder.dExpiryDate;
				ServiceDatabase.Database.OrderNum = ServiceOrder.iNumber;
				ServiceDatabase.Database.OrderStartDate = ServiceOrder.dStartDate;
			}
		}

		public bool Exists(string rootPath) {
            if (rootPath == string.Empty) return false;
			// Takes the first two characters as the drive, for example "E:\welderia" gives "E:". A
			// path shorter than two characters throws here.
			string drive = rootPath.Substring(0,2);

			// The Engine is built for that drive with this model's service, region and language,
			// and only its Exists value is used.
			Engine engine = new Engine(drive, eService, ePriceRegion, eLanguage, false, false, false);

			return engine.Exists;
		}


		/// <summary>
		/// Needs an initialized database; entries go straight to the database.
		/// </summary>
		public void AddEventLogItem(EventLogCollectionItem logEntry) {
			ServiceDatabase.Database.InsertEventLogItem(logEntry);
		}

		#region IEquatable Members
		public bool Equals(SubscriptionModel other) {
			return GuidID == other.GuidID;
		}
		#endregion

		#region Activation events

		#region OnBeginActivation event
		/// <summary>
		/// Result is null at the begin event. At the end it holds an exception, or the worker's
		/// Result: true, an exception or null.
		/// </summary>
		public class ActivationEventArgs {
			public SubscriptionModel Subscription { get; set; }
			public object Result { get; set; }			
		}

		public delegate void OnBeginActivationEventHandler(ActivationEventArgs e);
		public event OnBeginActivationEventHandler OnBeginActivation;

		private void RaiseOnBeginActivation(ActivationEventArgs args) {
			if(OnBeginActivation != null) {
				OnBeginActivation(args);
			}
		}
		#endregion

		#region OnEndActivation event
		public delegate void OnEndActivationEventHandler(ActivationEventArgs e);
		public event OnEndActivationEventHandler OnEndActivation;
		private void RaiseOnEndActivation(ActivationEventArgs args) {
			if(OnEndActivation != null) {
				OnEndActivation(args);
			}
		}
		#endregion
		#endregion

		#region Loading checklist events
		#region OnBeginLoadChecklist
		public delegate void OnBeginLoadChecklistEventHandler(EventArgs e);
		public event OnBeginLoadChecklistEventHandler OnBeginLoadChecklist;
		private void RaiseOnBeginLoadChecklist(EventArgs args) {
			if(OnBeginLoadChecklist != null) {
				OnBeginLoadChecklist(args);
			}
		}
		#endregion

		#region OnEndLoadChecklist
		public delegate void OnEndLoadChecklistEventHandler(EventArgs e);
		public event OnEndLoadChecklistEventHandler OnEndLoadChecklist;
		private void RaiseOnEndLoadChecklist(EventArgs args) {
			if(OnEndLoadChecklist != null) {
				OnEndLoadChecklist(args);
			}
		}
		#endregion
		#endregion

		#region Pending items load events
		#region OnPendingUpdateLoadedEvent
		public delegate void PendingUpdateLoadedEventHandler();
		public event PendingUpdateLoadedEventHandler OnPendingUpdateLoaded;
		private void RaiseOnPendingUpdateLoaded() {
			if(OnPendingUpdateLoaded != null) {
				OnPendingUpdateLoaded();
			}
		}
		#endregion
		#endregion

		#region Run update events
		#region OnBeginRunUpdate
		public delegate void OnBeginRunUpdateEventHandler(EventArgs e);
		public event OnBeginRunUpdateEventHandler OnBeginRunUpdate;
		private void RaiseOnBeginRunUpdate(EventArgs args) {
			if(OnBeginRunUpdate != null) {
				OnBeginRunUpdate(args);
			}
		}
		#endregion
		#region OnProgressRunUpdate
		/// <summary>
		/// Count and Counter are copied from Synchronize.RunEventArgs, and Result is left unset by
		/// RunUpdateProgressChanged.
		/// </summary>
		public class UpdateEventArgs {
			public int Count { get; set; }
			public int Counter { get; set; }
			public SyncLogItem Item { get; set; }
			public object Result { get; set; }			
		}

		public delegate void OnProgressRunUpdateEventHandler(UpdateEventArgs e);
		public event OnProgressRunUpdateEventHandler OnProgressRunUpdate;
		private void RaiseOnProgressRunUpdate(UpdateEventArgs args) {
			if(OnProgressRunUpdate != null) {
				OnProgressRunUpdate(args);
			}
		}
		#endregion

		#region OnEndRunUpdate
		public delegate void OnEndRunUpdateEventHandler(EventArgs e);
		public event OnEndRunUpdateEventHandler OnEndRunUpdate;
		private void RaiseOnEndRunUpdate(EventArgs args) {
			if(OnEndRunUpdate != null) {
				OnEndRunUpdate(args);
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// Null until a root path is known at construction or activation succeeds.
		/// </summary>
		public Synchronize Sync;
		private BackgroundWorker _loadChecklistWorker;

		#region Downloading and loading procedures
		/// <summary>
		/// Has no completion handler; the outcome reaches callers through the checklist's OnLoading
		/// and OnLoaded events wired in UpdateCheck.
		/// </summary>
		private void DownloadChecklist() {
			_getChecklistWorker = new BackgroundWorker();
			_getChecklistWorker.WorkerReportsProgress = true;
			_getChecklistWorker.WorkerSupportsCancellation = true;
			_getChecklistWorker.DoWork += DownloadChecklistDoWork;			
			_getChecklistWorker.RunWorkerAsync();
		}

		/// <summary>
		/// The database is loaded at the current RootPath before the checklist loads. The begin
		/// event is raised here and may be raised again by OnCheckListLoading.
		/// </summary>
		private void DownloadChecklistDoWork(object sender, DoWorkEventArgs e) {
			try {
				ServiceDatabase.RootPath = RootPath;
				ServiceDatabase.LoadDatabase();
				RaiseOnBeginLoadChecklist(EventArgs.Empty);
				_checkList.Load();
			} catch(Exception) {
			}
		}

		/// <summary>
		/// Completion is reported through Sync.OnPendingUpdateLoaded, not through this worker.
		/// </summary>
		private void LoadPendingItems() {
			_loadChecklistWorker = new BackgroundWorker();
			_loadChecklistWorker.WorkerReportsProgress = true;
			_loadChecklistWorker.WorkerSupportsCancellation = true;
			_loadChecklistWorker.DoWork += LoadPendingItemsDoWork;
			_loadChecklistWorker.RunWorkerAsync();
		}

		private void LoadPendingItemsDoWork(object sender, DoWorkEventArgs e) {
			Sync.LoadPendingUpdatePages(_checkList);
		}
		#endregion

		private List<SyncLogItem> _completedUpdateItems;
		/// <summary>
		/// A call made while Sync's worker is busy returns at once and raises no begin event.
		/// </summary>
		public void RunUpdate() {
			if(Sync.UpdateBackgroundWorker.IsBusy) return;
			RaiseOnBeginRunUpdate(EventArgs.Empty);
			_completedUpdateItems = new List<SyncLogItem>();
			// Sync keeps one worker for its life, so each handler is taken off before it is added.
			Sync.UpdateBackgroundWorker.RunWorkerCompleted -= RunUpdateCompleted;
			Sync.UpdateBackgroundWorker.RunWorkerCompleted += RunUpdateCompleted;
			Sync.UpdateBackgroundWorker.ProgressChanged -= RunUpdateProgressChanged;
			Sync.UpdateBackgroundWorker.ProgressChanged += RunUpdateProgressChanged;
			Sync.UpdateBackgroundWorker.RunWorkerAsync();
		}
		
		/// <summary>
		/// UserState is expected to be a Synchronize.RunEventArgs; any other type makes the cast
		/// throw.
		/// </summary>
		private void RunUpdateProgressChanged(object sender, ProgressChangedEventArgs e) {
			var args = (Synchronize.RunEventArgs)e.UserState;
			var addArgs = new UpdateEventArgs();
			addArgs.Count = args.Count;
			addArgs.Counter = args.Counter;
			addArgs.Item = args.Item;
			RaiseOnProgressRunUpdate(addArgs);
		}

		/// <summary>
		/// The end event is raised before the log entry is written. A cancellation is recognised
		/// only by an OperationCanceledException in Error, and other errors are logged as warnings
		/// with their message.
		/// </summary>
		private void RunUpdateCompleted(object sender, RunWorkerCompletedEventArgs e) {
			RaiseOnEndRunUpdate(EventArgs.Empty);
			if(e.Error != null) {
				if(e.Error is OperationCanceledException) {
					var log = new EventLogCollectionItem();
					log.Description = "Running update was aborted by user.";
					AddEventLogItem(log);
				} else {
					string message = string.Format("Error encountered when running price update.{0}{1}", Environment.NewLine, e.Error.Message);
					var log = new EventLogCollectionItem();
					log.Description = message;
					log.Category = EventLogCollectionItem.EventLogCategoryID.Warning;
					AddEventLogItem(log);
				}
			} else {
				var log = new EventLogCollectionItem();
				log.Description = "Update completed.";
				AddEventLogItem(log);
			}
		}

		/// <summary>
		/// Each call builds a new CheckList with the current proxy and hooks its events, then
		/// downloads it on a worker. The ping is started without waiting for it.
		/// </summary>
		public void UpdateCheck() {
			PingWebServiceAsync();
			PendingUpdateItems = new UpdateItemsCollection();
			_checkList = new CheckList(eService, ePriceRegion);
			_checkList.Proxy = Proxy;
			_checkList.OnLoading += OnCheckListLoading;
			_checkList.OnLoaded += OnCheckListLoaded;
			DownloadChecklist();
		}

		private void OnCheckListLoading() {
			RaiseOnBeginLoadChecklist(EventArgs.Empty);
		}

		/// <summary>
		/// A null LastError means the checklist loaded. The handler is detached before it is
		/// attached so Sync's event calls it only once.
		/// </summary>
		private void OnCheckListLoaded() {
			if(_checkList.LastError == null) {
				Sync.OnPendingUpdateLoaded -= OnChecklistPendingItemsLoaded;
				Sync.OnPendingUpdateLoaded += OnChecklistPendingItemsLoaded;
				LoadPendingItems();
			} else { // Unable to connect to server 
				RaiseOnEndLoadChecklist(EventArgs.Empty);
			}
		}
		
		/// <summary>
		/// Replaces the pending items with Sync's current log items, then signals the end of the
		/// check.
		/// </summary>
		private void OnChecklistPendingItemsLoaded() {
			PendingUpdateItems.Clear();
			foreach(SyncLogItem item in Sync.SyncLogItems) {
				PendingUpdateItems.Add(item);
			}
			RaiseOnEndLoadChecklist(EventArgs.Empty);
		}

		/// <summary>
		/// Returns without pinging when the license is empty, the order number is 0 or the device
		/// ID is empty. Reading DeviceID here may query the drive serial.
		/// </summary>
		public async void PingWebServiceAsync() {
			if(License == string.Empty) return;
			if(OrderNumber == 0) return;
			if(DeviceID == string.Empty) return;		
			await PingWebServiceAsyncWorker(License, OrderNumber, DeviceID);
		}

		/// <summary>
		/// Runs on a pool thread and skips the ping when there is no internet connection.
		/// </summary>
		private async Task PingWebServiceAsyncWorker(string license, int orderNum, string deviceID) {
			await TaskEx.Run(() => {
				if(!InternetCS.IsConnectedToInternet()) return;
				welderiaWCFServiceClient.PingLogin(license, orderNum, deviceID);
			});				
		}
	}
}
