/*
 * Downloads a remote XML alert feed and keeps only the alerts whose service and region attributes
 * match this collection's settings, turning each into an Alert item sorted newest first. LoadAsync
 * clears the collection, switches the thread culture to the default culture while reading dates,
 * and restores it in its finally block. If the connection fails, a single generated "Internet
 * Connection Failed" alert is added instead. Any other failure leaves the collection empty.
 * LastPost reads the newest date after sorting.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;

namespace obdaLor.Model
{
    public class Alerts : ExObservableCollection<Alert>
    {
        /// <summary>
        /// The same feed address is used for every service and region; filtering happens after
        /// download.
        /// </summary>
        private Uri uri;
        private XDocument _xDocument;
        private XNamespace welderiaXMLNamespace = "http://www.welderia.com/welderia";
        /// <summary>
        /// Holds the caller's culture between the switch in LoadAsync and its restore.
        /// </summary>
        private CultureInfo ci;

        /// <summary>
        /// Service of Alerts to collect.
        /// </summary>
        public Service eService { get; set; }

        /// <summary>
        /// Region of Alerts to collect.
        /// </summary>
        public PriceRegion eRegion { get; set; }

        public Language eLanguage { get; set; }

        /// <summary>
        /// Handed to the WebClient as is; the two-argument constructor passes null, which makes
        /// WebClient use no proxy.
        /// </summary>
        public WebProxy Proxy { get; set; }

        /// <summary>
        /// Reading this reorders the collection, since it relies on Sort rearranging the items so
        /// that index 0 holds the newest PubDate.
        /// </summary>
        public DateTime LastPost
        {
            get
            {
                // If no alerts exist, get out
                if (Count == 0)
                {
                    return DateTime.MinValue;
                }
                // Otherwise, sort the alerts and get the newest PubDate from one of the elements
                this.Sort(element => element.PubDate, ListSortDirection.Descending);
                return this[0].PubDate;
            }
        }

        /// <summary>
        /// Constructs a reference to an XML document containing priser Alerts.
        /// </summary>
        public Alerts(Service service, PriceRegion priceRegion, WebProxy proxy)
            : base()
        {
            uri = new Uri(Helpers.RalbevikWebAddress + @"/feeds/welderia/alerts/alerts.xml");
            eService = service;
            eRegion = priceRegion;
            Proxy = proxy;
        }

        /// <summary>
        /// Constructs a reference to an XML document containing priser Alerts.
        /// </summary>
        public Alerts(Service service, PriceRegion priceRegion)
            : this(service, priceRegion, null) { }

        /// <summary>
        /// Gets an XML document representing the Alerts from a remote host.
        /// </summary>
        public async Task LoadAsync()
        {
            // Clearing first keeps a reload from appending duplicates of earlier alerts.
            this.Clear();
            var client = new WebClient();
            client.Proxy = this.Proxy;
            Stream stream = null;
            // Dates in the feed are parsed and formatted under the default culture, so the
            // caller's culture is saved here and put back in the finally block.
            ci = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureManagement.DefaultCultureInfo;
            try
            {
                try
                {
                    stream = await client.OpenReadTaskAsync(uri);
                    _xDocument = XDocument.Load(stream);
                }
                catch (WebException ex)
                {
                    // The generated alert is dated now, so it sorts to the top; its heading uses
                    // the long date pattern of the default culture.
                    this.Add(new Alert
                    {
                        eService = this.eService,
                        eRegion = this.eRegion,
                        PubDate = DateTime.Now,
                        Heading = DateTime.Now.ToString("D") + " - " + "Internet Connection Failed",
                        Title = "Internet Connection Failed",
                        Description = "Could not connect to the internet. Web services and price updates are not available. " + ex.Message +"."
                    });
                    // Returning here still runs the finally block, which restores the culture and
                    // sorts.
                    return;
                }

                // The "g" format gives the enum member's name, lowercased for comparison; a member
                // named Foo becomes "foo". Attribute values must match exactly, because the
                // comparison is case-sensitive.
                var strService = Enum.Format(typeof(Service), this.eService, "g").ToLower();
                var strRegion = Enum.Format(typeof(PriceRegion), this.eRegion, "g").ToLower();

                // An alert element with no service or region attribute throws while being
                // enumerated; the outer catch then discards every alert.
                var alerts = _xDocument.Root.Descendants(welderiaXMLNamespace + "alert").Where(
                    eAlert =>
                    eAlert.Attribute("service").Value == strService &&
                    eAlert.Attribute("region").Value == strRegion);
                foreach (var alert in alerts)
                {
                    var pubdate = Convert.ToDateTime(alert.Attribute("pubdate").Value, Common.CultureManagement.DefaultCultureInfo);
                    // The string cast takes the element's text. First throws if an alert has no
                    // title, which empties the whole list.
                    var title = (string)alert.Descendants(welderiaXMLNamespace + "title").Select(el => el).First();
                    var description = (string)alert.Descendants(welderiaXMLNamespace + "description").Select(el => el).First();
                    var heading = string.Format("{0} - {1}", pubdate.ToString("D"), title);

                    this.Add(new Alert
                    {
                        eService = this.eService,
                        eRegion = this.eRegion,
                        Title = title,
                        Description = description,
                        PubDate = pubdate,
                        Heading = heading
                    });
                }
            }
            catch
            {
                // Alerts added before the failure are dropped too, and no error alert is added
                // here.
                this.Clear();
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
                Thread.CurrentThread.CurrentCulture = ci;
                // Now sort the alert list by PubDate
                this.Sort(element => element.PubDate, ListSortDirection.Descending);
            }
        }
    }
}
