/*
 * Downloads a checklist XML document from an address built by a RemoteFileManager, then reads its
 * header values and builds one PageItem per page element. Load only starts the download.
 * ChecklistDownloadCompleted turns a transport, empty-content or parse failure into LastError. On
 * success it calls LoadPages, which raises OnLoading, fills the header properties, has
 * GeneratePages build the list, and raises OnLoaded in its finally block. Every path through the
 * completion handler ends by raising OnLoaded. Callers should therefore check LastError in their
 * OnLoaded handler to tell success from failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess;

namespace obdaLor.Model
{
    public class CheckList
    {
        public delegate void LoadingEventHandler();

        public delegate void LoadedEventHandler();

        public event LoadingEventHandler OnLoading;

        private void RaiseOnLoading()
        {
            // Copying the delegate first keeps a handler unsubscribing between the null check and
            // the call from causing a null invocation.
            var handler = OnLoading;
            if (handler != null)
            {
                handler();
            }
        }

        public event LoadedEventHandler OnLoaded;

        private void RaiseOnLoaded()
        {
            var handler = OnLoaded;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Returns the list reference itself. Load and GeneratePages replace the list rather than
        /// change it, so a reference taken earlier keeps its old contents.
        /// </summary>
        public List<PageItem> Pages
        {
            get { return _pages; }
        }

        public string Version { get; set; }

        public DateTime Date { get; set; }

        public string Author { get; set; }

        public Service eService { get; set; }

        public PriceRegion eRegion { get; set; }

        public Language eLanguage { get; set; }

        public Guid Id { get; set; }

        public Int32 Documents { get; set; }

        /// <summary>
        /// Null after Load starts. It is set to an exception for a failed download, empty content,
        /// unreadable XML or a bad header or page.
        /// </summary>
        public System.Exception LastError;

        public Uri Uri;

        /// <summary>
        /// Built for one service and region. It supplies both the checklist address and each page's
        /// address.
        /// </summary>
        private RemoteFileManager.RemoteFileManager _remoteFileManager;

        public WebProxy Proxy { get; set; }

        private XDocument _xDocument;
        private List<PageItem> _pages = new List<PageItem>();
        private XNamespace welderiaXMLNamespace = "http://www.welderia.com/welderia";

        private CultureInfo ci;

        /// <summary>
        /// The service and region go only to the file manager. The eService and eRegion properties
        /// stay at their defaults until the document header is parsed.
        /// </summary>
        public CheckList(Service service, PriceRegion priceRegion)
        {
            _remoteFileManager = new RemoteFileManager.RemoteFileManager(service, priceRegion);
            Uri = new Uri(_remoteFileManager.ChecklistUriString);
        }

        /// <summary>
        /// Returns at once; the download runs asynchronously. Pages is replaced with an empty list
        /// and the last error cleared first, so Pages stays empty until parsing succeeds.
        /// </summary>
        public void Load()
        {
            _pages = new List<PageItem>();
            LastError = null;
            var client = new WebClient();
            client.Proxy = Proxy;
            // The handler is attached before the download starts so the completion cannot be
            // missed.
            client.DownloadStringCompleted += ChecklistDownloadCompleted;
            client.DownloadStringAsync(Uri);
        }

        private void ChecklistDownloadCompleted(Object sender, DownloadStringCompletedEventArgs e)
        {
            TextReader reader = null;
            try
            {
                if (e.Error != null)
                {
                    LastError = new Exception(string.Format("Checklist {0} was not downloaded.{1}{2}", Uri.AbsoluteUri, Environment.NewLine, e.Error.Message));
                    RaiseOnLoaded();
                    return;
                }
                // An empty body is treated like a failed download, so no XML parse is attempted.
                if (e.Result == null || e.Result == string.Empty)
                {
                    LastError = new Exception(string.Format("Checklist {0} was not downloaded. No result returned or content was empty.", Uri.AbsoluteUri));
                    RaiseOnLoaded();
                    return;
                }
                try
                {
                    reader = new StringReader(e.Result);
                    _xDocument = XDocument.Load(reader);
                }
                catch (Exception ex)
                {
                    LastError = new Exception(string.Format("Checklist {0} was downloaded but contents could not be read.{1}{2}", Uri.AbsoluteUri, Environment.NewLine, ex.Message));
                    RaiseOnLoaded();
                    return;
                }
                // Not followed by RaiseOnLoaded, because LoadPages raises it itself in its finally
                // block.
                LoadPages();
            }
            catch (Exception ex)
            {
                // Reached only by exceptions escaping LoadPages outside its own try, such as one
                // thrown by an OnLoading handler.
                LastError = ex;
                RaiseOnLoaded();
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        private void LoadPages()
        {
            // OnLoading is raised only after the XML has parsed, just before the values are read.
            RaiseOnLoading();
            ci = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = Common.CultureManagement.DefaultCultureInfo;
            try
            {
                Version = (string)_xDocument.Root.Descendants(welderiaXMLNamespace + "Version").Select(el => el).First();
                // This Convert.ToDateTime overload uses the current culture, which is the default
                // culture at this point.
                Date = Convert.ToDateTime((string)_xDocument.Root.Descendants(welderiaXMLNamespace + "Date").Select(el => el).First());
                Author = (string)_xDocument.Root.Descendants(welderiaXMLNamespace + "Author").Select(el => el).First();
                // Enum.Parse is case-sensitive here, so the text must match a member name exactly;
                // otherwise ArgumentException ends up in LastError.
                eService = (Service)Enum.Parse(typeof(Service), (string)_xDocument.Root.Descendants(welderiaXMLNamespace + "Service").Select(el => el).First());
                eRegion = (PriceRegion)Enum.Parse(typeof(PriceRegion), (string)_xDocument.Root.Descendants(welderiaXMLNamespace + "Region").Select(el => el).First());
                eLanguage = (Language)Enum.Parse(typeof(Language), (string)_xDocument.Root.Descendants(welderiaXMLNamespace + "Language").Select(el => el).First());
                Id = new Guid((string)_xDocument.Root.Descendants(welderiaXMLNamespace + "Id").Select(el => el).First());
                Documents = Convert.ToInt32((string)_xDocument.Root.Descendants(welderiaXMLNamespace + "Documents").Select(el => el).First());
                GeneratePages(_xDocument);
            }
            catch (Exception ex)
            {
                // Header properties assigned before the failing one keep their new values, while
                // Pages stays as the empty list set by Load.
                LastError = ex;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = ci;
                // Raised on success and failure alike.
                RaiseOnLoaded();
            }
        }

        private void GeneratePages(XDocument xDocument)
        {
            // Saves and restores the culture itself, so parsing page dates does not depend on
            // being called from LoadPages.
            var previousCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = Common.CultureManagement.DefaultCultureInfo;
            try
            {
                // These come from the document header just parsed, not from the constructor
                // arguments.
                var serv = eService;
                var region = eRegion;

                var pageList = new List<PageItem>();
                var pages = xDocument.Root.Descendants(welderiaXMLNamespace + "page").Select(e => e);
                foreach (var page in pages)
                {
                    // Read outside the inner try, so a page without a number attribute throws
                    // unwrapped, without the page-specific message.
                    var strpage = page.Attribute("number").Value;
                    try
                    {
                        var pageItem = new PageItem();
                        pageItem.Service = serv;
                        pageItem.PriceRegion = region;
                        // A new random ID is made on every load, so the same page gets a different
                        // ID each time.
                        pageItem.ID = Guid.NewGuid();
                        pageItem.Page = strpage;
                        pageItem.Section = (string)page.Descendants(welderiaXMLNamespace + "section").Select(el => el).First();
                        pageItem.Uri = _remoteFileManager.PageUri(pageItem.Page, pageItem.Section);
                        // Image and document data start empty; nothing in this class fills them.
                        pageItem.ImageData = new byte[0];
                        pageItem.DocData = new byte[0];
                        pageItem.Comment = (string)page.Descendants(welderiaXMLNamespace + "comment").Select(el => el).First();
                        pageItem.Date = (string)page.Descendants(welderiaXMLNamespace + "date").Select(el => el).First();
                        pageItem.EffectiveDate = "";
                        pageItem.Mailing = (string)page.Descendants(welderiaXMLNamespace + "mailing").Select(el => el).First();
                        pageItem.MailingDate = Convert.ToDateTime((string)page.Descendants(welderiaXMLNamespace + "mailingdate").Select(el => el).First());
                        pageItem.FileDate = Convert.ToDateTime((string)page.Descendants(welderiaXMLNamespace + "filedate").Select(el => el).First());
                        pageItem.Title = (string)page.Descendants(welderiaXMLNamespace + "title").Select(el => el).First();
                        pageItem.Version = (string)page.Descendants(welderiaXMLNamespace + "version").Select(el => el).First();
                        pageItem.ReplacementDate = (string)page.Descendants(welderiaXMLNamespace + "replacementdate").Select(el => el).First();
                        pageList.Add(pageItem);
                    }
                    catch (Exception ex)
                    {
                        // One malformed page stops the whole list. For page "12" the message
                        // begins "Could not form a proper pending page item for 12." and is
                        // followed by the original error text.
                        throw new Exception(string.Format("Could not form a proper pending page item for {0}.{1}{2}", strpage, Environment.NewLine, ex.Message));
                    }
                }
                // Assigned only after every page succeeded, so Pages is never left partly filled.
                _pages = pageList;
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previousCulture;
            }
        }
    }
}
