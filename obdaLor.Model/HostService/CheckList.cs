/*
 * Downloads a checklist XML document from a URI built from a service and price region, and reads
 * its header values and page entries into PageItem objects. It compares those entries with the
 * pages saved through DataCore to build a sorted list of pending SyncLogItem actions. It then
 * works through that list, deleting, inserting or updating stored pages and re-extracting their
 * keywords. The calls must come in order: InitializeAsync fills CheckListPages, LoadAsync builds
 * PendingPages from those pages and the database, and RunAsync processes PendingPages while
 * reporting through DocumentServices events. eState acts as a busy guard: each of the three entry
 * points returns at once unless the state is Empty, and sets it back to Empty in a finally block.
 * Failures are kept in LastError or in each item's UpdateException rather than thrown to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Net;
using System.IO;
using obdaLor.Model.Common;
using obdaLor.Model.DataAccess;
using obdaLor.Model.Common.Enums;
using static obdaLor.Model.DataAccess.SqlCeData.Database.SyncLog;
using static
    obdaLor.Model.DataAccess.SqlCeData.Database.Documents;  

namespace obdaLor.Model.HostService
{
    /// <summary>
    /// NotificationEntity supplies RaisePropertyChanged, which the PendingPages setter uses.
    /// IEquatable compares checklists by the order number of their DataCore.
    /// </summary>
    public class CheckList : NotificationEntity, IEquatable<CheckList>
    {
        /// <summary>
        /// Replaced with a new list by InitializeAsync and again by LoadPageItemsFromCheckListXML.
        /// LoadPendingItems reads it to decide which pages are new, changed or gone.
        /// </summary>
        private List<PageItem> _checklistPages = new List<PageItem>();
        /// <summary>
        /// Prefixed to every header and page element name that is looked up, so elements outside
        /// this namespace are not found. The page "number" attribute is read without it.
        /// </summary>
        private XNamespace welderiaXMLNamespace = "http://www.welderia.com/welderia";
        /// <summary>
        /// Cleared at the start of InitializeAsync and LoadPendingItems. Set by their failure paths
        /// and by LoadAsync's catch.
        /// </summary>
        public Exception LastError;
        /// <summary>
        /// Builds the checklist URI once in the constructor and a per-page URI from a page number
        /// and section.
        /// </summary>
        private WebContentExplorer _webContentExplorer;
        /// <summary>
        /// Replaced by InitializeAsync, RunAsync and RunPageItemAsync. Page downloads and
        /// PendingPagePackageBytes use whichever client was set last, so one of those methods must
        /// run first.
        /// </summary>
        private WebClient _webClient;
        /// <summary>
        /// Chosen once in the constructor and handed to each WebClient this class creates.
        /// </summary>
        private IWebProxy _proxy;
        /// <summary>
        /// Null when the two-argument constructor is used. LoadAsync, RunAsync and the page methods
        /// all dereference it, so it must be set before they run.
        /// </summary>
        public DataCore DataCore;
        /// <summary>
        /// Parsed checklist, kept between InitializeAsync and LoadCheckListPageItemsAsync.
        /// </summary>
        private XDocument _xDocument;
        /// <summary>
        /// Saved thread culture shared by LoadCheckListPageItemsAsync, LoadPendingItems and
        /// RunAsync. Each one stores into it and restores from it in its own finally block.
        /// </summary>
        private System.Globalization.CultureInfo ci;
        /// <summary>
        /// Member order matters: the busy guards test eState &gt; Empty, so every value after Empty
        /// counts as busy.
        /// </summary>
        public enum State
        { 
            Empty, Initializing, LoadingPendingItems, RunningUpdate, CancellationPending 
        }
        public State eState { get; set; }
        public Uri Uri { get; set; }
        public WebContentExplorer ContentExplorer
        {
            get
            {
                return _webContentExplorer;
            }
            set
            {
                _webContentExplorer = value;
            }
        }
        /// <summary>
        /// Reset by RunAsync, raised once per failed page in RunPageItemsAsync, and reported in the
        /// final aborted or completed message.
        /// </summary>
        private int _errorCount = 0;
        /// <summary>
        /// RunPageItemsAsync replaces this at its start, so a cancel requested before a run begins
        /// is discarded. A cancel during a run stops the loop before the next page.
        /// </summary>
        public System.Threading.CancellationTokenSource CancellationTokenSource { get; set; }
        /// <summary>
        /// Returns the live list. A reference taken before InitializeAsync or
        /// LoadPageItemsFromCheckListXML goes stale, because both methods assign a new list.
        /// </summary>
        public List<PageItem> CheckListPages
        {
            get
            {
                return _checklistPages;
            }
        }
        /// <summary>
        /// Raises PropertyChanged only when a different list reference is assigned.
        /// LoadPendingItems assigns the backing field directly, so rebuilding the list raises no
        /// notification.
        /// </summary>
        public List<SyncLogItem> PendingPages
        {
            get
            {
                return _pendingPages;
            }
            set
            {
                if (_pendingPages != value)
                {
                    _pendingPages = value;
                    base.RaisePropertyChanged("PendingPages");
                }
            }
        }
        private List<SyncLogItem> _pendingPages = new List<SyncLogItem>();
        public string Version { get; set; }
        public DateTime Date { get; set; }
        public string Author { get; set; }
        public Service eService { get; set; }
        public PriceRegion eRegion { get; set; }
        public Language eLanguage { get; set; }
        public Guid Id { get; set; }
        public int Documents { get; set; }

        /// <summary>
        /// Delegates with a null DataCore, which must be assigned before loading or running.
        /// </summary>
        public CheckList(Service service, PriceRegion priceRegion) : this(service, priceRegion, null)
        { 
        }
        /// <summary>
        /// Uses the global proxy address when it is non-empty, otherwise the default system proxy.
        /// The checklist URI comes from the explorer, so a malformed URI string throws
        /// UriFormatException here.
        /// </summary>
        public CheckList(Service service, PriceRegion priceRegion, DataCore dataCore)
        {
            if (string.IsNullOrEmpty(Core.GlobalProxyAddress))
            {
                _proxy = WebRequest.DefaultWebProxy;
            }
            else
            {
                _proxy = new WebProxy(Core.GlobalProxyAddress);
            }
            _webContentExplorer = new WebContentExplorer(service, priceRegion);
            this.Uri = new Uri(_webContentExplorer.ChecklistUriString);
            this.DataCore = dataCore;
            this.CancellationTokenSource = new CancellationTokenSource();
        }
        public bool Equals(CheckList other)
        {
            // True only when both sides have a DataCore and their OrderNum values are equal; two
            // checklists with no DataCore are never equal.
            return ((DataCore != null) && (other.DataCore != null)) && Object.Equals(this.DataCore.OrderNum, other.DataCore.OrderNum);
        }
        /// <summary>
        /// Returns false at once if another operation is running. Otherwise it downloads and parses
        /// the checklist, then fills the header properties and CheckListPages; any failure leaves a
        /// message in LastError and returns false.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            if (eState > CheckList.State.Empty) //check if busy...
                return false;
            eState = CheckList.State.Initializing;
            try
            {
                string xmlString = String.Empty;
                LastError = null;
                // Fresh lists each time, so pages and pending items from an earlier load never
                // carry over.
                _checklistPages = new List<PageItem>();
                _pendingPages = new List<SyncLogItem>();
                _webClient = new WebClient();
                // This client's user-agent header is sent with the checklist download.
                _webClient.Headers.Add("user-agent", "welderia");
                _webClient.Proxy = this._proxy;

                try
                {
                    xmlString = await _webClient.DownloadStringTaskAsync(this.Uri);
                }
                catch (Exception e)
                {
                    // Download failures are wrapped with the checklist URI so that LastError names
                    // the source.
                    LastError = new Exception(String.Format("Checklist {0} was not downloaded. {1}{2}", this.Uri.AbsoluteUri, Environment.NewLine, e.Message));
                    return false;
                }

                TextReader stringReader;
                try
                {
                    stringReader = new StringReader(xmlString);
                }
                catch (Exception e)
                {
                    LastError = new Exception(String.Format("Checklist {0} content could not be parsed. {1}{2}", this.Uri.AbsoluteUri, Environment.NewLine, e.Message));
                    return false;
                }

                try
                {
                    // XDocument.Load throws on malformed XML; that is reported as
                    // readable-but-unparseable content.
                    _xDocument = XDocument.Load(stringReader);
                }
                catch (Exception ex)
                {
                    LastError = new Exception(String.Format("Checklist {0} was downloaded but contents could not be read.{1}{2}", this.Uri.AbsoluteUri, Environment.NewLine, ex.Message));
                    return false;
                }
                // True once the header and every page have been read.
                return await LoadCheckListPageItemsAsync();
            }
            finally
            {
                // Runs on every exit, including the early false returns, so a failed initialize
                // never leaves the object marked busy.
                eState = CheckList.State.Empty;   //we are done, but may not be happy...
            }

        }

        /// <summary>
        /// Runs the header parse on the thread pool under CultureManagement.DefaultCultureInfo, so
        /// Convert.ToDateTime and Convert.ToInt32 read text the same way on any machine. Any
        /// exception, including one from the page parse, ends up in LastError and the task's result
        /// is false.
        /// </summary>
        private async Task<bool> LoadCheckListPageItemsAsync()
        {
            return await TaskEx.Run(() =>
                {
                    ci = Thread.CurrentThread.CurrentCulture;
                    Thread.CurrentThread.CurrentCulture = CultureManagement.DefaultCultureInfo;

                    try
                    {
                        // Each header value is the first matching element anywhere under the root.
                        // First() throws InvalidOperationException when the element is missing,
                        // which fails the whole load.
                        Version = (from e in _xDocument.Root.Descendants(welderiaXMLNamespace + "Version") select e).First().Value;
                        Date = Convert.ToDateTime((from e in _xDocument.Root.Descendants(welderiaXMLNamespace + "Date") select e).First().Value);
                        Author = (from e in _xDocument.Root.Descendants(welderiaXMLNamespace + "Author") select e).First().Value;
                        // Enum.Parse is case-sensitive, so the Service, Region and Language text
                        // must match a member name exactly (or give a numeric value).
                        eService = (Service)Enum.Parse(typeof(Service), (from e in _xDocument.Root.Descendants(welderiaXMLNamespace + "Service") select e).First().Value);
                        eRegion = (PriceRegion)Enum.Parse(typeof(PriceRegion), (from e in _xDocument.Root.Descendants(welderiaXMLNamespace + "Region") select e).First().Value);
                        eLanguage = (Language)Enum.Parse(typeof(Language), (from e in _xDocument.Root.Descendants(welderiaXMLNamespace + "Language") select e).First().Value);
                        // The Guid constructor throws FormatException on text that is not a GUID.
                        Id = new Guid((from e in _xDocument.Root.Descendants(welderiaXMLNamespace + "Id") select e).First().Value);
                        Documents = Convert.ToInt32((from e in _xDocument.Root.Descendants(welderiaXMLNamespace + "Documents") select e).First().Value);
                        
                        // The header is read first because the page parse copies eService and
                        // eRegion into every PageItem.
                        if (!LoadPageItemsFromCheckListXML(_xDocument))
                            return false;

                        return true;
                    }
                    catch (Exception e)
                    {
                        LastError = e;
                        return false;
                    }
                    finally
                    {
                        Thread.CurrentThread.CurrentCulture = ci;
                    }
                });
        }
        /// <summary>
        /// Builds a PageItem for each page element and stops at the first entry that cannot be
        /// read, returning false. Pages already added stay in CheckListPages. Uses a local culture
        /// variable, so the shared ci field is left alone.
        /// </summary>
        private bool LoadPageItemsFromCheckListXML(XDocument xDocument)
        {
            var ci = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureManagement.DefaultCultureInfo;
            try
            {
                // Copied once so that every page in this pass gets the same service and region.
                Service localService = eService;
                obdaLor.Model.Common.Enums.PriceRegion localPriceRegion = eRegion;
                
                _checklistPages = new List<PageItem>();

                // Matches page elements at any depth, in document order, so CheckListPages keeps
                // the checklist's order.
                var pageItemData = from e in xDocument.Root.Descendants(welderiaXMLNamespace + "page") select e;
                
                foreach (var pageItemLinqItem in pageItemData)
                {
                    // A missing attribute makes Attribute return null, and the
                    // NullReferenceException is thrown outside the inner try. It therefore reaches
                    // LoadCheckListPageItemsAsync's catch and is stored as the raw exception.
                    string pageItemNumber = pageItemLinqItem.Attribute("number").Value; //could cause an exception..
                    try
                    {
                        PageItem pageItem = new PageItem();
                        pageItem.Service = localService;
                        pageItem.PriceRegion = localPriceRegion;
                        // A new ID is generated on every load, so the same page gets a different
                        // ID each time the checklist is read.
                        pageItem.ID = Guid.NewGuid();
                        pageItem.Page = pageItemNumber;
                        pageItem.Section = (from el in pageItemLinqItem.Descendants(welderiaXMLNamespace + "section") select el).First().Value;
                        // The URI is derived from the page number and section rather than read
                        // from the XML.
                        pageItem.Uri = this._webContentExplorer.PageUri(pageItem.Page, pageItem.Section);
                        // Empty placeholders; DocData is filled only when the page is run.
                        pageItem.ImageData = new byte[] { };
                        pageItem.DocData = new byte[] { };
                        pageItem.Comment = (from el in pageItemLinqItem.Descendants(welderiaXMLNamespace + "comment") select el).First().Value;
                        // Date, EffectiveDate and ReplacementDate stay as text. Only MailingDate
                        // and FileDate are converted, because ApplySyncRules compares them.
                        pageItem.Date = (from el in pageItemLinqItem.Descendants(welderiaXMLNamespace + "date") select el).First().Value;
                        pageItem.EffectiveDate = (from el in pageItemLinqItem.Descendants(welderiaXMLNamespace + "effectivedate") select el).First().Value;
                        pageItem.Mailing = (from el in pageItemLinqItem.Descendants(welderiaXMLNamespace + "mailing") select el).First().Value;
                        // Converted under the default culture set above; text that cannot be
                        // parsed throws and fails this page.
                        pageItem.MailingDate = Convert.ToDateTime((from el in pageItemLinqItem.Descendants(welderiaXMLNamespace + "mailingdate") select el).First().Value);
                        pageItem.FileDate = Convert.ToDateTime((from el in pageItemLinqItem.Descendants(welderiaXMLNamespace + "filedate") select el).First().Value);
                        pageItem.Title = (from el in pageItemLinqItem.Descendants(welderiaXMLNamespace + "title") select el).First().Value;
                        pageItem.Version = (from el in pageItemLinqItem.Descendants(welderiaXMLNamespace + "version") select el).First().Value;
                        pageItem.ReplacementDate = (from el in pageItemLinqItem.Descendants(welderiaXMLNamespace + "replacementdate") select el).First().Value;

                        _checklistPages.Add(pageItem);
                    }
                    catch (Exception e)
                    {
                        // Names the page number that failed, together with the underlying message.
                        LastError = new Exception(String.Format("Could not form a proper pending page item for {0}.{1}{2}", pageItemNumber, Environment.NewLine, e.Message));
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = ci;      
            }
        }
        /// <summary>
        /// Builds PendingPages on the thread pool. It needs InitializeAsync to have filled
        /// CheckListPages: with an empty list, every saved page fails the lookup and is flagged
        /// DeletedPage.
        /// </summary>
        public async Task LoadAsync()
        {
            if (eState > CheckList.State.Empty) //check if busy...
                return;
            eState = CheckList.State.LoadingPendingItems;
            try
                {
                await TaskEx.Run(() =>
                {
                    // Stamped before the comparison, so the time is recorded even when building
                    // the list fails.
                    DataCore.LastUpdateCheck = DateTime.Now;
                    LoadPendingItems();
                });
                }
            catch (Exception ex)
            {
                // Catches failures outside LoadPendingItems's own catch, such as a null DataCore
                // or an exception from its final Sort.
                LastError = ex;
            }
            finally
            {
                eState = CheckList.State.Empty;
            }
        }
        /// <summary>
        /// Makes three passes: listed empty pages become RefreshPageData, saved pages missing from
        /// the checklist become DeletedPage, and checklist pages become NewPage or a flag from
        /// ApplySyncRules. Each pass skips items the list already Contains, using SyncLogItem's
        /// equality. The list is sorted in finally, even after a failure.
        /// </summary>
        private void LoadPendingItems()
        {
            try
            {
                ci = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = CultureManagement.DefaultCultureInfo;

                _pendingPages = new List<SyncLogItem>();
                LastError = null;

                // Every saved page is loaded at once, so the two later passes compare whole lists
                // in memory.
                List<DocumentItem> savedContentPages = DataCore.Database.Pages();
                List<string> emptyPageNumbers = DataCore.EmptyPagesDocumentBytes();

                foreach (string pageNumber in emptyPageNumbers)
                {
                    // Matches through DocumentItem's equality against a probe that carries only
                    // Number; -1 means no saved page matched, and that number is skipped.
                    var localPageIndex = savedContentPages.IndexOf(new DocumentItem { Number = pageNumber });
                    if (localPageIndex != -1)
                    {
                        DocumentItem localContentPage = savedContentPages[localPageIndex];
                        // Built from the saved page's own values because the page may not be in
                        // the checklist. RunNextPageItemAsync later swaps in the stored PageItem
                        // before downloading.
                        SyncLogItem pendingPage = new SyncLogItem
                        {
                            FileDate = localContentPage.FileDate,
                            Flag = SyncLogItem.SyncLogItemFlag.RefreshPageData,
                            ID = localContentPage.ID,
                            MailingDate = localContentPage.MailingDate,
                            MailingNumber = localContentPage.MailingNumber,
                            PageComment = localContentPage.Comment,
                            PageDate = localContentPage.Date,
                            EffectiveDate = localContentPage.EffectiveDate,
                            PageNumber = localContentPage.Number,
                            PageTitle = localContentPage.Title,
                            ReplacementDate = localContentPage.ReplacementDate,
                            Section = localContentPage.Section,
                            Source = SyncLogItem.SyncLogItemSource.Checklist,
                            SyncDate = DateTime.Now
                        };
                        if (!_pendingPages.Contains(pendingPage))
                        {
                            _pendingPages.Add(pendingPage);
                        }
                    }
                }

                // check for local pages that do not exist in the repository;
                foreach (DocumentItem localContentPage in savedContentPages)
                {
                    try
                    {
                        // Matching trims and upper-cases both numbers; for example " 12a" matches
                        // "12A". Any exception here, such as a null number, skips only that saved
                        // page.
                        if (_checklistPages.FindIndex(page => page.Page.Trim().ToUpper() == localContentPage.Number.Trim().ToUpper()) < 0)
                        {
                            // the specific page that is locally cached, no longer exists in remote folder and should be removed locally
                            SyncLogItem pendingPage = new SyncLogItem
                            {
                                FileDate = localContentPage.FileDate,
                                Flag = SyncLogItem.SyncLogItemFlag.DeletedPage,
                                ID = localContentPage.ID,
                                MailingDate = localContentPage.MailingDate,
                                MailingNumber = localContentPage.MailingNumber,
                                PageComment = localContentPage.Comment,
                                PageDate = localContentPage.Date,
                                EffectiveDate = localContentPage.EffectiveDate,
                                PageNumber = localContentPage.Number,
                                PageTitle = localContentPage.Title,
                                ReplacementDate = localContentPage.ReplacementDate,
                                Section = localContentPage.Section,
                                Source = SyncLogItem.SyncLogItemSource.Checklist,
                                SyncDate = DateTime.Now
                            };
                            if (!_pendingPages.Contains(pendingPage))
                            {
                                _pendingPages.Add(pendingPage);
                            }
                        }
                    }
                    catch
                    { 
                        // just catch problems here..
                    }
                }
                // check for remote pages that are not cached locally and need to be added.
                foreach (PageItem checkListPageItem in _checklistPages)
                {
                    SyncLogItem syncLogChange;

                    // Uses the same trimmed, upper-case matching as the deleted-page pass, so the
                    // two passes agree on which pages match.
                    int localPageIndex = savedContentPages.FindIndex(p => p.Number.Trim().ToUpper() == checkListPageItem.Page.Trim().ToUpper());
                    if (localPageIndex > -1)
                    {
                        DocumentItem localDocumentItem = savedContentPages[localPageIndex];
                        // Empty means the saved copy is current, so no pending item is created for
                        // that page.
                        SyncLogItem.SyncLogItemFlag syncLogFlag = ApplySyncRules(localDocumentItem, checkListPageItem);
                        if (syncLogFlag != SyncLogItem.SyncLogItemFlag.Empty)
                        {
                            // Carries the checklist values and the PageItem so that RunPageAsync
                            // writes the remote data over the saved page.
                            syncLogChange = new SyncLogItem
                            {
                                FileDate = checkListPageItem.FileDate,
                                Flag = syncLogFlag,
                                ID = checkListPageItem.ID,
                                MailingDate = checkListPageItem.MailingDate,
                                MailingNumber = checkListPageItem.Mailing,
                                PageComment = checkListPageItem.Comment,
                                PageDate = checkListPageItem.Date,
                                EffectiveDate = checkListPageItem.EffectiveDate,
                                PageNumber = checkListPageItem.Page,
                                PageTitle = checkListPageItem.Title,
                                ReplacementDate = checkListPageItem.ReplacementDate,
                                Section = checkListPageItem.Section,
                                Source = SyncLogItem.SyncLogItemSource.Checklist,
                                SyncDate = DateTime.Now,
                                PageItem = checkListPageItem
                            };

                            if (!_pendingPages.Contains(syncLogChange))
                            {
                                _pendingPages.Add(syncLogChange);
                            }
                        }
                    }
                    else
                    {
                        // No saved page matched this checklist entry, so it is queued for
                        // insertion.
                        syncLogChange = new SyncLogItem
                        {
                            FileDate = checkListPageItem.FileDate,
                            Flag = SyncLogItem.SyncLogItemFlag.NewPage,
                            ID = checkListPageItem.ID,
                            MailingDate = checkListPageItem.MailingDate,
                            MailingNumber = checkListPageItem.Mailing,
                            PageComment = checkListPageItem.Comment,
                            PageDate = checkListPageItem.Date,
                            EffectiveDate = checkListPageItem.EffectiveDate,
                            PageNumber = checkListPageItem.Page,
                            PageTitle = checkListPageItem.Title,
                            ReplacementDate = checkListPageItem.ReplacementDate,
                            Section = checkListPageItem.Section,
                            Source = SyncLogItem.SyncLogItemSource.Checklist,
                            SyncDate = DateTime.Now,
                            PageItem = checkListPageItem
                        };
                        if (!_pendingPages.Contains(syncLogChange))
                        {
                            _pendingPages.Add(syncLogChange);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends all remaining passes; the items added before it stay in the
                // list.
                LastError = ex;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = ci;
                // List.Sort uses SyncLogItem's default comparer, and RunPageItemsAsync processes
                // the items in the resulting order.
                _pendingPages.Sort();
            }

        }
        /// <summary>
        /// Checks in a fixed order and returns the first rule that matches; dates are compared by
        /// calendar day only. Example: a remote FileDate later on the same day is not newer, but if
        /// the versions differ the result is PageVersionNotEqual. A remote date earlier than the
        /// saved one never triggers an update by itself.
        /// </summary>
        private SyncLogItem.SyncLogItemFlag ApplySyncRules(DocumentItem localDocumentItem, PageItem remotePageItem)
        {
            // first check the file-date against the remote file-date, 
            // if remote file date is later, can get the content
            if (remotePageItem.FileDate.Date > localDocumentItem.FileDate.Date)
            {
                return SyncLogItem.SyncLogItemFlag.FileDateNotEqual;
            }

            // next check the mailing date
            if (remotePageItem.MailingDate.Date > localDocumentItem.MailingDate.Date)
            {
                return SyncLogItem.SyncLogItemFlag.MailingDateNotEqual;
            }

            // last, check version
            if (remotePageItem.Version != localDocumentItem.Version)
            {
                return SyncLogItem.SyncLogItemFlag.PageVersionNotEqual;
            }
            return SyncLogItem.SyncLogItemFlag.Empty;
        }

        /// <summary>
        /// Returns at once if busy. Otherwise it processes PendingPages with a new proxied client,
        /// then clears DataCore.PagesCache. The culture is switched here, before the first await,
        /// and restored in finally.
        /// </summary>
        public async Task RunAsync()
        {
            if (eState > CheckList.State.Empty) //check if busy...
                return;
            eState = CheckList.State.RunningUpdate;
            try
            {
                ci = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = CultureManagement.DefaultCultureInfo;
                _webClient = new WebClient();
                _webClient.Proxy = this._proxy;
                // Counted per run, so the final message reports only this run's failures.
                _errorCount = 0;
                await RunPageItemsAsync();
                // Reached only when the loop finishes without throwing; on an exception the cache
                // is left alone but eState is still reset.
                DataCore.PagesCache.Clear();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = ci;
                eState = CheckList.State.Empty;   //we are done, but may not be happy...
            }
        }

        /// <summary>
        /// Processes pending items one at a time by index and raises a progress event for each. At
        /// the end it raises either an aborted or a completed event. Cancellation is checked only
        /// between pages.
        /// </summary>
        private async Task RunPageItemsAsync()
        {
            this.CancellationTokenSource = new CancellationTokenSource();
            int counter = 0;
            int poolSize;
            // Every count band sets the same poolSize of 1.
            if (this._pendingPages.Count > 500)
            {
                poolSize = 1;
            }
            else if (this._pendingPages.Count > 300)
            {
                poolSize = 1;
            }
            else if (this._pendingPages.Count > 200)
            {
                poolSize = 1;
            }
            else if (this._pendingPages.Count > 100)
            {
                poolSize = 1;
            }
            else
            {
                poolSize = 1;
            }
            for (int i = 0; i < this._pendingPages.Count; i++)
            {
                // One-based position reported to listeners; for example, the third item reports
                // Counter 3.
                counter = i + 1;
                SyncLogItem curSyncLogItem = this._pendingPages[i];

                // Checked after counter is updated, so cancelling at index 4 makes the aborted
                // event report Counter 5, although only four items ran.
                if (this.CancellationTokenSource.IsCancellationRequested)
                    break;
                bool actionComplete;
                try
                {
                    
                    // Stamped before each page, so it holds the start time of the latest attempt.
                    DataCore.LastUpdate = DateTime.Now;
                    try
                    {
                        // Any exception is turned into a failed page, so the loop carries on to
                        // the next item.
                        actionComplete = await RunNextPageItemAsync(curSyncLogItem);
                    }
                    catch
                    {
                        actionComplete = false;
                    }

                    if (!actionComplete)
                    {
                        _errorCount++;
                        // An error event is raised only when the item carries an UpdateException.
                        // A false result without one, such as a null item or an empty page number,
                        // is counted but not reported.
                        if (curSyncLogItem.UpdateException != null)
                        {
                            DocumentServices.RaiseOnPriceUpdateProgress(new PriceUpdateProgressEventArgs
                            {
                                MachineName = Common.Helpers.NetworkBrowser.FullComputerName(),
                                OrderNumber = DataCore.OrderNum.ToString(),
                                PageSection = curSyncLogItem.Section,
                                PageComment = curSyncLogItem.PageComment,
                                PageDate = curSyncLogItem.PageDate,
                                PageTitle = curSyncLogItem.PageTitle,
                                PageReplacementDate = curSyncLogItem.ReplacementDate,
                                PageNumber = curSyncLogItem.PageNumber,
                                EffectiveDate = curSyncLogItem.EffectiveDate,
                                Count = _pendingPages.Count,
                                Counter = counter,
                                Completed = false,
                                Error = curSyncLogItem.UpdateException,
                                Message = curSyncLogItem.UpdateExceptionDescription
                            });
                        }
                    }
                    else
                    {
                        // not a problem but still need to raise an event to let listeners know something happened
                        // don't report details on every page, only use the poolsize to determine when to report..
                        int mod = i % poolSize;
                        // With poolSize 1, i % poolSize is 0 for every i, so each successful page
                        // raises a progress event.
                        if (mod == 0)
                        {
                            DocumentServices.RaiseOnPriceUpdateProgress(new PriceUpdateProgressEventArgs
                            {
                                MachineName = Common.Helpers.NetworkBrowser.FullComputerName(),
                                OrderNumber = DataCore.OrderNum.ToString(),
                                PageSection = curSyncLogItem.Section,
                                PageComment = curSyncLogItem.PageComment,
                                PageDate = curSyncLogItem.PageDate,
                                PageTitle = curSyncLogItem.PageTitle,
                                PageReplacementDate = curSyncLogItem.ReplacementDate,
                                PageNumber = curSyncLogItem.PageNumber,
                                EffectiveDate = curSyncLogItem.EffectiveDate,
                                Count = _pendingPages.Count,
                                Counter = counter,
                                Completed = false
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures in building or raising the events themselves. The error is
                    // reported without page details.
                    _errorCount++;
                    DocumentServices.RaiseOnPriceUpdateProgress(new PriceUpdateProgressEventArgs
                    {
                        MachineName = Common.Helpers.NetworkBrowser.FullComputerName(),
                        OrderNumber = DataCore.OrderNum.ToString(),
                        Count = _pendingPages.Count,
                        Counter = (i + 1),
                        Error = ex,
                        Completed = false
                    });
                }
            } //end of For
            if (this.CancellationTokenSource.IsCancellationRequested)
            {
                // Reports how far the loop got and the error count; Completed stays false.
                DocumentServices.RaiseOnPriceUpdateAborted(new PriceUpdateProgressEventArgs
                {
                    MachineName = Common.Helpers.NetworkBrowser.FullComputerName(),
                    OrderNumber = DataCore.OrderNum.ToString(),
                    Count = _pendingPages.Count,
                    Counter = counter,
                    Message = string.Format("Price update aborted.  {0} errors encountered.", _errorCount),
                    Completed = false
                });
            }
            else
            {
                // Counter is set to the full count even when some pages failed; the failures show
                // only in the error count within Message.
                DocumentServices.RaiseOnPriceUpdateCompleted(new PriceUpdateProgressEventArgs
                {
                    MachineName = Common.Helpers.NetworkBrowser.FullComputerName(),
                    OrderNumber = DataCore.OrderNum.ToString(),
                    Count = _pendingPages.Count,
                    Counter = _pendingPages.Count,
                    Completed = true,
                    Message = string.Format("Price update completed.  {0} errors encountered.", _errorCount)
                });
            }
        }
        /// <summary>
        /// Runs one pending item as a run does, downloading through the given client; the local
        /// subscription manager hands its items here.
        /// </summary>
        public Task<bool> RunPageItemAsync(SyncLogItem pendingSyncLogItem, WebClient webClient)
        {
            // The supplied client replaces the shared field and stays for later calls. There is no
            // busy guard here, unlike the run methods.
            _webClient = webClient;
            return RunNextPageItemAsync(pendingSyncLogItem);
        }

        /// <summary>
        /// Returns false without an exception for a null item or an empty page number, and true for
        /// an Empty flag. Deleted pages are handled here; every other flag downloads the page bytes
        /// and hands the item to RunPageAsync. Any exception is stored in UpdateException and the
        /// result is false.
        /// </summary>
        private async Task<bool> RunNextPageItemAsync(SyncLogItem pendingSyncLogItem)
        {
            try
            {
                // if the page-number is empty, there's something wrong with that row. don't process.
                if (pendingSyncLogItem == null)
                    return false;
                // Only an exact empty string is rejected; a whitespace-only number passes this
                // check.
                if (pendingSyncLogItem.PageNumber == String.Empty)
                    return false;

                if (pendingSyncLogItem.Flag == SyncLogItem.SyncLogItemFlag.Empty)
                    return true; // nothing to do..

                if (pendingSyncLogItem.Flag == SyncLogItem.SyncLogItemFlag.DeletedPage)
                {
                    // Remove this page from the local database..
                    PageItem localPageItem;
                    PageItem localArchivePageItem;

                    localPageItem = DataCore.Database.GetPageItem(pendingSyncLogItem.PageNumber);
                    localArchivePageItem = DataCore.Database.GetArchivePageItem(pendingSyncLogItem.PageNumber);

                    // The saved page is archived only when an archive entry exists and the saved
                    // copy has a later FileDate. For example, a saved FileDate of 5 March against
                    // an archived 1 March is archived before deletion.
                    if ( (localArchivePageItem != null) && (localPageItem.FileDate > localArchivePageItem.FileDate))
                    {
                        DataCore.Database.InsertArchivePageItem(localPageItem);
                    }

                    // The page and its keywords are removed together, so no keywords are left
                    // pointing at a missing page.
                    DataCore.Database.DeletePage(pendingSyncLogItem.PageNumber);
                    DataCore.Database.DeleteKeywords(pendingSyncLogItem.PageNumber);
                    return true;
                }

                // When the pending item is a 'remove from local' and 'add from remote' setting
                // Use the existing page to collect any missing elements needed to write the new page
                if (pendingSyncLogItem.Flag == SyncLogItem.SyncLogItemFlag.RefreshPageData)
                {
                    // The stored PageItem replaces the item's PageItem; its Uri and DocData are
                    // overwritten below before it is written back.
                    PageItem existingPage = DataCore.Database.GetPageItem(pendingSyncLogItem.PageNumber);
                    if (existingPage != null)
                    {
                        pendingSyncLogItem.PageItem = existingPage;
                    }
                    else
                    {
                        // this is something like a result of a delete operation that didn't fully commit
                        return true;
                    }
                }
                // Recomputed from the item's number and section, so even a stored PageItem is
                // fetched from the current location.
                pendingSyncLogItem.PageItem.Uri = this._webContentExplorer.PageUri(pendingSyncLogItem.PageNumber, pendingSyncLogItem.Section);
                _webClient.Headers.Add("user-agent", "welderia");
                // DownloadData is synchronous and blocks the calling thread until the bytes
                // arrive.
                byte[] serializedPageContent = _webClient.DownloadData(pendingSyncLogItem.PageItem.Uri);
                // An empty response is treated as a failure: the WebException is caught below and
                // stored on the item.
                if (serializedPageContent.Length == 0)
                {
                    throw new WebException("Remote document does not have any data in it.");
                }
                pendingSyncLogItem.PageItem.DocData = serializedPageContent;
                // RunPageAsync finishes before the finally block clears DocData, so the bytes are
                // available both for the insert or update and for keyword extraction.
                return await RunPageAsync(pendingSyncLogItem);
            }
            catch (WebException wex)
            {
                // Stored so that RunPageItemsAsync can report the error with this page's details.
                pendingSyncLogItem.UpdateException = wex;
                return false;
            }
            catch (Exception ex)
            {
                pendingSyncLogItem.UpdateException = ex;
                return false;
            }
            finally
            {
                // make sure we clean up any memory...
                if (pendingSyncLogItem != null && pendingSyncLogItem.PageItem != null)
                    pendingSyncLogItem.PageItem.DocData = new byte[] { };
            }
        }

        /// <summary>
        /// Writes one downloaded page to the database on the thread pool and rebuilds its keywords.
        /// Returns true only when both steps succeed; any exception is stored in UpdateException
        /// and the result is false.
        /// </summary>
        private async Task<bool> RunPageAsync(SyncLogItem pendingSyncLogItem)
        {
            // update the database with new information
            return await TaskEx.Run(() => 
            {
                try
                {
                    // Debugging always fails the page, with the page number in the message.
                    if (pendingSyncLogItem.Flag == SyncLogItem.SyncLogItemFlag.Debugging)
                    {
                        // Throws deliberately so that the outer catch records it as this page's
                        // failure.
                        throw new Exception(string.Format("Debugging. Page {0}",pendingSyncLogItem.PageNumber));
                    }
                    if (pendingSyncLogItem.Flag == SyncLogItem.SyncLogItemFlag.NewPage)
                    {
                        // add this new page to the database..
                        bool success;
                        // NewPage items go straight to insertion; the other update flags take the
                        // archive-and-update path below.
                        success = DataCore.Database.InsertPageItem(pendingSyncLogItem.PageItem, pendingSyncLogItem.PageItem.DocData);
                        if (!success)
                        {
                            throw new Exception(string.Format(Utils.GetResourceString(152), pendingSyncLogItem.PageNumber));
                        }
                    }
                    else
                    {
                        PageItem existingPageItem = DataCore.Database.GetPageItem(pendingSyncLogItem.PageNumber);
                        if (existingPageItem != null)
                        {
                            // Guid.Empty means there is no archive row for this page and mailing,
                            // so the current copy is archived before being overwritten.
                            Guid pageArchiveEid = DataCore.Database.GetArchivePageMailingPageID(existingPageItem.Page,
                                                                                                existingPageItem.Mailing);
                            if (pageArchiveEid == Guid.Empty)
                            {
                                try
                                {
                                    if (!DataCore.Database.InsertArchivePageItem(existingPageItem))
                                    {
                                        // Sets UpdateException without throwing, so the update
                                        // goes on; if the later steps succeed, the page still
                                        // returns true.
                                        pendingSyncLogItem.UpdateException = new Exception(string.Format(Utils.GetResourceString(284), pendingSyncLogItem.PageNumber));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Joins the expanded exception messages, one per line, after
                                    // the archive message.
                                    var m = new List<string>();
                                    Utils.ExpandExceptionMsg(ref m, ex);
                                    var tm = "";
                                    foreach (var em in m)
                                    {
                                        tm = tm + em + Environment.NewLine;
                                    }
                                    pendingSyncLogItem.UpdateException = new Exception(string.Format(Utils.GetResourceString(284), pendingSyncLogItem.PageNumber) + Environment.NewLine + tm);
                                }
                            }
                        }

                        // save a version of this page to the database
                        if (!DataCore.Database.UpdatePageItem(pendingSyncLogItem.PageItem))
                        {
                            // A failed update stops this page before its keywords are touched.
                            throw new Exception(string.Format(Utils.GetResourceString(152), pendingSyncLogItem.PageNumber));
                        }
                    }
                    // now get the page keywords..
                    try
                    {
                        //always delete keywords beforehand	
                        DataCore.Database.DeleteKeywords(pendingSyncLogItem.PageItem.Page);
                        // DocData is opened in memory as a read-only package; bytes that are not a
                        // valid package throw and are wrapped below.
                        using (var pageByteStream = new MemoryStream(pendingSyncLogItem.PageItem.DocData))
                        {
                            using (var xpsPackage = System.IO.Packaging.Package.Open(pageByteStream, FileMode.Open, FileAccess.Read))
                            {
                                List<obdaLor.Model.Documents.xpsPage.xpsPagePhrase> pageKeywords = obdaLor.Model.Documents.Extensions.FixedPagePhrases(xpsPackage, pendingSyncLogItem.PageNumber);

                                foreach (obdaLor.Model.Documents.xpsPage.xpsPagePhrase pageKeyword in pageKeywords)
                                {
                                    // Each phrase is trimmed and inserted under the pending item's
                                    // page number; duplicate phrases are not filtered out.
                                    DataCore.Database.InsertKeyword(pendingSyncLogItem.PageNumber, pageKeyword.Content.Trim());
                                }
                            }
                        }

                        // Success is reported only after the keywords have been stored.
                        return true;
                    }
                    catch (Exception ex)
                    {
                        var m = new List<string>();
                        Utils.ExpandExceptionMsg(ref m, ex);
                        var tm = "";
                        foreach (var em in m)
                        {
                            tm = tm + em + Environment.NewLine;
                        }

                        // Wraps the keyword failure with the page number and every nested message,
                        // and the outer catch stores it on the item.
                        throw new Exception(string.Format(Utils.GetResourceString(474), pendingSyncLogItem.PageNumber) + Environment.NewLine + tm);
                    }
                }
                catch (Exception ex)
                {
                    pendingSyncLogItem.UpdateException = ex;
                    return false;
                }

            });
        }

        /// <summary>
        /// Downloads one page's bytes through whichever client was set last and throws WebException
        /// on an empty response. Unlike RunNextPageItemAsync, it lets all exceptions reach the
        /// caller.
        /// </summary>
        public byte[] PendingPagePackageBytes(string section, string page)
        {
            Uri pageUri = _webContentExplorer.PageUri(page, section);
            byte[] pageContent = _webClient.DownloadData(pageUri);
            if (pageContent.Length == 0)
            {
                throw new WebException("Remote document does not have any data in it.");
            }
            return pageContent;
        }
    }
}
