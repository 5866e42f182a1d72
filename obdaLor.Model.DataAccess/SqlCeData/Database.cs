namespace obdaLor.Model.DataAccess.SqlCeData
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data.SqlServerCe;

    using obdaLor.Documents;
    using obdaLor.Model.Documents;
    using obdaLor.Model.Common;
    using obdaLor.Model.Common.Enums;
    using obdaLor.Model.DataContract;

    /// <summary>
    /// Represents the Welderia Document database and provides access to the 
    /// database via an instance of the database engine.
    /// </summary>
    /// <remarks>
    /// Includes documents, archive, settings, syncing, and event logging.
    /// </remarks>
    public partial class Database : NotificationEntity
    {
        #region Private Members

        private Engine _engine;

        private Logins _logins;
        private SystemSettings _settings;
        private Documents _pages;
        private DocumentImages _pageImages;
        private Documents _archive;
        private SyncLog _syncLog;
        private Keywords _keywords;
        private EventLog _log;
        private EventLogCollection _logItems;
        private object _criticalSectionLockObject = new object();

        private int _pageCount;
        private int _userCount;
        private bool? _canConnect;
        private int? _orderNum;
        private DateTime? _orderStartDate;
        private DateTime? _orderExpiryDate;
        private DateTime? _lastUpdate;
        private DateTime? _lastUpdateCheck;
        private bool? _isAtMaxUsers;
        private int? _maxUsers;
        private string _license;
        private int _openedPoolConnections;

        #endregion

        #region Public Properties

        //used to track users in the database
        public LoginUsers Users { get; set; }

        public EventLogCollection EventLogItems
        {
            get
            {
                return _logItems;
            }
        }

        /// <summary>
        /// Gets the current time of the database server.
        /// </summary>
        public DateTime ServerTime
        {
            get
            {
                return _engine.ServerTime;
            }
        }

        /// <summary>
        /// The current database engine.
        /// </summary>
        public Engine DatabaseEngine
        {
            get
            {
                return _engine;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the user can connect to this database.
        /// </summary>
        public bool CanConnect
        {
            // Each read opens a connection, so this property touches the database every time it is
            // evaluated.
            get
            {
                SqlCeConnection conn = null;
                try
                {
                    conn = _engine.GetConnection(Engine.ConnectionPoolType.System);
                    if (conn.State != System.Data.ConnectionState.Open)
                    {
                        conn.Open();
                    }

                    // PropertyChanged is raised only on a change of state, not on every successful
                    // read.
                    if (!this._canConnect.HasValue)
                    {
                        this._canConnect = true;
                        this.RaisePropertyChanged("CanConnect");
                    }
                    return this._canConnect.HasValue && (bool)this._canConnect;
                }
                catch
                {
                    // A failure raises PropertyChanged when the previous state was unknown or
                    // true, so repeated failures stay silent.
                    if (!this._canConnect.HasValue || (bool)this._canConnect)
                    {
                        this._canConnect = false;
                        this.RaisePropertyChanged("CanConnect");
                    }
                    return this._canConnect.HasValue && (bool)this._canConnect;
                }
                finally
                {
                    // With pooling on the connection stays open for reuse; it is closed here only
                    // when pooling is off.
                    if (!_engine.UseConnectionPooling)
                    {
                        if (conn != null && conn.State == System.Data.ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets a count of the pages in this database.
        /// </summary>
        public int PageCount
        {
            get
            {
                // Reads the full page list on every access to count it, so this is not a cheap
                // property.
                int count = this.Pages().Count;
                if (count != this._pageCount)
                {
                    this._pageCount = count;
                    this.RaisePropertyChanged("PageCount");
                }
                return this._pageCount;
            }
        }

        /// <summary>
        /// Gets or sets a count of the users that are currently accessing this database.
        /// </summary>
        public int UserCount
        {
            get
            {
                return this._userCount;
            }
            set
            {
                if (this._userCount != value)
                {
                    this._userCount = value;
                    // The event carries OrderNum, which on first use loads it from the settings
                    // table.
                    this.RaiseOnUserCountChanged(new UserCountChangedEventArgs { OrderNumber = OrderNum, UserCount = value });
                }
            }
        }

        /// <summary>
        /// Gets or sets the order number associated with the license key.
        /// </summary>
        public int OrderNum
        {
            get
            {
                // Loaded once from settings and cached; a missing setting becomes 0 and is not
                // written back.
                if (!this._orderNum.HasValue)
                {
                    object orderNumber = this._settings.RestoreSystemSetting(SystemSettings.Setting.OrderNum);
                    if (orderNumber == null)
                    {
                        this._orderNum = 0;
                    }
                    else
                    {
                        this._orderNum = (int)orderNumber;
                    }
                    this.RaisePropertyChanged("OrderNum");
                }
                return this._orderNum.Value;
            }
            set
            {
                // The first assignment always saves, even when it equals the default, because the
                // cached value is still unset.
                if (this._orderNum != value || !this._orderNum.HasValue)
                {
                    this._orderNum = value;
                    // Assigning before settings exist only updates the cached value and raises the
                    // change.
                    if (this._settings != null)
                    {
                        this._settings.SaveSystemSetting(SystemSettings.Setting.OrderNum, value);
                    }
                    this.RaisePropertyChanged("OrderNum");
                }
            }
        }

        /// <summary>
        /// Gets or sets the order start date associated with the license key.
        /// </summary>
        public DateTime OrderStartDate
        {
            get
            {
                if (!this._orderStartDate.HasValue)
                {
                    object orderStartDate = this._settings.RestoreSystemSetting(SystemSettings.Setting.OrderStartDate);
                    // A missing start date becomes DateTime.MinValue without raising
                    // PropertyChanged, unlike a stored value.
                    if (orderStartDate != null)
                    {
                        this._orderStartDate = (DateTime)orderStartDate;
                        this.RaisePropertyChanged("OrderStartDate");
                    }
                    else
                    {
                        this._orderStartDate = DateTime.MinValue;
                    }
                }
                return this._orderStartDate.Value;
            }
            set
            {
                if (!this._orderStartDate.HasValue || this._orderStartDate != value)
                {
                    this._orderStartDate = value;
                    if (this._settings != null)
                    {
                        this._settings.SaveSystemSetting(SystemSettings.Setting.OrderStartDate, value);
                    }
                    this.RaisePropertyChanged("OrderStartDate");
                }
            }
        }

        /// <summary>
        /// Gets or sets the order expiry date associated with the license key.
        /// </summary>
        public DateTime OrderExpiryDate
        {
            get
            {
                if (!this._orderExpiryDate.HasValue)
                {
                    object orderExpiryDate = this._settings.RestoreSystemSetting(SystemSettings.Setting.OrderExpiryDate);
                    // A missing expiry date becomes DateTime.MinValue and is cached, so later
                    // reads do not query settings again.
                    if (orderExpiryDate != null)
                    {
                        this._orderExpiryDate = (DateTime)orderExpiryDate;
                        this.RaisePropertyChanged("OrderExpiryDate");
                    }
                    else
                    {
                        this._orderExpiryDate = DateTime.MinValue;
                    }
                }
                return this._orderExpiryDate.Value;
            }
            set
            {
                if (!this._orderExpiryDate.HasValue || this._orderExpiryDate != value)
                {
                    this._orderExpiryDate = value;
                    if (this._settings != null)
                    {
                        this._settings.SaveSystemSetting(SystemSettings.Setting.OrderExpiryDate, value);
                    }
                    this.RaisePropertyChanged("OrderExpiryDate");
                }
            }
        }

        /// <summary>
        /// Gets or sets the date of the last successful synchronization.
        /// </summary>
        public DateTime LastUpdate
        {
            get
            {
                // Loaded once from settings; a missing date becomes DateTime.MinValue and
                // PropertyChanged is raised either way.
                if (!this._lastUpdate.HasValue)
                {
                    object lastSuccessDate = this._settings.RestoreSystemSetting(SystemSettings.Setting.SynchronizeLastSuccessfulDate);
                    if (lastSuccessDate != null)
                    {
                        this._lastUpdate = (DateTime)lastSuccessDate;
                    }
                    else
                    {
                        this._lastUpdate = DateTime.MinValue;
                    }
                    this.RaisePropertyChanged("LastUpdate");
                }
                return this._lastUpdate.Value;
            }
            set
            {
                if (!this._lastUpdate.HasValue || this._lastUpdate != value)
                {
                    this._lastUpdate = value;
                    if (this._settings != null)
                    {
                        this._settings.SaveSystemSetting(SystemSettings.Setting.SynchronizeLastSuccessfulDate, value);
                    }
                    this.RaisePropertyChanged("LastUpdate");
                }
            }
        }

        /// <summary>
        /// Gets or sets the date of the last attempted synchronization check.
        /// </summary>
        public DateTime LastUpdateCheck
        {
            get
            {
                // Same caching rule as LastUpdate, stored under the last attempted date setting.
                if (!this._lastUpdateCheck.HasValue)
                {
                    object lastCheckDate = this._settings.RestoreSystemSetting(SystemSettings.Setting.SynchronizeLastAttemptedDate);
                    if (lastCheckDate != null)
                    {
                        this._lastUpdateCheck = (DateTime)lastCheckDate;
                    }
                    else
                    {
                        this._lastUpdateCheck = DateTime.MinValue;
                    }
                    this.RaisePropertyChanged("LastUpdateCheck");
                }
                return _lastUpdateCheck.Value;
            }
            set
            {
                if (!this._lastUpdateCheck.HasValue || this._lastUpdateCheck != value)
                {
                    this._lastUpdateCheck = value;
                    if (this._settings != null)
                    {
                        this._settings.SaveSystemSetting(SystemSettings.Setting.SynchronizeLastAttemptedDate, value);
                    }
                    this.RaisePropertyChanged("LastUpdateCheck");
                }
            }
        }

        /// <summary>
        /// Gets or sets the license key associated with this database.
        /// </summary>
        public string License
        {
            get
            {
                // A missing licence stays null, so each read retries the settings table until a
                // key is stored or assigned.
                if (this._license == null)
                {
                    object licenseKey = this._settings.RestoreSystemSetting(SystemSettings.Setting.License);
                    if (licenseKey != null)
                    {
                        this._license = licenseKey.ToString();
                    }
                    this.RaisePropertyChanged("License");
                }
                return this._license;
            }
            set
            {
                // Assigning the same value as the cache does nothing, including the first
                // assignment of null while nothing is loaded.
                if (this._license != value)
                {
                    this._license = value;
                    if (this._settings != null)
                    {
                        this._settings.SaveSystemSetting(SystemSettings.Setting.License, value);
                    }
                    this.RaisePropertyChanged("License");
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the database is at the maximum number of concurrent users.
        /// </summary>
        public bool IsAtMaxUsers
        {
            get
            {
                // Computed once from the current counts and cached; later changes to UserCount or
                // MaxUsers do not update it unless it is set.
                if (!this._isAtMaxUsers.HasValue)
                {
                    // True only when the counts are exactly equal, so a count above the limit
                    // yields false.
                    this._isAtMaxUsers = (this.UserCount == this.MaxUsers);
                    this.RaisePropertyChanged("IsAtMaxUsers");
                }
                return this._isAtMaxUsers.HasValue && (bool)this._isAtMaxUsers;
            }
            set
            {
                if (this._isAtMaxUsers != value || !this._isAtMaxUsers.HasValue)
                {
                    this._isAtMaxUsers = value;
                    this.RaisePropertyChanged("IsAtMaxUsers");
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of concurrent users that can connect to this database.
        /// </summary>
        public int MaxUsers
        {
            get
            {
                if (!this._maxUsers.HasValue)
                {
                    object maxUsers = this._settings.RestoreSystemSetting(SystemSettings.Setting.MaxUsers);
                    if (maxUsers != null)
                    {
                        // Convert.ToInt32 accepts whatever numeric or text type the setting was
                        // stored as; a missing value means 0.
                        this._maxUsers = Convert.ToInt32(maxUsers);
                    }
                    else
                    {
                        this._maxUsers = 0;
                    }
                }
                // With MaxUsers at 0 and no users, the login limit check refuses every new user.
                return this._maxUsers.Value;
            }
            set
            {
                if (this._maxUsers != value || !this._maxUsers.HasValue)
                {
                    this._maxUsers = value;
                    if (this._settings != null)
                    {
                        this._settings.SaveSystemSetting(SystemSettings.Setting.MaxUsers, value);
                    }
                    this.RaisePropertyChanged("MaxUsers");
                }
            }
        }

        /// <summary>
        /// Gets the number of active connections to the database.
        /// </summary>
        public int OpenedPoolConnections
        {
            get { return _openedPoolConnections; }
            set
            {
                // The pool event fires only when the count really changes.
                if (_openedPoolConnections != value)
                {
                    _openedPoolConnections = value;
                    RaisePropertyChanged("OpenedPoolConnections");
                    RaiseOnConnectionPoolChanged(new ConnectionPoolChangedEventArgs { OpenedConnectionsCount = value});
                }
            }
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Database"/> class.
        /// </summary>
        /// <param name="driveLetter">
        /// The drive letter containing the SQL CE databases (Windows APP Data path).
        /// </param>
        /// <param name="service">
        /// The service provided by this database.
        /// </param>
        /// <param name="priceRegion">
        /// The Price region that applies to products in this database.
        /// </param>
        /// <param name="language">
        /// The language used by this database.
        /// </param>
        public Database(string driveLetter, Service service, PriceRegion priceRegion, Language language)
            : this(driveLetter, service, priceRegion, language, false)
        {          
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Database"/> class.
        /// </summary>
        /// <param name="driveLetter">
        /// The drive letter containing the SQL CE databases (Windows APP Data path).
        /// </param>
        /// <param name="service">
        /// The service provided by this database.
        /// </param>
        /// <param name="priceRegion">
        /// The Price region that applies to products in this database.
        /// </param>
        /// <param name="language">
        /// The language used by this database.
        /// </param>
        public Database(string driveLetter, Service service, PriceRegion priceRegion, Language language, bool useConnectionPooling)
        {
            // The engine is created first because every table wrapper below takes it, and its last
            // two flags are passed as true for every Database built through these constructors.
            _engine = new Engine(driveLetter, service, priceRegion, language, useConnectionPooling, true, true);
            // Keeps OpenedPoolConnections in step with the engine's pool; any add or remove in the
            // pool is reported from here.
            _engine.ConnectionPool.CollectionChanged += ConnectionPoolChanged;
            // Settings must exist before any of the lazily loaded licence and order properties are
            // read, since their getters call it without a null check.
            _settings = new SystemSettings(_engine);
            _logins = new Logins(_engine);
            this.Users = new LoginUsers();
            // Pages and archive use the same Documents type and differ only by table context, so a
            // call on the wrong field reads or writes the other table.
            _pages = new Documents(_engine, Documents.TableContext.Documents);
            // Only the current pages forward their property changes; changes raised by the archive
            // wrapper are not passed on.
            _pages.PropertyChanged += _pages_PropertyChanged;
            _pageImages = new DocumentImages(_engine);
            _archive = new Documents(_engine, Documents.TableContext.Archive);
            _syncLog = new SyncLog(_engine);
            _keywords = new Keywords(_engine);
            _log = new EventLog(_engine);
            _logItems = new EventLogCollection();
            // Runs last so that the event log wrapper and its collection already exist when it
            // fills them.
            LoadEventLog();
        }

        private void ConnectionPoolChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The published value is the pool's current size, read after each collection change.
            OpenedPoolConnections = _engine.ConnectionPool.Count;
        }

        #endregion

        #region Events

        public event OnConnectionPoolChangedEventHandler OnConnectionPoolChanged;
        private void RaiseOnConnectionPoolChanged(ConnectionPoolChangedEventArgs args)
        {
            if (OnConnectionPoolChanged != null)
            {
                OnConnectionPoolChanged(args);
            }
        }

        /// <summary>
        /// Raised after successfully user count changes.
        /// </summary>
        public event OnUserCountChangedEventHandler OnUserCountChanged;

        /// <summary>
        /// Raises the OnUserCountChanged event.
        /// </summary>
        /// <param name="args">
        /// Event details.
        /// </param>
        private void RaiseOnUserCountChanged(UserCountChangedEventArgs args)
        {
            if (OnUserCountChanged != null)
            {
                OnUserCountChanged(args);
            }
        }
        
        /// <summary>
        /// Monitors the Documents property changes and translates these to the Database property changes.
        /// </summary>
        /// <param name="sender">
        /// The instance containing the property being changed.
        /// </param>
        /// <param name="e">
        /// Event details relating to the property changed.
        /// </param>
        private void _pages_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.RaisePropertyChanged(e.PropertyName);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Rebuilds Users from the logins table under the shared lock; callers see an empty list
        /// while it is being refilled only if they read without the lock.
        /// </summary>
        private void RefreshUsers()
        {
            lock (_criticalSectionLockObject)
            {
                this.Users.Clear();

                // A fresh Logins instance is created on each refresh rather than reusing the one
                // held in the field.
                List<LoginUser> userList = new Logins(this.DatabaseEngine).GetUsers();
                foreach (LoginUser user in userList)
                {
                    this.Users.Add(user);
                }
            }
        }

        /// <summary>
        /// Attempts to open a new connection to the database through the engine.
        /// </summary>
        /// <returns>
        /// Null if the connection was successful.
        /// </returns>
        /// <exception cref="Exception">
        /// Thrown when the connection was unsuccessful.
        /// </exception>
        public Exception TryConnect()
        {
            // Uses the system pool connection, the same one CanConnect opens.
            SqlCeConnection conn = _engine.GetConnection(Engine.ConnectionPoolType.System);
            try
            {
                // open database connection
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    conn.Open();
                }
                else
                {
                    // An already open connection is closed and reopened so that the attempt proves
                    // a fresh open works.
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                        conn.Open();
                    }
                }
                // Success is signalled by null; failure never returns an exception but throws one
                // wrapping the cause.
                return null;
            }
            catch (Exception ex)
            {
                // The message names the service, region and file path so that a failed connection
                // can be traced to the database it targets.
                throw new Exception(string.Format("Cannot connect to the {0} {1} database located at {2}.", _engine.eService, _engine.ePriceRegion, _engine.DatabasePath), ex);
            }
            finally
            {
                if (!_engine.UseConnectionPooling)
                {
                    if (conn != null && conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Gets a document page content from the view collection of primary pages.
        /// </summary>
        /// <param name="pageNumber">
        /// The page number associated with the page being loaded.
        /// </param>
        /// <returns>
        /// Byte data that represents the document.
        /// </returns>
        public byte[] GetPageDocumentDataBytes(string pageNumber)
        {
            return _pages.GetPageDocumentDataBytes(pageNumber);
        }

        /// <summary>
        /// Gets a mailing page content from the view collection of primary pages.
        /// </summary>
        /// <param name="pageNumber">
        /// The page number associated with the page being loaded.
        /// </param>
        /// <returns>
        /// Byte data that represents the document.
        /// </returns>
        public byte[] GetMailingPageDocumentDataBytes(string pageNumber, string mailingNumber)
        {
            return _archive.GetMailingPageDocumentDataBytes(pageNumber, mailingNumber);
        }

        /// <summary>
        /// Writes a document page content to the view collection of primary pages.
        /// </summary>
        /// <param name="dataBytes">
        /// The document page content being written to the database.
        /// </param>
        /// <param name="pageNumber">
        /// The page number for the page being written.
        /// </param>
        /// <returns>
        /// True if the write operation succeds; otherwise false.
        /// </returns>
        public bool SetPageDocumentDataBytes(byte[] dataBytes, string pageNumber)
        {
            return _pages.SetPageDocumentDataBytes(dataBytes, pageNumber);
        }

        public byte[] GetPageImageDataBytes(string pageNumber)
        {
            return _pageImages.GetImageBytes(pageNumber);
        }

        public bool SetPageImageDataBytes(byte[] dataBytes, string pageNumber)
        {
            return _pageImages.SetImageBytes(dataBytes, pageNumber);
        }

        #region Insert, Update and Delete Pages/Documents

        /// <summary>
        /// Raised after successfully adding a new page to the database.
        /// </summary>
        public event InsertEventHandler OnInsert;

        /// <summary>
        /// Raises the OnInsert event.
        /// </summary>
        /// <param name="args">
        /// Event details.
        /// </param>
        private void RaiseOnInsertEvent(InsertEventArg args)
        {
            if (OnInsert != null)
            {
                OnInsert(args);
            }
        }

        /// <summary>
        /// Inserts a new page into the collection of weldeRia DOcument pages.
        /// </summary>
        /// <param name="pageItem">
        /// The page item containing the available page content details ready for inserting.
        /// </param>
        /// <returns>
        /// True if the insert operation succeeds; otherwise false.
        /// </returns>
        /// <remarks>
        /// As DocData is the most time consuming insert consider using the overload 
        /// providing a byte array containing the doc data content.
        /// </remarks>
        public bool InsertPageItem(PageItem pageItem)
        {
            // OnInsert is raised only after a successful insert, with the page number of the item.
            bool result = this._pages.Insert(pageItem);
            if (result)
            {
                RaiseOnInsertEvent(new InsertEventArg { Page = pageItem.Page });
            }
            return result;
        }

        /// <summary>
        /// Inserts a new page into the collecteion of weldeRia Document pages.
        /// </summary>
        /// <param name="pageItem">
        /// The page item containing the available page content details ready for inserting.
        /// </param>
        /// <param name="docData">
        /// Binary (byte) data representing the doc content for this page item.
        /// </param>
        /// <returns>
        /// True if the insert operation succeeds; otherwise false.
        /// </returns>
        /// <remarks>
        /// Use this overload as it is more efficient than the other insert method.
        /// </remarks>
        public bool InsertPageItem(PageItem pageItem, byte[] docData)
        {
            // Same event rule as the other overload; the document bytes are passed separately
            // instead of read from the item.
            bool result = this._pages.Insert(pageItem, docData);
            if (result)
            {
                RaiseOnInsertEvent(new InsertEventArg { Page = pageItem.Page });
            }
            return result;
        }

        /// <summary>
        /// Inserts a new image related to the pageItem.
        /// </summary>
        /// <param name="pageItem">The pageItem containing the data to be inserted.</param>
        /// <returns>True on successful insert; False otherwise.</returns>
        public bool InsertPageImage(PageItem pageItem)
        {
            return this._pageImages.Insert(pageItem);
        }

        /// <summary>
        /// Updates details of a page in the collection of weldeRia Document pages.
        /// </summary>
        /// <param name="pageItem">
        /// The page item containing the available page content details ready for updating.
        /// </param>
        /// <returns>
        /// True if the update operation succeeds; otherwise false.
        /// </returns>
        /// <remarks>
        /// Does not update DocData; use the overload if you wjish to update that property.
        /// </remarks>
        public bool UpdatePageItem(PageItem pageItem)
        {
            return this._pages.Update(pageItem);
        }

        /// <summary>
        /// Updates details of a page in the collection of weldeRia Document pages.
        /// </summary>
        /// <param name="pageItem">
        /// The page item containing the available page content details ready for updating.
        /// </param>
        /// <param name="docData">
        /// Binary (byte) data representing the doc content for this page item.
        /// </param>
        /// <returns>
        /// True if the update operation succeeds; otherwise false.
        /// </returns>
        public bool UpdatePageItem(PageItem pageItem, byte[] docData)
        {
            return this._pages.Update(pageItem, docData);
        }

        /// <summary>
        /// Updates an image related to the pageItem.
        /// </summary>
        /// <param name="pageItem">The pageItem containing the data to be inserted.</param>
        /// <returns>True on successful insert; False otherwise.</returns>
        public bool UpdatePageImage(PageItem pageItem)
        {
            return this._pageImages.Update(pageItem);
        }

        /// <summary>
        /// Inserts a page into the collection of weldeRia Pages Archive.
        /// </summary>
        /// <param name="pageItem">
        /// The page item containing the available page content details being
        /// inserted into the pages archive.
        /// </param>
        /// <returns>
        /// True if the insert operation succeeds; otherwise false.
        /// </returns>
        public bool InsertArchivePageItem(PageItem pageItem)
        {
            // Archive inserts raise no OnInsert event; that event covers current pages only.
            return this._archive.Insert(pageItem);
        }
        
        /// <summary>
        /// Import weldeRia page document to pages archive collection.
        /// </summary>
        /// <param name="pageNumber">Page number.</param>
        /// <param name="page">xpsDocument page.</param>
        /// <returns>True if the operation was successful; otherwise False.</returns>
        public bool ImportArchivePage(string pageNumber, xpsPage page)
        {
            // Every failure in the import, including unknown service or region text and a service
            // or region that differs from this database, ends in a false result rather than an
            // exception.
            bool result = false;
            try
            {
                Service service = Service.Redbook;
                string category = page.CoreDocumentProperties.Category;
                // The category text is trimmed and upper-cased, so "Redbook " and "REDBOOK" both
                // match; SILVERBOOK maps to the full silver book service.
                switch (category.ToUpper().Trim())
                {
                    case "REDBOOK":
                        service = Service.Redbook;
                        break;
                    case "GOLDBOOK":
                        service = Service.Goldbook;
                        break;
                    case "BLUEBOOK":
                        service = Service.Bluebook;
                        break;
                    case "YELLOWBOOK":
                        service = Service.Yellowbook;
                        break;
                    case "SILVERBOOK":
                        service = Service.Silverbook;
                        break;
                    case "GREENBOOK":
                        service = Service.Greenbook;
                        break;
                    default:
                        throw new Exception("Page contains an invalid service description.");
                }
                // A page from another service is refused so that one service's archive never holds
                // another's pages.
                if (this._engine.eService != service)
                { 
                    throw new Exception("Service mismatch. The page being imported does not belong to the current service.");
                }
                
                PriceRegion region = PriceRegion.Ont;
                // The "price region" suffix is removed before upper-casing, so the removal only
                // matches that exact lower-case text; "Ontario price region" becomes "ONTARIO"
                // after trim.
                string desc = page.CoreDocumentProperties.ContentType.Replace("price region", "");
                switch (desc.ToUpper().Trim())
                {
                    case "ONTARIO":
                        region = PriceRegion.Ont;
                        break;
                    case "QUEBEC ENGLISH":
                        region = PriceRegion.Epq;
                        break;
                    case "QUEBEC FRENCH":
                        region = PriceRegion.Fpq;
                        break;
                    case "ATLANTIC":
                        region = PriceRegion.Atl;
                        break;
                    case "MANITOBA & SASK":
                        region = PriceRegion.Ms;
                        break;
                    case "ALBERTA":
                        region = PriceRegion.Ab;
                        break;
                    case "BRITISH COLUMBIA":
                        region = PriceRegion.Bc;
                        break;
                    default:
                        throw new Exception("Page contains an invalid price region description.");
                }
                // Same rule as the service check: the region of the page must equal the region
                // this engine was opened for.
                if (this._engine.ePriceRegion != region)
                {
                    throw new Exception("Price region mismatch. The page being imported does not belong to the current price region.");
                }

                string pageDescription = page.CoreDocumentProperties.Description;

                // The date is taken from the last comma-separated keyword; for keywords "a,b,c"
                // the date part is "c", and a list with no comma gives the whole string.
                string[] tempSplit = page.CoreDocumentProperties.Keywords.Split(',');
                string datePart = tempSplit[tempSplit.Length - 1];

                Language lang = Language.English;
                string language = page.CoreDocumentProperties.Language;
                // Only the text "FRENCH" in any case selects French; any other language value
                // falls back to English.
                if (language.ToUpper() == "FRENCH")
                {
                    lang = Language.French;
                }

                tempSplit = page.CoreDocumentProperties.Revision.Split(':');
                DateTime dateRevision = (DateTime)page.CoreDocumentProperties.Created;
                string section = page.CoreDocumentProperties.Title;
                string title = page.CoreDocumentProperties.Subject;
                string version = page.CoreDocumentProperties.Version;
                string mailing = string.Empty;
                DateTime mailingDate;
                // A revision containing "Update" names its mailing after the first colon, so
                // "Update:42" gives mailing "42" and the mailing date comes from the page's
                // modified date.
                if (page.CoreDocumentProperties.Revision.Contains("Update"))
                {
                    tempSplit = page.CoreDocumentProperties.Revision.Split(':');
                    mailing = tempSplit[1];
                    mailingDate = (DateTime)page.CoreDocumentProperties.Modified;
                }
                else
                {
                    // Pages without an update revision are filed under an import mailing named
                    // from today's day, month and year, without zero padding, dated now.
                    mailing = string.Format("Imported: {0}-{1}-{2}", DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year);
                    mailingDate = DateTime.Now;
                }

                // The effective date is derived from the keyword date part using the page
                // language, so a wrong language value changes how that text is read.
                string effectiveDate = obdaLor.Model.Common.Helpers.RalbevikPageDateToShortDateString(datePart, lang);

                PageItem pageItem = new PageItem();
                pageItem.Service = service;
                pageItem.PriceRegion = region;
                pageItem.Section = section;
                pageItem.Title = title;
                pageItem.Page = page.PageNumber;
                pageItem.Comment = pageDescription;
                pageItem.Date = datePart;
                pageItem.Mailing = mailing;
                pageItem.MailingDate = mailingDate;
                pageItem.EffectiveDate = effectiveDate;
                pageItem.FileDate = dateRevision;
                pageItem.DocData = page.DocumentData;
                pageItem.ReplacementDate = string.Empty;
                pageItem.Version = page.CoreDocumentProperties.Version;
                // Archive rows get an empty image array rather than null.
                pageItem.ImageData = new byte[] { };

                // The archive holds one row per page number and mailing pair; an existing row
                // keeps its ID and is overwritten instead of duplicated.
                Guid pageMailingPageID = this._archive.GetPageMailingPageID(page.PageNumber, mailing);
                // Guid.Empty is the marker for no existing row for this page and mailing.
                if (pageMailingPageID == Guid.Empty) //doesn't exist
                {
                    //insert
                    pageItem.ID = Guid.NewGuid();
                    result = this._archive.Insert(pageItem);
                   
                }
                else
                {
                    //update
                    pageItem.ID = pageMailingPageID;
                    result = this._archive.Update(pageItem);
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Gets the document ID (Guid) of a specific mailing page in the database.
        /// </summary>
        /// <param name="pageNumber">
        /// </param>
        /// <param name="mailingNumber">
        /// </param>
        /// <remarks>
        /// This is not the same as the Doc ID. Can be used with the GetMailingPage() method.
        /// </remarks>
        /// <returns>
        /// </returns>
        public Guid GetArchivePageMailingPageID(string pageNumber, string mailingNumber)
        {
            return this._archive.GetPageMailingPageID(pageNumber, mailingNumber);
        }

        #endregion

        #region Get Page and Page Collections

        /// <summary>
        /// Gets a Current Primary Page by page number from the database.
        /// </summary>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        public PageItem GetPageItem(string pageNumber)
        {
            return this._pages.GetPageItem(pageNumber);
        }

        /// <summary>
        /// Gets a Mailing Page by page number from the database.
        /// </summary>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        public PageItem GetArchivePageItem(string pageNumber)
        {
            return this._archive.GetPageItem(pageNumber);
        }

        /// <summary>
        /// Gets a List Mailing Page Identifications used by a page number.
        /// </summary>
        /// <param name="pageNumber">The page number associated with the page to search for.</param>
        /// <returns>A List of Guid.</returns>
        public List<Guid> PageIDs(string pageNumber)
        {
            return this._pages.GetPageIDs(pageNumber);
        }

        /// <summary>
        /// Gets a List of Page Mailings using a page from the database.
        /// </summary>
        /// <returns></returns>
        public List<Mailing> PageMailings(string pageNumber)
        {
            return this._pages.GetPageMailings(pageNumber);
        }

        /// <summary>
        /// Gets a unique List of Document Mailings from the database.
        /// </summary>
        /// <returns>A List of Document Mailing.</returns>
        public List<Mailing> Mailings()
        {
            // Mailings from current pages and the archive are merged; Contains relies on Mailing
            // equality to drop duplicates before sorting.
            List<Mailing> mailingList = this._pages.GetMailings();
            List<Mailing> archiveList = this._archive.GetMailings();
            foreach (Mailing mailing in archiveList)
            {
                if (!mailingList.Contains(mailing))
                {
                    mailingList.Add(mailing);
                }
            }
            // Sorting uses Mailing's own comparison, so the order is whatever that type defines.
            mailingList.Sort();
            return mailingList;
        }
        #region Synclog

        /// <summary>
        /// Gets a list of SyncLogItem based on the daate of the sync activity.
        /// </summary>
        /// <param name="date">The date of the sync activity.</param>
        /// <returns></returns>
        public List<SyncLog.SyncLogItem> SyncLogOnDate(DateTime date)
        {
            return this._syncLog.OnDate(date);
        }

        #endregion

        #endregion

        #region Delete Pages and Archive Pages

        /// <summary>
        /// Deletes all Documents in the pages collection.
        /// </summary>
        /// <returns>True if the operation was successful; otherwise False.</returns>
        public bool DeletePages()
        {
            // Deleting all pages raises no OnDelete event; only single page deletes do.
            return this._pages.DeleteAll();
        }

        /// <summary>
        /// Raised after successfully deleting a page from the database.
        /// </summary>
        public event DeleteEventHandler OnDelete;

        /// <summary>
        /// Raises the OnDelete event.
        /// </summary>
        /// <param name="args">
        /// Event details.
        /// </param>
        private void RaiseOnDeleteEvent(DeleteEventArg args)
        {
            if (OnDelete != null)
            {
                OnDelete(args);
            }
        }

        /// <summary>
        /// Deletes a Page based on a specific page number from the database.
        /// </summary>
        /// <param name="pageNumber">The page number associated with a document.</param>
        /// <returns>True if the operation was successful; Otherwise false.</returns>
        public bool DeletePage(string pageNumber)
        {
            // OnDelete is raised only when the delete reports success.
            bool result = this._pages.DeletePage(pageNumber);
            if (result)
            {
                RaiseOnDeleteEvent(new DeleteEventArg { Page = pageNumber });
            }
            return result;
        }

        /// <summary>
        /// Deletes all Documents in the pages archive collection.
        /// </summary>
        /// <returns>True if the operation was successful; otherwise False.</returns>
        public bool DeleteArchivePages()
        {
            return this._archive.DeleteAll();
        }

        /// <summary>
        /// Deletes a Page based on a specific page number from the archive database.
        /// </summary>
        /// <param name="pageNumber">The page number associated with a document.</param>
        /// <returns>True if the operation was successful; Otherwise false.</returns>
        public bool DeleteArchivePage(string pageNumber)
        {
            // Archive deletes raise no event, unlike DeletePage.
            return this._archive.DeletePage(pageNumber);
        }

        #endregion

        #region Keywords Manipulation

        /// <summary>
        /// Insert a keyword into the Keywords Table
        /// </summary>
        /// <param name="pageNumber">The page number of the page being associated with the keyword</param>
        /// <param name="keyword">The keyword to be associated with the page</param>
        public bool InsertKeyword(string pageNumber, string keyword)
        {
            return this._keywords.Insert(pageNumber, keyword);
        }

        /// <summary>
        /// Delete all keywords associated with a specific page
        /// </summary>
        /// <param name="pageNumber">The page number of the page to remove keywords from</param>
        public bool DeleteKeywords(string pageNumber)
        {
            return this._keywords.Delete(pageNumber);
        }

        /// <summary>
        /// Delete all keywords in the Keywords Table
        /// </summary>
        public bool DeleteAllKeywords()
        {
            return this._keywords.DeleteAll();
        }

        #endregion

        #region Users

        /// <summary>
        /// Opens a user session.
        /// </summary>
        /// <param name="userName">
        /// The logged on user name.
        /// </param>
        /// <param name="machineName">
        /// The machine name the user is accessing the service with.
        /// </param>
        public LoginUser Login(string userName, string machineName)
        {
            // Login, Logout and RefreshUsers share this lock, so the user list, the count and the
            // limit check are never updated by two threads at once.
            lock (_criticalSectionLockObject)
            {
                try
                {
                    // purge all idle logins
                    this._logins.FlushIdleUserPings();

                    // A new LoginUser is used only as a lookup key here; IndexOf relies on
                    // LoginUser equality to find the same user and machine already in the list.
                    LoginUser user = new LoginUser(userName, machineName);
                    int userIndex = this.Users.IndexOf(user);
                    // A user already in the list gets the existing entry back and takes no extra
                    // licence slot.
                    if (userIndex < 0)
                    {
                        // Check if maximum users reached
                        if (this.UserCount == this.MaxUsers)
                        {
                            throw new UnauthorizedAccessException(string.Format("Login is not permitted. You are already using {0} of {1} allowed concurrent connections.", this.UserCount, this.MaxUsers));
                        }
                        else
                        {
                            // An empty user ID from the logins table is treated as a failed login.
                            string userID = this._logins.UserLogin(userName, machineName);
                            if (userID != string.Empty)
                            {
                                user.UserID = userID;
                                user.LoginDate = ServerTime;
                                // Pinging at login time means the new session is not flushed as
                                // idle by the next purge.
                                user.PingDate = this.ServerTime; // ping to current day immediately
                            }
                            else
                            {
                                throw new Exception(string.Format("Login failed for user {0} @ {1}", userName, machineName));
                            }
                            return user;
                        }
                    }
                    else
                    {
                        return this.Users[userIndex];
                    }
                }
                catch (Exception ex)
                {
                     throw ex;
                }
                finally
                {
                    // Runs on success and on failure, so Users and UserCount always reflect the
                    // table after any login attempt, including a refused one.
                    this.RefreshUsers();
                    this.UserCount = this.Users.Count;
                }
            }
        }

        /// <summary>
        /// Closes a user session.
        /// </summary>
        /// <param name="userID">
        /// The user ID to logout.
        /// </param>
        /// <param name="userName">
        /// The logged on user name.
        /// </param>
        /// <param name="machineName">
        /// The machine name the user is accessing the service with.
        /// </param>
        public bool Logout(string userID, string userName, string machineName)
        {
            lock (_criticalSectionLockObject)
            {
                bool result = false;
                try
                {
                    // purge all idle logins
                    this._logins.FlushIdleUserPings();

                    // Logout purges idle logins first, like Login, so the refreshed count also
                    // drops sessions that timed out.
                    LoginUser user = new LoginUser(userID, userName, machineName);
                    this._logins.UserLogout(userID, userName, machineName);

                    result = true;
                }
                catch
                {
                    // Any failure while logging out is reported only as false; the user list is
                    // still refreshed below.
                    result = false;
                }
                finally
                {
                    this.RefreshUsers();
                    this.UserCount = this.Users.Count;
                }
                return result;
            }
        }

        #endregion

        /// <summary>
        /// Raised after successfully add a new ping (date) to the user login record.
        /// </summary>
        public event LoginPingEventHandler OnLoginPing;

        /// <summary>
        /// Raises the OnLoginPing event.
        /// </summary>
        /// <param name="args">
        /// Event details.
        /// </param>
        private void RaiseOnLoginPingEvent(LoginPingEventArg args)
        {
            if (OnLoginPing != null)
            {
                OnLoginPing(args);
            }
        }

        #endregion
    }
}
