/*
 * Holds one subscription's identity data and the UI state bound to it, and reports changes through
 * INotifyPropertyChanged. Identity members such as service, region, order number, license, dates
 * and URI are plain auto-properties that raise nothing. The status, progress, update and
 * order-panel members raise PropertyChanged only when their value changes, and a few of those
 * setters also drive a matching visibility flag. LoadChecklistAsync builds the CheckList from the
 * current eService and eRegion, so those must be set first. Subscriptions are equated by
 * OrderNumber. The nested PendingChecklistPage wraps a ChecklistPage with print state and is
 * equated and ordered by Number.
 */
namespace obdaLor.Model.HostService
{
    #region usings

    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using obdaLor.Documents;
    using obdaLor.Model.Common;
    using obdaLor.Model.Common.Enums;
    using obdaLor.Model.welderiaWCFService;
    using static obdaLor.Models.welderiaEndpoint;
    using Language = obdaLor.Model.Common.Enums.Language;
    using System.ComponentModel;

    #endregion usings

    /// <summary>
    /// The typed Equals compares OrderNumber only, so two instances with the same order number but
    /// different services or regions count as equal. RaiseNotifyPropertiesChangedEvents reflects
    /// over this exact type, so a property added here is picked up by it automatically, but a
    /// property of a derived class is not.
    /// </summary>
    public class welderiaSubscription : IEquatable<welderiaSubscription>, INotifyPropertyChanged
    {
        #region public fields
        // ----------------------------------------------------------------------

        public Language eLanguage
        {
            get { return _eLanguage; }
            set
            {
                // Every notifying setter in this class has the same shape: compare with the
                // backing field, assign, then raise PropertyChanged with the property name as a
                // string literal. The literal must match the property name exactly, so renaming a
                // property without editing its literal stops bound views from updating. Assigning
                // the value already held raises nothing.
                if (_eLanguage != value)
                {
                    _eLanguage = value;
                    RaisePropertyChanged("eLanguage");
                }
            }
        }



        /// <summary>
        /// License and the other auto-properties (eService, eRegion, OrderNumber, MaxUsers, Uri,
        /// StartDate, ExpiryDate, ServiceOrder, DriveLetter, CheckList, Term, Status) raise no
        /// PropertyChanged when assigned. A bound view sees their new values only after
        /// RaiseNotifyPropertiesChangedEvents or an explicit RaisePropertyChanged call.
        /// </summary>
        public string License { get; set; }

        public int iService
        {
            get { return _iService; }
            set
            {
                if (_iService != value)
                {
                    _iService = value;
                    RaisePropertyChanged("iService");
                }
            }
        }

        public Service eService { get; set; }

        public PriceRegion eRegion { get; set; }

        /// <summary>
        /// OrderNumber is the only key used by Equals, so changing it on an instance already held
        /// in a collection changes which entries it matches.
        /// </summary>
        public int OrderNumber { get; set; }

        public int MaxUsers { get; set; }

        public Uri Uri { get; set; }

        /// <summary>
        /// Used for checking a license
        /// </summary>
        public string UriString
        {
            get
            {
                // Returns string.Empty rather than null when Uri is unset, so callers can compare
                // or pass the result without a null check.
                if (Uri != null)
                {
                    return Uri.ToString();
                }

                return string.Empty;
            }
        }

        public DateTime StartDate { get; set; }

        public DateTime ExpiryDate { get; set; }

        public ServiceOrder ServiceOrder { get; set; }

        public string DriveLetter { get; set; } // represent the local subscriber source drive letter

        public CheckList CheckList { get; set; }

        public ExObservableCollection<string> Users
        {
            get { return _Users; }
            set
            {
                // Raises Users only when a different collection reference is assigned. It does not
                // touch UserCount, so the count and its description must be set separately to stay
                // in step with the list.
                if (_Users != value)
                {
                    _Users = value;
                    RaisePropertyChanged("Users");
                }
            }
        }

        public string Term { get; set; } // e.g 365 DAYS

        /// <summary>
        /// Active Or Inactive
        /// </summary>
        public string Status { get; set; }

        public string ServiceDescription
        {
            get
            {
                // Computed from the eService enum through its Description extension on every read.
                // eService raises no notification, so a binding to ServiceDescription refreshes
                // only after RaisePropertyChanged("ServiceDescription") or
                // RaiseNotifyPropertiesChangedEvents. RegionDescription works the same way for
                // eRegion.
                return eService.Description();
            }
        }

        public string RegionDescription
        {
            get
            {
                return eRegion.Description();
            }
        }
        #endregion public fields

        #region private fields

        private Language _eLanguage;

        private int _iService;
        #endregion private fields

        public double ProgressBarValue
        {
            get { return _ProgressBarValue; }
            set
            {
                // Doubles are compared with exact equality, so any fractional difference counts as
                // a change and raises the event. ProgressBarValue and ProgressBarMaxValue are
                // independent, and nothing here keeps the value within the maximum.
                if (_ProgressBarValue != value)
                {
                    _ProgressBarValue = value;
                    RaisePropertyChanged("ProgressBarValue");
                }
            }
        }

        public double ProgressBarMaxValue
        {
            get { return _ProgressBarMaxValue; }
            set
            {
                if (_ProgressBarMaxValue != value)
                {
                    _ProgressBarMaxValue = value;
                    RaisePropertyChanged("ProgressBarMaxValue");
                }
            }
        }

        public string ProgressBarMessage
        {
            get { return _ProgressBarMessage; }
            set
            {
                if (_ProgressBarMessage != value)
                {
                    _ProgressBarMessage = value;
                    RaisePropertyChanged("ProgressBarMessage");
                }
            }
        }

        public int UserCount
        {
            get { return _UserCount; }
            set
            {
                if (_UserCount != value)
                {
                    _UserCount = value;
                    RaisePropertyChanged("UserCount");
                }

                // Unlike the other setters, this step runs even when the value is unchanged. The
                // button flag is recomputed from the stored count on every assignment: for
                // example, UserCount = 3 makes it true, and 0 or a negative number makes it false.
                if (_UserCount > 0)
                {
                    IsUsersButtonVisible = true;
                }
                else
                {
                    IsUsersButtonVisible = false;
                }

                // UserCountDescription has no backing field, so it is announced here on every
                // assignment, including repeats of the same count.
                RaisePropertyChanged("UserCountDescription");
            }
        }

        public string UserCountDescription
        {
            get
            {
                if (UserCount > 0)
                {
                    // Builds a two-line text: resource string 213, a line break, then the count.
                    // For example, with 5 users the second line reads 5. A zero or negative count
                    // gives an empty string, which matches the hidden users button.
                    return String.Format(Utils.GetResourceString(213) + Environment.NewLine + "{0}", UserCount);
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        public bool IsUsersButtonVisible
        {
            get { return _IsUsersButtonVisible; }
            set
            {
                if (_IsUsersButtonVisible != value)
                {
                    _IsUsersButtonVisible = value;
                    RaisePropertyChanged("IsUsersButtonVisible");
                }
            }
        }


        public DateTime LastUpdate
        {
            get { return _LastUpdate; }
            set
            {
                // DateTime equality compares ticks only, so assigning the same instant with a
                // different Kind raises no event.
                if (_LastUpdate != value)
                {
                    _LastUpdate = value;
                    RaisePropertyChanged("LastUpdate");
                }
            }
        }

        public DateTime LastUpdateCheck
        {
            get { return _LastUpdateCheck; }
            set
            {
                if (_LastUpdateCheck != value)
                {
                    _LastUpdateCheck = value;
                    RaisePropertyChanged("LastUpdateCheck");
                }
            }
        }

        public int PageCount
        {
            get { return _PageCount; }
            set
            {
                if (_PageCount != value)
                {
                    _PageCount = value;
                    RaisePropertyChanged("PageCount");
                }
            }
        }

        public eState State
        {
            get { return _State; }
            set
            {
                if (_State != value)
                {
                    _State = value;
                    RaisePropertyChanged("State");
                }
            }
        }

        public ePriceUpdateState PriceUpdateState
        {
            get { return _PriceUpdateState; }
            set
            {
                if (_PriceUpdateState != value)
                {
                    _PriceUpdateState = value;
                    RaisePropertyChanged("PriceUpdateState");
                }
            }
        }

        public eContentState ContentState
        {
            get { return _ContentState; }
            set
            {
                if (_ContentState != value)
                {
                    _ContentState = value;
                    RaisePropertyChanged("ContentState");
                }
            }
        }

        public bool IsMessageVisible
        {
            get { return _IsMessageVisible; }
            set
            {
                if (_IsMessageVisible != value)
                {
                    _IsMessageVisible = value;
                    RaisePropertyChanged("IsMessageVisible");
                }
            }
        }

        public string Message
        {
            get { return _Message; }
            set
            {
                if (_Message != value)
                {
                    _Message = value;
                    RaisePropertyChanged("Message");
                }
            }
        }

        public bool IsCheckUpdateButtonVisible
        {
            get { return _IsCheckUpdateButtonVisible; }
            set
            {
                if (_IsCheckUpdateButtonVisible != value)
                {
                    _IsCheckUpdateButtonVisible = value;
                    RaisePropertyChanged("IsCheckUpdateButtonVisible");
                }
            }
        }

        public bool IsUpdatePanelVisible
        {
            get { return _IsUpdatePanelVisible; }
            set
            {
                if (_IsUpdatePanelVisible != value)
                {
                    _IsUpdatePanelVisible = value;
                    RaisePropertyChanged("IsUpdatePanelVisible");
                }
            }
        }

        public bool IsPreviewUpdateButtonVisible
        {
            get { return _IsPreviewUpdateButtonVisible; }
            set
            {
                if (_IsPreviewUpdateButtonVisible != value)
                {
                    _IsPreviewUpdateButtonVisible = value;
                    RaisePropertyChanged("IsPreviewUpdateButtonVisible");
                }
            }
        }

        public bool IsRunUpdateButtonVisible
        {
            get { return _IsRunUpdateButtonVisible; }
            set
            {
                if (_IsRunUpdateButtonVisible != value)
                {
                    _IsRunUpdateButtonVisible = value;
                    RaisePropertyChanged("IsRunUpdateButtonVisible");
                }
            }
        }

        public string UpdateMessage
        {
            get { return _UpdateMessage; }
            set
            {
                if (_UpdateMessage != value)
                {
                    _UpdateMessage = value;

                    // The visibility flag is updated before UpdateMessage is announced, so a
                    // listener reacting to UpdateMessage already sees the new
                    // IsUpdateMessageVisible. Text made only of whitespace counts as visible here,
                    // unlike StatusMessage, which trims before testing.
                    if (!string.IsNullOrEmpty(value))
                    {
                        IsUpdateMessageVisible = true;
                    }
                    else
                    {
                        IsUpdateMessageVisible = false;
                    }

                    RaisePropertyChanged("UpdateMessage");
                }
            }
        }

        public int UpdateErrorCount
        {
            get { return _UpdateErrorCount; }
            set
            {
                if (_UpdateErrorCount != value)
                {
                    _UpdateErrorCount = value;
                    RaisePropertyChanged("UpdateErrorCount");
                }
            }
        }

        public bool IsUpdateMessageVisible
        {
            get { return _IsUpdateMessageVisible; }
            set
            {
                if (_IsUpdateMessageVisible != value)
                {
                    _IsUpdateMessageVisible = value;
                    RaisePropertyChanged("IsUpdateMessageVisible");
                }
            }
        }

        public bool IsUpdateRunning
        {
            get { return _IsUpdateRunning; }
            set
            {
                if (_IsUpdateRunning != value)
                {
                    _IsUpdateRunning = value;
                    RaisePropertyChanged("IsUpdateRunning");
                }
            }
        }

        public bool IsUpdateAvailable
        {
            get { return _IsUpdateAvailable; }
            set
            {
                if (_IsUpdateAvailable != value)
                {
                    _IsUpdateAvailable = value;
                    RaisePropertyChanged("IsUpdateAvailable");
                }
            }
        }

        public string DatabasePath
        {
            get { return _DatabasePath; }
            set
            {
                if (_DatabasePath != value)
                {
                    _DatabasePath = value;
                    RaisePropertyChanged("DatabasePath");
                }
            }
        }

        public bool IsAbortButtonVisible
        {
            get { return _IsAbortButtonVisible; }
            set
            {
                if (_IsAbortButtonVisible != value)
                {
                    _IsAbortButtonVisible = value;
                    RaisePropertyChanged("IsAbortButtonVisible");
                }
            }
        }

        public ExObservableCollection<PendingChecklistPage> PendingPriceUpdatePages
        {
            get { return _pendingPriceUpdatePages; }
            set
            {
                // Raises PendingPriceUpdatePages only when a different collection reference is
                // assigned; adding or removing pages inside the existing collection does not pass
                // through this setter.
                if (_pendingPriceUpdatePages != value)
                {
                    _pendingPriceUpdatePages = value;
                    RaisePropertyChanged("PendingPriceUpdatePages");
                }
            }
        }

        public string StatusMessage
        {
            get { return _StatusMessage; }
            set
            {
                if (_StatusMessage != value)
                {
                    _StatusMessage = value;

                    RaisePropertyChanged("StatusMessage");

                    // Here StatusMessage is announced before the visibility flag changes, which is
                    // the reverse of the UpdateMessage order. Null hides the status message, and
                    // so does text made only of whitespace: for example, "  " trims to length 0.
                    if (_StatusMessage != null && _StatusMessage.Trim().Length > 0)
                    {
                        IsStatusMessageVisible = true;
                    }
                    else
                    {
                        IsStatusMessageVisible = false;
                    }
                }
            }
        }

        public bool IsStatusMessageVisible
        {
            get { return _IsStatusMessageVisible; }
            set
            {
                if (_IsStatusMessageVisible != value)
                {
                    _IsStatusMessageVisible = value;
                    RaisePropertyChanged("IsStatusMessageVisible");
                }
            }
        }

        public bool IsOpenButtonVisible
        {
            get { return _IsOpenButtonVisible; }
            set
            {
                if (_IsOpenButtonVisible != value)
                {
                    _IsOpenButtonVisible = value;
                    RaisePropertyChanged("IsOpenButtonVisible");
                }
            }
        }

        public Exception LastException
        {
            get { return _LastException; }
            set
            {
                // Exceptions are compared by reference, so assigning the same exception object
                // again raises nothing. Assigning null hides the exception message, and any
                // non-null exception shows it.
                if (_LastException != value)
                {
                    _LastException = value;

                    RaisePropertyChanged("LastException");

                    if (value != null)
                    {
                        IsExceptionMessageVisible = true;
                    }
                    else
                    {
                        IsExceptionMessageVisible = false;
                    }
                }
            }
        }

        public bool IsExceptionMessageVisible
        {
            get { return _IsExceptionMessageVisible; }
            set
            {
                if (_IsExceptionMessageVisible != value)
                {
                    _IsExceptionMessageVisible = value;
                    RaisePropertyChanged("IsExceptionMessageVisible");
                }
            }
        }

        public bool IsOrderValid
        {
            get { return _IsOrderValid; }
            set
            {
                if (_IsOrderValid != value)
                {
                    _IsOrderValid = value;
                    RaisePropertyChanged("IsOrderValid");
                }
            }
        }

        public bool IsServiceOrderRefreshed
        {
            get { return _IsServiceOrderRefreshed; }
            set
            {
                if (_IsServiceOrderRefreshed != value)
                {
                    _IsServiceOrderRefreshed = value;
                    RaisePropertyChanged("IsServiceOrderRefreshed");
                }
            }
        }

        public bool IsResetOrderPanelVisible
        {
            get { return _IsResetOrderPanelVisible; }
            set
            {
                if (_IsResetOrderPanelVisible != value)
                {
                    _IsResetOrderPanelVisible = value;
                    RaisePropertyChanged("IsResetOrderPanelVisible");
                }
            }
        }

        public bool IsResetOrderButtonEnabled
        {
            get { return _IsResetOrderButtonEnabled; }
            set
            {
                if (_IsResetOrderButtonEnabled != value)
                {
                    _IsResetOrderButtonEnabled = value;
                    RaisePropertyChanged("IsResetOrderButtonEnabled");
                }
            }
        }

        public string ResetOrderMessageContent
        {
            get { return _ResetOrderMessageContent; }
            set
            {
                if (_ResetOrderMessageContent != value)
                {
                    _ResetOrderMessageContent = value;
                    RaisePropertyChanged("ResetOrderMessageContent");
                }
            }
        }

        public HostType eHostType
        {
            get { return _eHostType; }
            set
            {
                // Uses the same change check as the other setters, written as an early return.
                if (_eHostType == value) return;
                _eHostType = value;
                RaisePropertyChanged("eHostType");
            }
        }

        #region private fields

        private ExObservableCollection<string> _Users;

        private double _ProgressBarValue;

        private double _ProgressBarMaxValue;

        private string _ProgressBarMessage;

        private int _UserCount;

        private bool _IsUsersButtonVisible;

        private DateTime _LastUpdate;

        private DateTime _LastUpdateCheck;

        private int _PageCount;

        private eState _State;

        /// <summary>
        /// Starts at Idle rather than Empty, which an unset field of this enum would otherwise hold
        /// as its first member.
        /// </summary>
        private ePriceUpdateState _PriceUpdateState = ePriceUpdateState.Idle;

        private eContentState _ContentState;

        private bool _IsMessageVisible;

        private string _Message;

        private bool _IsCheckUpdateButtonVisible;

        private bool _IsUpdatePanelVisible;

        private bool _IsPreviewUpdateButtonVisible;

        private bool _IsRunUpdateButtonVisible;

        private string _UpdateMessage;

        private int _UpdateErrorCount;

        private bool _IsUpdateMessageVisible;

        private bool _IsUpdateRunning;

        private bool _IsUpdateAvailable;

        private string _DatabasePath;

        private bool _IsAbortButtonVisible;

        /// <summary>
        /// Created up front so PendingPriceUpdatePages is not null on a fresh instance, unlike
        /// _Users, which stays null until Users is assigned.
        /// </summary>
        private ExObservableCollection<PendingChecklistPage> _pendingPriceUpdatePages =
            new ExObservableCollection<PendingChecklistPage>();

        private string _StatusMessage;

        private bool _IsStatusMessageVisible;

        private Exception _LastException;

        private bool _IsExceptionMessageVisible;

        private bool _IsOrderValid;

        private bool _IsServiceOrderRefreshed;

        /// <summary>
        /// Defaults to true, so the open button starts visible; every other visibility flag in this
        /// class starts false.
        /// </summary>
        private bool _IsOpenButtonVisible = true;

        private bool _IsResetOrderPanelVisible;

        private bool _IsResetOrderButtonEnabled;

        private string _ResetOrderMessageContent;

        private HostType _eHostType;
        #endregion private fields

        #region public methods

        /// <summary>
        /// Leaves every member at its field default. Callers fill in the identity data, then drive
        /// the UI state through the notifying properties.
        /// </summary>
        public welderiaSubscription()
        {
        }

        // Raises all the notify propertyChanged events
        public void RaiseNotifyPropertiesChangedEvents()
        {
            // GetProperties() with no binding flags returns every public property of
            // welderiaSubscription, including computed ones such as UriString, ServiceDescription
            // and UserCountDescription, so bound views re-read all of them. Because this uses
            // typeof rather than GetType(), extra properties of a derived class are not announced.
            PropertyInfo[] propertiesArray = typeof(welderiaSubscription).GetProperties();

            foreach (PropertyInfo p in propertiesArray)
            {
                RaisePropertyChanged(p.Name);
            }
        }

        /// <summary>
        /// Wraps one ChecklistPage waiting on a price update and adds per-row print and message
        /// state. The RaisePropertyChanged it calls is an instance member it inherits from
        /// NotificationEntity, not the enclosing class's method, so its events go to the page's own
        /// subscribers.
        /// </summary>
        public class PendingChecklistPage : NotificationEntity, IEquatable<PendingChecklistPage>, IComparable<PendingChecklistPage>
        {
            private bool _IsPrinting;
            private bool _IsPrintButtonVisible;
            private bool _IsMessageVisible;
            private string _Message;
           
            #region Public Fields

            /// <summary>
            /// The plain properties from here through Comment are filled once by the constructor
            /// and raise no notification; only IsPrinting, IsPrintButtonVisible, IsMessageVisible
            /// and Message notify.
            /// </summary>
            public int OrderNum { get; set; }

            public Language eLanguage { get; set; }

            public PriceRegion eRegion { get; set; }

            public Service eService { get; set; }

            public string Number { get; set; }

            public string Section { get; set; }

            public string Title { get; set; }

            public string Date { get; set; }

            public string Comment { get; set; }

            public bool IsPrinting 
            {
                get { return _IsPrinting; }
                set
                {
                    if(_IsPrinting != value)
                    {
                        _IsPrinting = value;
                        RaisePropertyChanged("IsPrinting");
                    }
                } 
            }

            public bool IsPrintButtonVisible
            {
                get { return _IsPrintButtonVisible; }
                set
                {
                    if (_IsPrintButtonVisible != value)
                    {
                        _IsPrintButtonVisible = value;
                        RaisePropertyChanged("IsPrintButtonVisible");
                    }
                }
            }

            public bool IsMessageVisible
            {
                get { return _IsMessageVisible; }
                set
                {
                    if (_IsMessageVisible != value)
                    {
                        _IsMessageVisible = value;
                        RaisePropertyChanged("IsMessageVisible");
                    }
                }
            }
            #endregion Public Fields
            /// <summary>
            /// Copies the page's identity fields, then sets the starting row state: not printing,
            /// an empty hidden message and a visible print button. _Message starts null, so
            /// assigning string.Empty counts as a change and raises Message, though nothing has
            /// subscribed yet during construction. A null checkListPage throws
            /// NullReferenceException on the first copy.
            /// </summary>
            public PendingChecklistPage(ChecklistPage checkListPage)
            {
                Comment = checkListPage.Comment;
                Date = checkListPage.Date;
                eLanguage = checkListPage.eLanguage;
                eRegion = checkListPage.eRegion;
                eService = checkListPage.eService;
                Number = checkListPage.Number;
                OrderNum = checkListPage.OrderNum;
                Section = checkListPage.Section;
                Title = checkListPage.Title;

                IsPrinting = false;
                Message = string.Empty;
                IsMessageVisible = false;
                IsPrintButtonVisible = true;
            }

            public string Message 
            { 
                get { return _Message; }
                set
                {
                    if( _Message != value)
                    {
                        _Message = value;
                        RaisePropertyChanged("Message");
                    }
                }
            }           

            #region IEquatable<PendingChecklistPage>
            public bool Equals(PendingChecklistPage other)
            {
                // Two pages are equal when their Number strings match ordinally and
                // case-sensitively; all other fields are ignored, so pages with the same number in
                // different regions are equal. List methods such as Contains and Remove use this
                // through the IEquatable implementation. A null other throws
                // NullReferenceException.
                return string.Equals(Number, other.Number);
            }
            #endregion IEquatable<PendingChecklistPage>

            #region IComparable<PendingChecklistPage>
            public int CompareTo(PendingChecklistPage other)
            {
                // Uses culture-sensitive string.Compare on Number, so numbers sort as text: for
                // example, "10" comes before "9". A null Number sorts before any non-null one.
                // This ordering is culture-based while Equals is ordinal, so the two can disagree
                // for some strings.
                return string.Compare(this.Number, other.Number);
            }
            #endregion IComparable<PendingChecklistPage>
        }

        /// <summary>
        /// eState has a single member, so among named values State can only hold Empty.
        /// </summary>
        public enum eState
        {
            Empty
        }

        /// <summary>
        /// Lists the price-update states stored in PriceUpdateState. Their underlying integers
        /// follow member order, so reordering members changes those numeric values.
        /// </summary>
        public enum ePriceUpdateState
        {
            Empty,
            Disabled,
            Idle,
            Checking,
            CheckedNotAvailable,
            CheckedAvailable,
            Running,
            Aborting,
            CheckedServiceOrderNotValidated,
            CheckedErrorEncountered,
            PriceUpdateEngineIsDownloading,
            PriceUpdateEngineIsInstalling
        }

        /// <summary>
        /// Lists the content installation states stored in ContentState, which starts at Empty as
        /// the first member.
        /// </summary>
        public enum eContentState
        {
            Empty,
            ContentNotInstalled,
            ReadyToInstallContent,
            InstallingContent,
            ContentInstalled,
            ContentFailed,
            ContentInstalledNotActive
        }

        public async Task LoadChecklistAsync()
        {
            // generate the checklist for the subscription

            CheckList = new CheckList(eService, eRegion);

            // CheckList is replaced with a new instance built from the current eService and
            // eRegion before initialization starts. It therefore already points at the new object
            // while InitializeAsync runs, and it keeps pointing there if that call throws.
            // Replacing CheckList raises no change notification.
            await CheckList.InitializeAsync();
        }

        #region IEquatable methods

        public bool Equals(welderiaSubscription other)
        {
            // object.Equals boxes both ints and compares their values, so this is plain integer
            // equality on OrderNumber. A null other throws NullReferenceException.
            return object.Equals(this.OrderNumber, other.OrderNumber);
        }

        #endregion IEquatable methods

        #region INotifyPropertyChanged methods

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            // The delegate is copied to a local first. This way, a handler removed on another
            // thread between the null check and the call cannot turn the invocation into a null
            // dereference. The method is public, so other code can announce computed properties by
            // name.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion INotifyPropertyChanged methods

        #endregion public methods
    }
}
