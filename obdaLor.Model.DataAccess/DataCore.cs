/*
 * Wraps a Database built for one drive, service, price region and language, and exposes it as a
 * bindable object. Most members pass straight through to that Database, or to the PageCache built
 * over it. Reads fall back to empty, zero or DateTime.MinValue when no Database is set, and writes
 * are then dropped. Change notices are raised for the user count after a successful login or
 * logout, and for the page count after inserts and deletes. Pooled connection changes are mirrored
 * into ConnectionPoolCount. Mailing queries merge the documents and archive tables into one sorted
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess.SqlCeData;
using obdaLor.Model.DataContract;

namespace obdaLor.Model.DataAccess
{
    public class DataCore : NotificationEntity, IEquatable<DataCore>
    {
        /// <summary>
        /// Static default read by the shorter constructor when it is called, so changing it affects
        /// only DataCore objects created afterwards.
        /// </summary>
        public static bool UseConnectionPooling = true;

        public delegate void LoginEventHandler(object sender, LoginEventArgs e);
        public event LoginEventHandler OnLogin;
        public event LoginEventHandler OnLogout;

        /// <summary>
        /// Mirrors the engine's pool size and is written only from ConnectionPoolChanged through
        /// the property, so bindings are notified.
        /// </summary>
        private int _connectionPoolCount;
        /// <summary>
        /// Set to true by the constructor, so an order counts as valid until a caller says
        /// otherwise.
        /// </summary>
        bool _isOrderValid;
        bool _IsWebServiceRefreshed;

        /// <summary>
        /// Static and forwarded to Engine, so the value is shared by every DataCore instance rather
        /// than held per object.
        /// </summary>
        public static string MasterPassword
        {
            get { return Engine.MasterPassword; }
            set { Engine.MasterPassword = value; }
        }

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes, so repeated pool events
        /// with the same count stay silent.
        /// </summary>
        public int ConnectionPoolCount
        {
            get
            {
                return _connectionPoolCount;
            }
            set
            {
                if(_connectionPoolCount != value)
                {
                    _connectionPoolCount = value;
                    RaisePropertyChanged("ConnectionPoolCount");
                }
            }
        }

        /// <summary>
        /// Forwarded to the Database. With no Database it reads as String.Empty, and assignments
        /// are silently ignored; the next few properties follow the same pattern with their own
        /// defaults.
        /// </summary>
        public string License
        {
            get
            {
                if(Database != null)
                {
                    return Database.License;
                }

                return String.Empty;
            }
            set
            {
                if(Database != null)
                {
                    Database.License = value;
                }
            }
        }

        public Service eService { get; set; }
        public PriceRegion ePriceRegion { get; set; }
        public Language eLanguage { get; set; }

        public Database Database { get; set; }

        public string DriveLetter
        {
            get
            {
                if(Database != null && Database.DatabaseEngine != null)
                {
                    return Database.DatabaseEngine.DriveLetter;
                }

                return String.Empty;
            }
        }

        /// <summary>
        /// Recomputed from the drive's serial number on every read rather than cached, so each
        /// access queries DriveMetrics again.
        /// </summary>
        public string DeviceID
        {
            get
            {
                return DriveMetrics.DriveSerialNumber(DriveLetter);
            }
        }

        /// <summary>
        /// Unlike its neighbours, this reads Database with no null check, so it needs a Database to
        /// be set.
        /// </summary>
        public LoginUsers Users
        {
            get
            {
                return Database.Users;
            }
        }

        public int MaxUsers
        {
            get
            {
                if(Database != null)
                {
                    return Database.MaxUsers;
                }

                return 0;
            }
            set
            {
                if(Database != null)
                {
                    Database.MaxUsers = value;
                }
            }
        }

        public PageCache PagesCache { get; set; }

        public Database.EventLogCollection EventLogItems
        {
            get
            {
                return Database.EventLogItems;
            }
        }

        public DateTime LastUpdate
        {
            get
            {
                if(Database != null)
                {
                    return Database.LastUpdate;
                }

                return DateTime.MinValue;
            }
            set
            {
                if(Database != null)
                {
                    Database.LastUpdate = value;
                }
            }
        }

        public DateTime LastUpdateCheck
        {
            get
            {
                if(Database != null)
                {
                    return Database.LastUpdateCheck;
                }

                return DateTime.MinValue;
            }
            set
            {
                if(Database != null)
                {
                    Database.LastUpdateCheck = value;
                }
            }
        }

        public int PageCount
        {
            get
            {
                if(Database != null)
                {
                    return Database.PageCount;
                }

                return 0;
            }
        }

        public int UserCount
        {
            get
            {
                if(Database == null)
                {
                    return 0;
                }

                return Database.UserCount;
            }
        }

        /// <summary>
        /// Reports true when there is no Database, so callers treat a missing database as full
        /// rather than as open for another login.
        /// </summary>
        public bool IsAtMaxUsers
        {
            get
            {
                if(Database == null)
                {
                    return true;
                }

                return Database.IsAtMaxUsers;
            }
            set
            {
                if(Database != null)
                {
                    Database.IsAtMaxUsers = value;
                }
            }
        }

        public int OrderNum
        {
            get
            {
                if(Database != null)
                {
                    return Database.OrderNum;
                }

                return 0;
            }
            set
            {
                if(Database != null)
                {
                    Database.OrderNum = value;
                }
            }
        }

        public DateTime OrderStartDate
        {
            get
            {
                if(Database != null)
                {
                    return Database.OrderStartDate;
                }

                return DateTime.MinValue;
            }
            set
            {
                if(Database != null)
                {
                    Database.OrderStartDate = value;
                }
            }
        }

        public DateTime OrderExpiryDate
        {
            get
            {
                if(Database != null)
                {
                    return Database.OrderExpiryDate;
                }

                return DateTime.MinValue;
            }
            set
            {
                if(Database != null)
                {
                    Database.OrderExpiryDate = value;
                }
            }
        }

        /// <summary>
        /// Both dates use the current culture's short date format. With no Database both ends show
        /// DateTime.MinValue.
        /// </summary>
        public string Term
        {
            get
            {
                return String.Format("{0} - {1}",
                    OrderStartDate.ToString("d"),
                    OrderExpiryDate.ToString("d"));
            }
        }

        public bool IsOrderValid
        {
            get
            {
                return _isOrderValid;
            }
            set
            {
                if(_isOrderValid != value)
                    {
                    _isOrderValid = value;
                    RaisePropertyChanged("IsOrderValid");
                }
            }
        }

        public bool IsWebServiceRefreshed
        {
            get
            {
                return _IsWebServiceRefreshed;
            }
            set
            {
                if(_IsWebServiceRefreshed != value)
                {
                    _IsWebServiceRefreshed = value;
                    RaisePropertyChanged("IsWebServiceRefreshed");
                }
            }
        }

        /// <summary>
        /// Order matters here: the Database is built first, then its insert, delete and pool events
        /// are hooked, and only then is PagesCache created over that same instance. If the Database
        /// property is later replaced, these handlers and PagesCache still point at the first
        /// instance.
        /// </summary>
        public DataCore(string driveLetter, Service service, PriceRegion priceRegion, Language language, bool useConnectionPooling)
        {
            _IsWebServiceRefreshed = false;
            _isOrderValid = true;

            eService = service;
            ePriceRegion = priceRegion;
            eLanguage = language;
            Database = new Database(driveLetter, service, priceRegion, language, useConnectionPooling);
            Database.OnInsert += DatabaseOnInsert;
            Database.OnDelete += DatabaseOnDelete;
            // Assumes the new Database always has a DatabaseEngine with a ConnectionPool, since
            // neither is checked for null here.
            Database.DatabaseEngine.ConnectionPool.CollectionChanged +=
                ConnectionPoolChanged;
            PagesCache = new PageCache(Database);
        }

        /// <summary>
        /// Picks the language from the region: PriceRegion.USA gives English, and any other region
        /// gives French. Connection pooling comes from the static UseConnectionPooling as it stands
        /// at this moment.
        /// </summary>
        public DataCore(string driveLetter, Service service, PriceRegion priceRegion)
            : this(driveLetter, service, priceRegion, 
            priceRegion != PriceRegion.USA ? Language.French : Language.English,
            UseConnectionPooling)
        {
        }

        /// <summary>
        /// The sender is cast directly to the pool collection type, so this handler only works when
        /// hooked to that collection, as the constructor does.
        /// </summary>
        void ConnectionPoolChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ExObservableCollection<Engine.ConnectionPoolEntity> pool = (ExObservableCollection<Engine.ConnectionPoolEntity>)sender;
            ConnectionPoolCount = pool.Count;
        }

        /// <summary>
        /// PageCount is computed from the Database rather than stored here, so a delete must raise
        /// the notice for bindings to re-read it.
        /// </summary>
        private void DatabaseOnDelete(Database.DeleteEventArg e)
        {
            RaisePropertyChanged("PageCount");
        }

        /// <summary>
        /// Same reason as for deletes: an insert changes the computed page count.
        /// </summary>
        private void DatabaseOnInsert(Database.InsertEventArg e)
        {
            RaisePropertyChanged("PageCount");
        }

        /// <summary>
        /// Virtual so subclasses can intercept the event. If nothing is subscribed, the event is
        /// simply skipped.
        /// </summary>
        protected virtual void RaiseOnLoginEvent(LoginEventArgs args)
        {
            if(OnLogin != null)
                OnLogin(this, args);
        }

        protected virtual void RaiseOnLogoutEvent(LoginEventArgs args)
        {
            if(OnLogout != null)
                OnLogout(this, args);
        }

        /// <summary>
        /// Closes the engine's pooled connections when there is an engine. Otherwise it does
        /// nothing, so it can be called on a DataCore without a database.
        /// </summary>
        public void CloseConnections()
        {
            if (Database != null && Database.DatabaseEngine != null)
            {
                Database.DatabaseEngine.ClosePooledConnections();
            }
        }

        /// <summary>
        /// These lookups read the PageCache built in the constructor, not the Database directly, so
        /// they return whatever the cache holds.
        /// </summary>
        public List<string> Sections
        {
            get
            {
                return PagesCache.Sections;
            }
        }

        public Dictionary<string, string> SectionIDs
        {
            get
            {
                return PagesCache.SectionIDs;
            }
        }

        public List<string> Index
        {
            get
            {
                return PagesCache.Index;
            }
        }

        public List<string> SectionPageTitles(string section)
        {
            return PagesCache.SectionPageTitles(section);
        }

        public List<string> SectionPageList(string section)
        {
            return PagesCache.SectionPageList(section);
        }

        public List<string> IndexPageTitles(string indexLetter)
        {
            return PagesCache.IndexPageTitles(indexLetter);
        }

        public List<string> PageNumbers(string section, string title)
        {
            return PagesCache.PageNumbers(section, title);
        }

        public string PageTitle(string pageNumber)
        {
            return PagesCache.PageTitle(pageNumber);
        }

        public List<string> PageTitleSections(string pageTitle)
        {
            return PagesCache.PageTitleSections(pageTitle);
        }

        public Dictionary<string, string> SectionPages(string section)
        {
            return PagesCache.SectionPages(section);
        }

        public string PageSection(string page)
        {
            return PagesCache.PageSection(page);
        }

        public List<string> TitlePages(string title)
        {
            return PagesCache.TitlePages(title);
        }

        public bool InsertPageImage(PageItem pageItem)
        {
            return Database.InsertPageImage(pageItem);
        }

        public bool UpdatePageImage(PageItem pageItem)
        {
            return Database.UpdatePageImage(pageItem);
        }

        public byte[] DocumentBytes(string pageNumber)
        {
            return Database.GetPageDocumentDataBytes(pageNumber);
        }

        public byte[] MailingDocumentBytes(string pageNumber, string mailingNumber)
        {
            return Database.GetMailingPageDocumentDataBytes(pageNumber, mailingNumber);
        }

        public byte[] ArchiveDocumentBytes(string pageNumber, string mailingNumber)
        {
            return Database.GetMailingPageDocumentDataBytes(pageNumber, mailingNumber);
        }

        public bool SetDocumentBytes(byte[] dataBytes, string pageNumber)
        {
            return Database.SetPageDocumentDataBytes(dataBytes, pageNumber);
        }

        public Dictionary<string, byte[]> PagesDocumentBytes()
        {
            return Database.PagesDocData();
        }

        public List<string> EmptyPagesDocumentBytes()
        {
            return Database.EmptyPagesDocData();
        }

        public byte[] ImageBytes(string pageNumber)
        {
            return Database.GetPageImageDataBytes(pageNumber);
        }

        public bool SetImageBytes(byte[] dataBytes, string pageNumber)
        {
            return Database.SetPageImageDataBytes(dataBytes, pageNumber);
        }

        /// <summary>
        /// Throws BadImageFormatException when the stored bytes are empty. Otherwise it decodes
        /// them with System.Drawing, re-encodes the image as BMP into a fresh MemoryStream and
        /// hands that stream to a WPF BitmapImage.
        /// </summary>
        public BitmapImage GetPageBitmapImage(string pageNumber)
        {
            byte[] imageBytes = ImageBytes(pageNumber);

            if(imageBytes.Length < 1)
            {
                throw new BadImageFormatException("Image byte data is missing from database");
            }

            System.Drawing.Image img = System.Drawing.Image.FromStream(new MemoryStream(imageBytes));

            BitmapImage bmpImg = new BitmapImage();
            bmpImg.BeginInit();
            MemoryStream ms = new MemoryStream();
            img.Save(ms, ImageFormat.Bmp);
            // The stream must be rewound after Save leaves it at the end, or BitmapImage would
            // read nothing.
            ms.Seek(0, SeekOrigin.Begin);
            // StreamSource has to be assigned between BeginInit and EndInit. The stream is not
            // disposed here because the BitmapImage keeps reading from it.
            bmpImg.StreamSource = ms;
            bmpImg.EndInit();

            return bmpImg;
        }

        public ExObservableCollection<KeywordSearchResult> Find(string keywordPhrase)
        {
            return Database.Find(keywordPhrase);
        }

        public ExObservableCollection<KeywordSearchResult> Find(string keywordPhrase, System.Threading.CancellationToken cancellationToken)
        {
            return Database.Find(keywordPhrase, cancellationToken);
        }

        public List<string> FindOnPage(string pageNumber, string keywordPhrase)
        {
            return Database.FindOnPage(pageNumber, keywordPhrase);
        }

        /// <summary>
        /// Builds one list of mailings from the documents table and the archive table. A mailing
        /// found in both is kept once, with its page counts added; for example, 3 pages in
        /// documents and 2 in the archive give one entry with 5 pages.
        /// </summary>
        public List<Mailing> MailingList()
        {
            Database.Documents documents = new Database.Documents(
                Database.DatabaseEngine, Database.Documents.TableContext.Documents);
            Database.Documents archives = new Database.Documents(
                Database.DatabaseEngine, Database.Documents.TableContext.Archive);
            List<Mailing> documentsMailingList = documents.GetMailings();
            List<Mailing> archiveMailingList = archives.GetMailings();

            if(archiveMailingList != null)
            {
                int indexOf;
                Mailing mailing;
                
                foreach(Mailing archivedMailing in archiveMailingList)
                {
                    // IndexOf relies on Mailing's own equality to match an archived mailing to the
                    // documents entry for the same mailing.
                    indexOf = documentsMailingList.IndexOf(archivedMailing);

                    if(indexOf == -1)
                    {
                        documentsMailingList.Add(archivedMailing);
                    }
                    else
                    {
                        // The entry is read, changed and stored back, so the summed PageCount
                        // lands in the list whether Mailing is a class or a struct.
                        mailing = documentsMailingList[indexOf];
                        mailing.PageCount += archivedMailing.PageCount;
                        documentsMailingList[indexOf] = mailing;
                    }
                }
            }

            // Sorted with Mailing.DescendingSort after merging, so entries added from the archive
            // are placed among the document mailings rather than left at the end.
            documentsMailingList.Sort(new Comparison<Mailing>(Mailing.DescendingSort));

            return documentsMailingList;
        }

        /// <summary>
        /// Orders MailingItems by page number text and is used by MailingItems. Page numbers of
        /// four or more characters are compared unchanged.
        /// </summary>
        public class MailingItemPageComparer : IComparer<MailingItem>
        {
            public int Compare(MailingItem x, MailingItem y)
            {
                // Pads the page number in place to four digits, so sorting rewrites PageNumber on
                // the caller's items; "7" becomes "0007". With padding, "0999" sorts before "1000"
                // as text.
                if(x != null && x.PageNumber.Length < 4)
                    x.PageNumber = x.PageNumber.PadLeft(4, '0');
                if(y != null && y.PageNumber.Length < 4)
                    y.PageNumber = y.PageNumber.PadLeft(4, '0');

                return x.PageNumber.CompareTo(y.PageNumber);
            }
        }

        /// <summary>
        /// Negates the date comparison so later mailing dates sort first; an item mailed in March
        /// comes before one mailed in January.
        /// </summary>
        public class PageMailingItemPageComparer : IComparer<MailingItem>
        {
            public int Compare(MailingItem x, MailingItem y)
            {
                return -x.MailingDate.CompareTo(y.MailingDate);
            }
        }

        /// <summary>
        /// Each call creates fresh Documents readers for both tables on the shared engine. Archive
        /// items are appended after document items, and the page sort then interleaves them.
        /// </summary>
        public List<MailingItem> MailingItems(string mailingNumber)
        {
            MailingItemPageComparer comparer = new MailingItemPageComparer();
            Database.Documents documents = new Database.Documents(
                Database.DatabaseEngine, Database.Documents.TableContext.Documents);
            Database.Documents archives = new Database.Documents(
                Database.DatabaseEngine, Database.Documents.TableContext.Archive);
            List<MailingItem> mailingItems;

            mailingItems = documents.MailingItems(mailingNumber);
            mailingItems.AddRange(archives.MailingItems(mailingNumber));

            mailingItems.Sort(comparer);

            return mailingItems;
        }

        /// <summary>
        /// Collects every mailing item for one page from both tables, newest mailing first, using
        /// PageMailingItemPageComparer.
        /// </summary>
        public List<MailingItem> PageMailingItems(string pageNumber)
        {
            PageMailingItemPageComparer comparer = new PageMailingItemPageComparer();
            Database.Documents documents = new Database.Documents(
                Database.DatabaseEngine, Database.Documents.TableContext.Documents);
            Database.Documents archives = new Database.Documents(
                Database.DatabaseEngine, Database.Documents.TableContext.Archive);
            List<MailingItem> mailingItems;
            List<MailingItem> archivedItems;

            mailingItems = documents.PageMailingItems(pageNumber);
            archivedItems = archives.PageMailingItems(pageNumber);
            mailingItems.AddRange(archivedItems);

            mailingItems.Sort(comparer);

            return mailingItems;
        }

        /// <summary>
        /// A login counts as successful only when the returned UserID parses as a Guid. Only then
        /// are OnLogin and the UserCount notice raised. In every case the raw UserID string is
        /// returned, so callers must make the same Guid check.
        /// </summary>
        public string Login(string userName, string machineName)
        {
            Database.LoginUser result = Database.Login(userName, machineName);

            Guid uniqueID;

            if(Guid.TryParse(result.UserID, out uniqueID))
            {
                List<string> userItems = new List<string>();
                // Users is the same object as Database.Users through the property, which
                // Database.Login has already refreshed.
                foreach(Database.LoginUser u in Database.Users)
                {
                    userItems.Add(String.Format("{0} @ {1}",
                        u.UserName,
                        u.MachineName));
                }

                // The event carries the login date the Database recorded, plus the current user
                // list formatted as name @ machine.
                RaiseOnLoginEvent(new LoginEventArgs
                    {
                        Username = result.UserName,
                        Machinename = result.MachineName,
                        Timestamp = result.LoginDate,
                        UserCount = Database.Users.Count,
                        Users = userItems
                    });
                RaisePropertyChanged("UserCount");
            }
            
            return result.UserID;
        }

        /// <summary>
        /// Raises OnLogout and the UserCount notice only when Database.Logout reports success. The
        /// timestamp is taken as DateTime.Now, because the logout call returns only a bool.
        /// </summary>
        public bool Logout(string userID, string userName, string machineName)
        {
            if(Database.Logout(userID, userName, machineName))
            {
                List<string> userItems = new List<string>();

                // The user list is read after the logout, so the departing user is left out of
                // both Users and UserCount in the event.
                foreach(Database.LoginUser u in Database.Users)
                {
                    userItems.Add(String.Format("{0} @ {1}",
                        u.UserName,
                        u.MachineName));
                }

                RaiseOnLogoutEvent(new LoginEventArgs
                    {
                        Username = userName,
                        Machinename = machineName,
                        Timestamp = DateTime.Now,
                        UserCount = Database.Users.Count,
                        Users = userItems
                    });

                RaisePropertyChanged("UserCount");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Forwarded to the Database, which keeps the user's ping state. FlushIdleUserPings below
        /// clears users whose pings have lapsed.
        /// </summary>
        public bool LoginPing(string userID, string userName, string machineName)
        {
            return Database.LoginPing(userID, userName, machineName);
        }

        public bool IsLoggedIn(string userID, string userName, string machineName)
        {
            return Database.IsLoggedIn(userID, userName, machineName);
        }

        public void FlushIdleUserPings()
        {
            Database.FlushIdleUserPings();
        }

        /// <summary>
        /// Filled in by Login and Logout with a snapshot of the user list taken at that moment, so
        /// handlers get counts consistent with the Users strings.
        /// </summary>
        public class LoginEventArgs
        {
            public string Username;
            public string Machinename;
            public DateTime Timestamp;
            public int UserCount;
            /// <summary>
            /// Username @ Machinename
            /// </summary>
            public List<string> Users;
        }

        /// <summary>
        /// Writes the entry through the Database. EventLogItems exposes that same Database's log
        /// collection.
        /// </summary>
        public void InsertEventLogItem(Database.EventLogCollectionItem logEntry)
        {
            Database.InsertEventLogEntry(logEntry);
        }

        /// <summary>
        /// When both objects have an order number above zero, only the order numbers decide; for
        /// example, two cores with OrderNum 12 are equal even for different services. Otherwise
        /// they are equal when service and price region both match, and language is never compared.
        /// </summary>
        public bool Equals(DataCore other)
        {
            if(OrderNum > 0 && other.OrderNum > 0)
            {
                return object.Equals(this.OrderNum, other.OrderNum);
            }
            
            if(this.eService != other.eService)
            {
                return false;
            }

            if(this.ePriceRegion != other.ePriceRegion)
            {
                return false;
            }

            return true;
        }
    }
}
