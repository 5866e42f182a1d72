/*
 * Presents one subscription to a WPF view: it wraps a SubscriptionModel, exposes commands and
 * change-notifying properties for binding, and turns the model's activation, checklist, update and
 * connection-pool events into State transitions. A check for new price data runs through
 * UpdateCheck, which stops UpdateTimer and asks the model. The model's checklist events then
 * either start an update or restart the timer, so the next check comes one minute later. Events
 * raised off the UI thread are queued onto a dispatcher before they touch bound properties. Proxy
 * settings are rebuilt into Model.Proxy on every change to a proxy field.
 */
#pragma warning disable 168
#pragma warning disable 414
#pragma warning disable 219
#pragma warning disable 169

#region "Using"
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using System.ComponentModel;
using System.IO.IsolatedStorage;

using obdaLor.Model;
using obdaLor.Model.welderiaWCFService;
using obdaLor.Model.DataAccess;
using obdaLor.Model.Common;
using static obdaLor.Model.Common.DriveMetrics;
using obdaLor.Model.HostService;
using static obdaLor.Model.CheckList;

using obdaLor.Model.DataAccess.SqlCeData;
using static obdaLor.Model.DataAccess.SqlCeData.Database;
using obdaLor.Model.Common.Enums;



#endregion






namespace obdaLor.ViewModels
{
    /// <summary>
    /// Derives from DependencyObject so it has its own Dispatcher, which the progress and
    /// connection-pool handlers use. Equality follows the identity rules in Equals rather than
    /// reference identity.
    /// </summary>
    public class SubscriptionViewModel : DependencyObject, IEquatable<SubscriptionViewModel>, INotifyPropertyChanged
    {
        #region "Private"

        //private property deceleration section

        private RelayCommand _updateCommand;
        /// <summary>
        /// Each command field is created on first access of its property and reused after that.
        /// </summary>
        private RelayCommand _activateCommand;
        private RelayCommand _abortPBCommand;
        private RelayCommand _checkUpdateCommand;

        #endregion

        #region Fields

        /// <summary>
        /// This class never assigns this field, so a caller must set it before the model raises its
        /// checklist events; both checklist handlers queue their work through it.
        /// </summary>
        public System.Windows.Threading.Dispatcher UIDispatcher;
        /// <summary>
        /// Created in InitUpdateTimer but not started there. It is started only when a checklist
        /// comes back empty or when an update ends, and it is stopped by UpdateCheck and
        /// OnBeginRunUpdate.
        /// </summary>
        public System.Windows.Threading.DispatcherTimer UpdateTimer;

        private bool _isUpdating;
        private bool _isUserListLoaded;
        /// <summary>
        /// Null means the model's value has not been read yet. The IsInstalled getter fills it on
        /// first read.
        /// </summary>
        private bool? _isInstalled;
        /// <summary>
        /// The value -1 means no user row is selected; the UserListIndex setter derives
        /// IsUserListLoaded from it.
        /// </summary>
        private int _userListIndex = -1;
        private DriveDescriptionList _drives;
        private DriveDescription _drive;
        private string _UriString;
        private int _ConnectionsCount;
        private int _UpdateItemIndex;
        private int _TabIndex;
        private int _OrderNumber;
        private string _RootPath;
        private string _InstallMessage;
        private string _ProgressBarMessage;
        private int _ProgressBarMaxValue;
        private int _ProgressBarValue;
        /// <summary>
        /// Starts as eState.Empty (0) until a handler or method moves it.
        /// </summary>
        private SubscriptionViewModel.eState _State;
        private Exception _Exception;
        private DateTime _LastUpdateCheck;
        private DateTime _LastUpdate;
        private int _PageCount;
        private string _StateMessage;
        private DateTime _StartDate;
        private DateTime _ExpiryDate;
        private int _UserCount;
        private int _MaxUsers;
        private UpdateItemsCollection _UpdateItems;
        private int _UpdateItemsCount;
        private bool _UseProxy;
        private string _ProxyAddress;
        private string _ProxyPort;
        private string _ProxyUsername;
        private string _ProxyPassword;
        private bool _UseProxyAuthorization;
        private bool _AutoRunUpdate;
        private List<string> _ActiveUsers;

        #endregion
        #region "Commands"

        /// <summary>
        /// Runs Model.RunUpdate directly rather than UpdateRun, so the switch to PriceUpdateRunning
        /// is left to OnBeginRunUpdate. It is enabled only while State is PriceUpdateAvailable.
        /// </summary>
        public ICommand UpdateCommand
        {
            get
            {
                if (_updateCommand == null)
                {
                    _updateCommand = new RelayCommand(param => this.Model.RunUpdate(), param => this.CanRunUpdate);
                }
                return _updateCommand;
            }
        }

        /// <summary>
        /// Enabled only when a drive is selected and the model is not yet activated, which is what
        /// lets Activate dereference Drive.
        /// </summary>
        public ICommand ActivateCommand
        {
            get
            {
                if (_activateCommand == null)
                {
                    _activateCommand = new RelayCommand(param => this.Activate(), param => this.CanActivate);
                }
                return _activateCommand;

            }
        }

        private bool CanActivate
        {
            get
            {
                if ((Drive != null) && (!Model.IsActivated)) 
                    return true; 
                return false;
            }
        }

        /// <summary>
        /// Sends the selected drive's letter and serial number to the model. The model's begin and
        /// end activation events then drive the wait cursor and State.
        /// </summary>
        private void Activate()
        {
           
            Model.Activate(Drive.DriveLetter, Drive.DriveSerialNumber);
        }

        /// <summary>
        /// Enabled only while an update is running.
        /// </summary>
        public ICommand AbortPBCommand
        {
            get
            {
                if (_abortPBCommand == null)
                {
                    _abortPBCommand = new RelayCommand(param => this.AbortPB(), param => CanAbortPB);
                }
                return _abortPBCommand;
            }
        }

        /// <summary>
        /// Only requests cancellation of the model's background worker, and only when one exists.
        /// The run ends through the model's end event, not here.
        /// </summary>
        private void AbortPB()
        {
            if (State == eState.PriceUpdateRunning)
            {
                if (Model.Sync.UpdateBackgroundWorker != null)
                {
                    Model.Sync.UpdateBackgroundWorker.CancelAsync();
                }
            }
        }

        private bool CanRunUpdate
        {
            get
            {
                if (State == eState.PriceUpdateAvailable)
                    return true;
                return false;
            }
        }

        private bool CanAbortPB
        {
            get
            {
                if (State == eState.PriceUpdateRunning)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Enabled only in SubscriptionLoadedValidOrder, the state reached after an empty checklist
        /// or a finished update. This keeps a manual check from overlapping a running one.
        /// </summary>
        public ICommand CheckUpdateCommand
        {
            get
            {
                if (_checkUpdateCommand == null)
                {
                    _checkUpdateCommand = new RelayCommand(param => UpdateCheck(), param => CanCheckUpdate);
                }
                return _checkUpdateCommand;
            }
        }

        private bool CanCheckUpdate
        {
            get
            {
                if (State == eState.SubscriptionLoadedValidOrder)
                    return true;
                return false;
            }
        }


        #endregion
        /// <summary>
        /// Set by every parameterized constructor. The parameterless constructor leaves it null,
        /// and most members below dereference it without a check; only Order and IsInstalled test
        /// it.
        /// </summary>
        public SubscriptionModel Model { get; set; }

        #region "Properties"
        /// <summary>
        /// Both descriptions come from the Description() helper applied to the model's enum values.
        /// </summary>
        public string ServiceDescription
        {
            get { return Model.eService.Description(); }
        }

        public string RegionDescription
        {
            get { return Model.ePriceRegion.Description(); }
        }

        public Language eLanguage
        {
            get { return Model.eLanguage; }
        }

        public Service eService
        {
            get
            {
                return Model.eService;
            }
        }

        public PriceRegion ePriceRegion
        {
            get { return Model.ePriceRegion; }
        }


        /// <summary>
        /// Builds the proxy from the stored fields when the model has none. It can still return
        /// null when UseProxy is off or a field is missing.
        /// </summary>
        public System.Net.WebProxy Proxy
        {
            get
            {
                if (Model.Proxy == null)
                    CreateProxy();
                return Model.Proxy;
            }
            set { Model.Proxy = value; }
        }

        /// <summary>
        /// Returns null and ignores writes while no model is set.
        /// </summary>
        public ServiceOrder Order
        {
            get
            {
                if (Model != null)
                    return Model.ServiceOrder;
                return null;
            }
            set
            {
                if (Model != null)
                    Model.ServiceOrder = value;
            }
        }

        #endregion

        /// <summary>
        /// Creates no model, subscribes to no events and makes no timer; it is also the base every
        /// other constructor chains to.
        /// </summary>
        public SubscriptionViewModel()
        {
 

        }

        /// <summary>
        /// Setting UserListIndex to -1 also sets IsUserListLoaded to false. The model's
        /// ServiceDatabase must be non-null once the model is built, even when _database is null,
        /// because the pool-change event is wired on it. The timer is created here but stays
        /// stopped.
        /// </summary>
        public SubscriptionViewModel(string _license, string _rootPath, Service _service, PriceRegion _priceRegion, ServiceOrder _order, ModelServiceSubscriptionData _database): this()
        {
            UserListIndex = -1;
            Model = new SubscriptionModel(_license, _rootPath, _service, _priceRegion, _order, _database);
            Model.OnBeginActivation += new SubscriptionModel.OnBeginActivationEventHandler(OnBeginActivation);
            Model.OnEndActivation += new SubscriptionModel.OnEndActivationEventHandler(OnEndActivation);
            Model.OnBeginLoadChecklist += new SubscriptionModel.OnBeginLoadChecklistEventHandler(OnBeginLoadChecklist);
            Model.OnEndLoadChecklist += new SubscriptionModel.OnEndLoadChecklistEventHandler(OnEndLoadChecklist);
            Model.OnBeginRunUpdate += new SubscriptionModel.OnBeginRunUpdateEventHandler(OnBeginRunUpdate);
            Model.OnProgressRunUpdate += new SubscriptionModel.OnProgressRunUpdateEventHandler(OnProgressRunUpdate);
            Model.OnEndRunUpdate += new SubscriptionModel.OnEndRunUpdateEventHandler(OnEndRunUpdate);
            Model.ServiceDatabase.OnDatabaseConnectionPoolChanged += new ModelServiceSubscriptionData.OnDatabaseConnectionPoolChangedEventHandler(OnDatabaseConnectionPoolChanged);
            InitUpdateTimer();
        }

        /// <summary>
        /// Chains to the main constructor with no service order.
        /// </summary>
        public SubscriptionViewModel(string license, string rootPath, Service service, PriceRegion priceRegion, ModelServiceSubscriptionData _database)
            : this(license, rootPath, service, priceRegion, null, _database)
        {


        }
        /// <summary>
        /// Chains to the main constructor with no database, leaving the model to supply one.
        /// </summary>
        public SubscriptionViewModel(string license, string rootPath, Service service, PriceRegion priceRegion, ServiceOrder _order)
            : this(license, rootPath, service, priceRegion, _order, null)
        {
            
        }

        /// <summary>
        /// Chains with both order and database left null.
        /// </summary>
        public SubscriptionViewModel(string license, string rootPath, Service service, PriceRegion priceRegion)
            : this(license, rootPath, service, priceRegion, null, null)
        {

        }

        /// <summary>
        /// Closes the database's connections only when both the service database and its inner
        /// database exist.
        /// </summary>
        public void Close()
        {
            if ((Model.ServiceDatabase != null) && (Model.ServiceDatabase.Database != null))
            {
                Model.ServiceDatabase.Database.CloseConnections();
            }
        }

        public bool CreateProxy()
        {
            if (UseProxy)
            {
                try
                {
                    System.Net.WebProxy proxy;
                    // Validate empty fields
                    string pa = ProxyAddress;
                    // Since every proxy setter calls this method, an entry that is only partly
                    // typed fails here and leaves Model.Proxy null until each required field is
                    // filled.
                    if (pa.Trim().Length == 0)
                    {
                        throw new Exception("Proxy address has not been defined.");
                    }

                    string port = ProxyPort;
                    if (port.Trim().Length == 0)
                    {
                        throw new Exception("Proxy port has not been defined.");
                    }
                    proxy = new System.Net.WebProxy();
                    proxy.Address = new Uri(string.Format("http://{0}:{1}", pa, port));
                    // Credentials are attached only when authorization is on, and then both the
                    // user name and the password must be non-blank.
                    if (UseProxyAuthorization)
                    {
                        string un = ProxyUsername;
                        
                        if (un.Trim().Length == 0)
                        {
                            throw new Exception("Proxy user name has not been defined.");
                        }
                        string up = ProxyPassword;
                        if (up.Trim().Length == 0)
                        {
                            throw new Exception("Proxy user password has not been defined.");
                        }
                        proxy.Credentials = new System.Net.NetworkCredential(un, up);
                    }
                    Model.Proxy = proxy;
                    return true;
                }
                catch
                {
                    Model.Proxy = null;
                    return false;
                }

            }
            else
            {
                Model.Proxy = null;
                return false;
            }
        }

        /// <summary>
        /// UseProxy is cleared first, so each later setter's CreateProxy call takes the disabled
        /// branch and just nulls Model.Proxy instead of trying to build from half-cleared fields.
        /// </summary>
        public void ClearProxy()
        {
            UseProxy = false;
            UseProxyAuthorization = false;
            ProxyAddress = "";
            ProxyPassword = "";
            ProxyPort = "";
            ProxyUsername = "";
            ProxyPassword = "";
            Proxy = null;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local so that a subscriber removed between the null check and
        /// the call cannot leave a null delegate to invoke.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Public Functions
        /// <summary>
        /// A null Order passes the first guard; only a known, non-activated order stops the check.
        /// A running update or an order the database reports as invalid also returns without
        /// changing State. The timer is stopped so ticks cannot start another check while the model
        /// works. The result arrives through OnBeginLoadChecklist and OnEndLoadChecklist.
        /// </summary>
        public void UpdateCheck()
        {
            if (Order != null)
                if (!Order.bActivated)
                    return;
            if (State == eState.PriceUpdateRunning)
            {
                return;
            }

            if (!Model.ServiceDatabase.Database.IsOrderValid)
            {
                return;
            }

            State = eState.CheckingPriceUpdates;
            UpdateTimer.Stop();
            Model.UpdateCheck();
        }

        /// <summary>
        /// State is set before the model call, so a second call made during the run returns at the
        /// guard.
        /// </summary>
        public void UpdateRun()
        {
            if (State == eState.PriceUpdateRunning) return;
            State = eState.PriceUpdateRunning;
            Model.RunUpdate();
        }

        /// <summary>
        /// Requires Model.Sync.UpdateBackgroundWorker to be non-null whenever State is
        /// PriceUpdateRunning, since it is used without a check.
        /// </summary>
        public void AbortUpdate()
        {
            if (State == eState.PriceUpdateRunning)
            {
                Model.Sync.UpdateBackgroundWorker.CancelAsync();
            }
        }


        /// <summary>
        /// Shows the wait cursor while the drive list is read. Assigning Drives raises a change
        /// only if a different list instance comes back.
        /// </summary>
        public void LoadInstallationDrives()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            Drives = Network.DriveDescriptions;
            Mouse.OverrideCursor = null;
        }
        #endregion

        #region IEquatable<SubscriptionViewModel> Members

        /// <summary>
        /// Identity is decided in this order: both GUIDs set, then both order numbers positive,
        /// then service plus price region. For example, A has an empty GUID and order 0, and B has
        /// GUID G and order 0. If the service and region match, the result is true and
        /// A.Model.GuidID becomes G, so later comparisons use the GUID branch. A true result from
        /// the last branch can write to either model.
        /// </summary>
        public bool Equals(SubscriptionViewModel other)
        {
            if ((Model.GuidID != Guid.Empty) && (other.Model.GuidID != Guid.Empty))
            {
                if (Model.GuidID == other.Model.GuidID)
                {
                    return true;
                }
                return false;
            }
            if ((Model.OrderNumber > 0) && (other.Model.OrderNumber > 0))
            {
                if (Model.OrderNumber == other.Model.OrderNumber)
                {
                    return true;
                }
                return false;
            }

            if (this.eService != other.eService)
                return false;

            if (this.ePriceRegion != other.ePriceRegion)
                return false;

            if ((Model.GuidID == Guid.Empty) && (other.Model.GuidID != Guid.Empty))
            {
                Model.GuidID = other.Model.GuidID;
            }
            else if ((Model.GuidID != Guid.Empty) && (other.Model.GuidID == Guid.Empty))
            {
                other.Model.GuidID = Model.GuidID;
            }
            return true;


        }

        #endregion

        #region Private Functions
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so the
        /// tick handler runs where bound properties may be set.
        /// </summary>
        private void InitUpdateTimer()
        {
            
            UpdateTimer = new DispatcherTimer();
            UpdateTimer.Interval = TimeSpan.FromMinutes(1);
            UpdateTimer.Tick += new EventHandler(OnUpdateTimerTick);


        }

        /// <summary>
        /// The tick goes through UpdateCheck, so its guards apply and the timer stops for the
        /// check.
        /// </summary>
        private void OnUpdateTimerTick(object sender, EventArgs e)
        {
            UpdateCheck();

        }
        #endregion


        /// <summary>
        /// The first read copies Model.IsInstalled into the cache, and later reads never consult
        /// the model again. Changes made to the model directly are therefore not seen. The setter
        /// writes through to the model and raises the change.
        /// </summary>
        public bool IsInstalled 
        { 
            get 
            {
                if (_isInstalled != null)
                    return (bool) _isInstalled;

                if (Model != null)
                {
                    _isInstalled = Model.IsInstalled;
                    return Model.IsInstalled;
                    
                }
                return false;
            } 
            set  
            {
                if ((_isInstalled != value) || (_isInstalled == null))
                {
                    _isInstalled = value;
                    if (Model != null)
                        Model.IsInstalled = value;
                    RaisePropertyChanged("IsInstalled");
                }

            }
        }

        public bool IsUpdating
        {
            get
            {
                return _isUpdating;
            }
            set
            {
                if (_isUpdating != value)
                {
                    _isUpdating = value;
                    RaisePropertyChanged("IsUpdating");
                }
            }
        }

        public bool IsUserListLoaded
        {
            get
            {
                return _isUserListLoaded;
            }
            set
            {
                if (_isUserListLoaded != value)
                {
                    _isUserListLoaded = value;
                    RaisePropertyChanged("IsUserListLoaded");
                }
            }
        }

        /// <summary>
        /// IsUserListLoaded is recomputed on every set, even an unchanged one. For example, 2 makes
        /// it true and -1 makes it false.
        /// </summary>
        public int UserListIndex
        {
            get
            {
                return _userListIndex;
            }
            set
            {
                if (_userListIndex != value)
                {
                    _userListIndex = value;
                    RaisePropertyChanged("UserListIndex");
                }
                if (_userListIndex > -1)
                    IsUserListLoaded = true;
                else
                    IsUserListLoaded = false; 
            }
        }
        /// <summary>
        /// Compares list references, so filling the same list instance in place raises nothing.
        /// </summary>
        public DriveDescriptionList Drives
        {
            get
            {
                return _drives;
            }
            set
            {
                if (_drives != value)
                {
                    _drives = value;
                    RaisePropertyChanged("Drives");
                }
            }
        }

        public DriveDescription Drive 
        { 
            get
            {
                return _drive;
            }
            set
            {
                if (_drive != value)
                {
                    _drive = value;
                    RaisePropertyChanged("Drive");
                }
            }
        }

        public String UriString 
        { 
            get
            {
                return _UriString;
            }
            set
            {
                if (_UriString != value)
                {
                    _UriString = value;
                    RaisePropertyChanged("UriString");
                }
            }
        }

        public int ConnectionsCount 
        { 
            get
            {
                return _ConnectionsCount;
            }
            set
            {
                if (_ConnectionsCount != value)
                {
                    _ConnectionsCount = value;
                    RaisePropertyChanged("ConnectionsCount");
                }
            }
        }

        public int UpdateItemIndex
        {
            get
            {
                return _UpdateItemIndex;
            }
            set
            {
                if (_UpdateItemIndex != value)
                {
                    _UpdateItemIndex = value;
                    RaisePropertyChanged("UpdateItemIndex");
                }
            }
        }

        public int TabIndex 
        { 
            get
            {
                return _TabIndex;
            }
            set
            {
                if (_TabIndex != value)
                {
                    _TabIndex = value;
                    RaisePropertyChanged("TabIndex");
                }
            }
        }

        public int OrderNumber 
        { 
            get
            {
                return _OrderNumber;
            }
            set
            {
                if (_OrderNumber != value)
                {
                    _OrderNumber = value;
                    RaisePropertyChanged("OrderNumber");
                }
            }
        }

        public String RootPath 
        { 
            get
            {
                return _RootPath;
            }
            set
            {
                if (_RootPath != value)
                {
                    _RootPath = value;
                    RaisePropertyChanged("RootPath");
                }
            }
        }

        public String InstallMessage 
        { 
            get
            {
                return _InstallMessage;
            }
            set
            {
                if (_InstallMessage != value)
                {
                    _InstallMessage = value;
                    RaisePropertyChanged("InstallMessage");
                }
            }
        }

        public String ProgressBarMessage 
        { 
            get
            {
                return _ProgressBarMessage;
            }
            set
            {
                if (_ProgressBarMessage != value)
                {
                    _ProgressBarMessage = value;
                    RaisePropertyChanged("ProgressBarMessage");
                }
            }
        }

        public int ProgressBarMaxValue 
        { 
            get
            {
                return _ProgressBarMaxValue;
            }
            set
            {
                if (_ProgressBarMaxValue != value)
                {
                    _ProgressBarMaxValue = value;
                    RaisePropertyChanged("ProgressBarMaxValue");
                }
            }
        }

        public int ProgressBarValue 
        { 
            get
            {
                return _ProgressBarValue;
            }
            set
            {
                if (_ProgressBarValue != value)
                {
                    _ProgressBarValue = value;
                    RaisePropertyChanged("ProgressBarValue");
                }
            }
        }

        /// <summary>
        /// Every command predicate above reads this value, so it gates UpdateCommand,
        /// AbortPBCommand and CheckUpdateCommand.
        /// </summary>
        public SubscriptionViewModel.eState State 
        { 
            get
            {
                return _State;
            }
            set
            {
                if (_State != value)
                {
                    _State = value;
                    RaisePropertyChanged("State");
                }
            }
        }

        public Exception Exception 
        { 
            get
            {
                return _Exception;
            }
            set
            {
                if (_Exception != value)
                {
                    _Exception = value;
                    RaisePropertyChanged("Exception");
                }
            }
        }

        public DateTime LastUpdateCheck 
        { 
            get
            {
                return _LastUpdateCheck;
            }
            set
            {
                if (_LastUpdateCheck != value)
                {
                    _LastUpdateCheck = value;
                    RaisePropertyChanged("LastUpdateCheck");
                }
            }
        }

        public DateTime LastUpdate 
        { 
            get
            {
                return _LastUpdate;
            }
            set
            {
                if (_LastUpdate != value)
                {
                    _LastUpdate = value;
                    RaisePropertyChanged("LastUpdate");
                }
            }
        }

        public int PageCount 
        { 
            get
            {
                return _PageCount;
            }
            set
            {
                if (_PageCount != value)
                {
                    _PageCount = value;
                    RaisePropertyChanged("PageCount");
                }
            }
        }

        public String StateMessage 
        { 
            get
            {
                return _StateMessage;
            }
            set
            {
                if (_StateMessage != value)
                {
                    _StateMessage = value;
                    RaisePropertyChanged("StateMessage");
                }
            }
        }

        public DateTime StartDate 
        { 
            get
            {
                return _StartDate;
            }
            set
            {
                if (_StartDate != value)
                {
                    _StartDate = value;
                    RaisePropertyChanged("StartDate");
                }
            }
        }

        public DateTime ExpiryDate 
        { 
            get
            {
                return _ExpiryDate;
            }
            set
            {
                if (_ExpiryDate != value)
                {
                    _ExpiryDate = value;
                    RaisePropertyChanged("ExpiryDate");
                }
            }
        }

        public int UserCount 
        { 
            get
            {
                return _UserCount;
            }
            set
            {
                if (_UserCount != value)
                {
                    _UserCount = value;
                    RaisePropertyChanged("UserCount");
                }
            }
        }

        public int MaxUsers 
        { 
            get
            {
                return _MaxUsers;
            }
            set
            {
                if (_MaxUsers != value)
                {
                    _MaxUsers = value;
                    RaisePropertyChanged("MaxUsers");
                }
            }
        }

        public UpdateItemsCollection UpdateItems 
        {
            get
            {
                return _UpdateItems;
            }
            set
            {
                if (_UpdateItems != value)
                {
                    _UpdateItems = value;
                    RaisePropertyChanged("UpdateItems");
                }
            }
        }

        public int UpdateItemsCount 
        { 
            get
            {
                return _UpdateItemsCount;
            }
            set
            {
                if (_UpdateItemsCount != value)
                {
                    _UpdateItemsCount = value;
                    RaisePropertyChanged("UpdateItemsCount");
                }
            }
        }

        /// <summary>
        /// CreateProxy runs before the notification, so listeners see Model.Proxy already rebuilt
        /// for the new value.
        /// </summary>
        public bool UseProxy 
        { 
            get
            {
                return _UseProxy;
            }
            set
            {
                if (_UseProxy != value)
                {
                    _UseProxy = value;
                    CreateProxy();
                    RaisePropertyChanged("UseProxy");
                }
            }
        }

        /// <summary>
        /// Like each proxy setter below, a change rebuilds Model.Proxy at once; a blank or null
        /// value leaves it null.
        /// </summary>
        public String ProxyAddress 
        { 
            get
            {
                return _ProxyAddress;
            }
            set
            {
                if (_ProxyAddress != value)
                {
                    _ProxyAddress = value;
                    CreateProxy();
                    RaisePropertyChanged("ProxyAddress");
                }
            }
        }

        public String ProxyPort 
        { 
            get
            {
                return _ProxyPort;
            }
            set
            {
                if (_ProxyPort != value)
                {
                    _ProxyPort = value;
                    CreateProxy();
                    RaisePropertyChanged("ProxyPort");
                }
            }
        }

        public String ProxyUsername 
        { 
            get
            {
                return _ProxyUsername;
            }
            set
            {
                if (_ProxyUsername != value)
                {
                    _ProxyUsername = value;
                    CreateProxy();
                    RaisePropertyChanged("ProxyUsername");
                }
            }
        }

        public String ProxyPassword 
        { 
            get
            {
                return _ProxyPassword;
            }
            set
            {
                if (_ProxyPassword != value)
                {
                    _ProxyPassword = value;
                    CreateProxy();
                    RaisePropertyChanged("ProxyPassword");
                }
            }
        }

        /// <summary>
        /// Turning this on before a user name and password are entered makes CreateProxy fail and
        /// clears Model.Proxy until both are present.
        /// </summary>
        public bool UseProxyAuthorization 
        { 
            get
            {
                return _UseProxyAuthorization;
            }
            set
            {
                if (_UseProxyAuthorization != value)
                {
                    _UseProxyAuthorization = value;
                    CreateProxy();
                    RaisePropertyChanged("UseProxyAuthorization");
                }
            }
        }

        /// <summary>
        /// Read only when a checklist finishes with pending items, to decide whether the update
        /// starts without user action.
        /// </summary>
        public bool AutoRunUpdate 
        { 
            get
            {
                return _AutoRunUpdate;
            }
            set
            {
                if (_AutoRunUpdate != value)
                {
                    _AutoRunUpdate = value;
                    RaisePropertyChanged("AutoRunUpdate");
                }
            }
        }

        public List<string> ActiveUsers 
        {
            get
            {
                return _ActiveUsers;
            }
            set
            {
                if (_ActiveUsers != value)
                {
                    _ActiveUsers = value;
                    RaisePropertyChanged("ActiveUsers");
                }
            }
        }



        /// <summary>
        /// Sets Mouse.OverrideCursor directly, without a dispatcher, so the model must raise this
        /// event on the UI thread.
        /// </summary>
        private void OnBeginActivation(SubscriptionModel.ActivationEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            State = eState.InstallationRunning;
            InstallMessage = "Creating database files, please wait...";
        }

        /// <summary>
        /// State becomes InstallationCompleted whatever the result. Only a boolean true result
        /// points UriString at RootPath and starts an immediate update check; a false or
        /// non-boolean result stops here.
        /// </summary>
        private void OnEndActivation(SubscriptionModel.ActivationEventArgs e)
        {
            InstallMessage = "";
            Mouse.OverrideCursor = null;
            State = eState.InstallationCompleted;
            if (e.Result is bool)
            {
                bool result = (bool)e.Result;
                if (result == true)
                {
                    UriString = RootPath;
                    UpdateCheck();
                }
            }
        }

        /// <summary>
        /// The property changes are queued onto the UI dispatcher, but the pending list is cleared
        /// right away on the raising thread, before that queued action runs.
        /// </summary>
        private void OnBeginLoadChecklist(EventArgs e)
        {
            UIDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { LastUpdateCheck = DateTime.Now; State = eState.CheckingPriceUpdates; UpdateItemsCount = 0; }));
            Model.PendingUpdateItems.Clear();

        }


        /// <summary>
        /// The queued action picks the next state. With pending items it shows them and starts the
        /// run when AutoRunUpdate is set or the database has zero pages. For example, 3 items,
        /// AutoRunUpdate off and PageCount 0 still run, and UpdateRun then replaces
        /// PriceUpdateAvailable with PriceUpdateRunning. With no items the timer restarts. The
        /// catch covers only the queuing call, because exceptions inside the action surface later
        /// on the dispatcher.
        /// </summary>
        private void OnEndLoadChecklist(EventArgs e)
        {
            try
            {
                UIDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    
                    UpdateItems = Model.PendingUpdateItems;
                    if (Model.PendingUpdateItems.Count > 0)
                    {
                        State = eState.PriceUpdateAvailable;
                        UpdateItemsCount = Model.PendingUpdateItems.Count;
                        if (AutoRunUpdate)
                            UpdateRun();
                        else
                        {
                            if (Model.ServiceDatabase.Database.PageCount == 0)
                                UpdateRun();
                        }
                    }
                    else
                    {
                        State = eState.SubscriptionLoadedValidOrder;
                        UpdateTimer.Start();
                    }
                }
                ));
            }
            catch
            {
                throw new Exception("Could not invoke dispatcher.");
            }

        }

        /// <summary>
        /// Stopping the timer here keeps ticks from calling UpdateCheck while the model is writing
        /// pages.
        /// </summary>
        private void OnBeginRunUpdate(EventArgs e)
        {
            UpdateTimer.Stop();
            this.State = eState.PriceUpdateRunning;
            IsUpdating = true;

        }

        /// <summary>
        /// Queued at Background priority on this object's own Dispatcher, so progress refreshes
        /// yield to input and rendering.
        /// </summary>
        private void OnProgressRunUpdate(SubscriptionModel.UpdateEventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                OnProgressRunUpdateRefreshProperties(e);
            }));
            
        }

        /// <summary>
        /// Restarts the one-minute check cycle, returns to the state that enables a manual check,
        /// and switches the view back to tab 0.
        /// </summary>
        private void OnEndRunUpdate(EventArgs e)
        {
            UpdateTimer.Start();
            State = eState.SubscriptionLoadedValidOrder;
            IsUpdating = false;
            TabIndex = 0;
        }

        /// <summary>
        /// e.Counter counts from 1. For example, Counter 3 and Count 10 show "item 3 of 10", set
        /// the bar to 3 of 10, and set UpdateItemIndex to 2 to select the third row of the
        /// zero-based list. PageCount is re-read from the database on each report.
        /// </summary>
        private void OnProgressRunUpdateRefreshProperties(SubscriptionModel.UpdateEventArgs e)
        {

            PageCount = Model.ServiceDatabase.Database.PageCount;
            LastUpdate = System.DateTime.Now;
            ProgressBarMessage = string.Format("Processing update page item {0} of {1}...", e.Counter, e.Count);
            ProgressBarMaxValue = e.Count;
            ProgressBarValue = e.Counter;
            UpdateItemIndex = e.Counter - 1;

        }

        /// <summary>
        /// Queued onto this object's Dispatcher so the count is set on the UI thread whichever
        /// thread changed the pool.
        /// </summary>
        private void OnDatabaseConnectionPoolChanged(ModelServiceSubscriptionData.OnDatabaseConnectionPoolChangedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {

                ConnectionsCount = e.ConnectionsCount;
            }));
        }

        /// <summary>
        /// Values are numbered explicitly, and Empty is 0, the default value of _State.
        /// </summary>
        public enum eState
        {
            Empty = 0,
            InstallationRequired = 1,
            InstallationRunning = 2,
            InstallationCompleted = 3,
            PriceUpdateAvailable = 4,
            CheckingPriceUpdates = 5,
            PriceUpdateRunning = 6,
            PriceUpdateAborted = 7,
            RefreshingSubscriptionOrder = 8,
            SubscriptionOrderRefreshed = 9,
            SubscriptionLoadedValidOrder = 10,
            SubscriptionLoadedInValidOrder = 11,
            SubscriptionLoadedDisconnectedOrder = 12,
            Initializing = 13,
            ErrorLoading = 14,
            OrderExpired = 15,
            ReinstallationRequired = 16
        }

    }
}
