/*
 * Runs the hosted document service and its notification endpoint over TCP, then checks reading
 * calls, user logins, notice publishing and a full price update through real clients.
 * DocumentHosts starts both hosts once per test class. Each test instance adds DataCores to the
 * static DocumentDataCores list and hooks the static DocumentServices events into its own _events
 * queue; Dispose undoes both so the next test starts empty. Subscriber and NextEvent turn
 * callbacks and events into short strings such as "progress 1/5". Each waits up to 60 seconds, so
 * assertions read the strings in arrival order.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess;
using obdaLor.Model.HostService;
using obdaLor.Models;
using Xunit;

namespace tests
{
    /// <summary>
    /// The document and notification endpoints, open while one test class runs.
    /// </summary>
    public sealed class DocumentHosts : IDisposable
    {
        /// <summary>
        /// Created once per test class through IClassFixture, so both hosts stay open across that
        /// class's tests; the document host is started before the callback host, and Dispose shuts
        /// it down first as well.
        /// </summary>
        public DocumentHosts()
        {
            HostServiceFactory.StartHost();
            HostServiceCallbackFactory.StartHost();
        }

        public void Dispose()
        {
            HostServiceFactory.ShutDownHost();
            HostServiceCallbackFactory.ShutDownHost();
        }
    }

    /// <summary>
    /// A notification subscriber that keeps what it is told.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Subscriber : IDocumentServicesNotificationsSubscriberContract
    {
        /// <summary>
        /// Filled from WCF callback threads: the CallbackBehavior above lets callbacks run
        /// concurrently and off any synchronization context, and BlockingCollection keeps adds and
        /// takes thread-safe.
        /// </summary>
        public readonly BlockingCollection<string> Notices = new BlockingCollection<string>();

        public string Next()
        {
            string notice;
            // Waits at most 60 seconds for a notice and fails the test when none comes, instead of
            // blocking forever.
            Assert.True(Notices.TryTake(out notice, TimeSpan.FromSeconds(60)), "no notice arrived");
            return notice;
        }

        /// <summary>
        /// The first notice that starts with the text, passing over others.
        /// </summary>
        public string WaitFor(string start)
        {
            string notice;
            // Discards notices that do not match, so a stray ping or device notice cannot upset
            // the order a test expects; each pass still has Next's 60-second limit.
            do { notice = Next(); } while (!notice.StartsWith(start));
            return notice;
        }

        public void ConnectionPing(string machineName, DateTime time) { Notices.Add("ping " + machineName); }
        /// <summary>
        /// Each callback is reduced to a keyword and the values tests compare; here the error
        /// message is appended only when an error is passed, e.g. order 7, ID X and success give
        /// "registered 7 X True".
        /// </summary>
        public void MachineIDRegistered(string machineName, string orderNumber, string machineID, bool result, Exception error) { Notices.Add("registered " + orderNumber + " " + machineID + " " + result + (error == null ? "" : " " + error.Message)); }
        public void DataCoreInstalled(string machineName, string rootPath, string orderNumber, bool result, Exception error) { Notices.Add("installed " + orderNumber + " " + result); }
        public void CheckedPriceUpdateAvailable(string machineName, string orderNumber, string mailingNumber, string mailingDate, int documentCount, Exception error) { Notices.Add("checked " + orderNumber + " " + documentCount); }
        public void PriceUpdateProgress(string machineName, string orderNumber, int counter, int count, string page, string message, Exception error) { Notices.Add("progress " + orderNumber + " " + counter + "/" + count); }
        public void PriceUpdateAborted(string machineName, string orderNumber, int counter, int count, string message) { Notices.Add("aborted " + orderNumber); }
        public void PriceUpdateCompleted(string machineName, string orderNumber, int counter, int count, string message) { Notices.Add("completed " + orderNumber + " " + counter + "/" + count); }
        public void AttachedDevicesChanged() { Notices.Add("devices"); }
        public void EndpointShutdown(string endpointName, Uri endpointUri) { Notices.Add("shutdown " + endpointName); }
        public void RemoteConnectionsTestCompleted(string machineName, bool passed, string exceptionMessage) { Notices.Add("connections " + passed); }
        public void OnServiceOrderRefreshed(string machineName, string orderNumber) { Notices.Add("refreshed " + orderNumber); }
        public void WindowsServiceUpgradeAvailable(string machineName, string version, string path) { Notices.Add("upgrade " + version); }
        /// <summary>
        /// UserLogin(1, 1, 7, "ann", ...) yields "login 7 ann", the string the notice test expects;
        /// the service and region numbers are dropped.
        /// </summary>
        public void UserLogin(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time) { Notices.Add("login " + orderNumber + " " + userName); }
        public void UserLogout(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time) { Notices.Add("logout " + orderNumber + " " + userName); }
    }

    [Collection("host")]
    public class DocumentServiceTests : IClassFixture<DocumentHosts>, IDisposable
    {
        /// <summary>
        /// Resolved once for all tests; every client and notification connection here targets this
        /// machine name.
        /// </summary>
        internal static readonly string Machine = Helpers.NetworkBrowser.LocalHostServiceMachineName();
        /// <summary>
        /// The two mailing dates are a month apart, and February is the later one, so it sorts
        /// first in mailing lists.
        /// </summary>
        private static readonly DateTime January = new DateTime(2011, 1, 19);
        private static readonly DateTime February = new DateTime(2011, 2, 19);
        /// <summary>
        /// Each test instance gets its own temporary folder for DataCore roots and its own local
        /// web server, and Dispose disposes both.
        /// </summary>
        private readonly TempFolder _root = new TempFolder();
        private readonly WebServer _web = new WebServer();
        /// <summary>
        /// Receives formatted DocumentServices event strings. The events are static, so handlers
        /// must be detached in Dispose, or a finished test instance would keep collecting events
        /// from later tests.
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();

        public DocumentServiceTests()
        {
            // Points the service at this instance's web server, so checklist and page downloads in
            // the price update test come from _web.
            Helpers.RalbevikWebAddress = _web.Address;
            DocumentServices.OnCheckedPriceUpdateAvailable += Checked;
            DocumentServices.OnPriceUpdateProgress += Progress;
            DocumentServices.OnPriceUpdateCompleted += Completed;
            DocumentServices.OnPriceUpdateAborted += Aborted;
        }

        public void Dispose()
        {
            DocumentServices.OnCheckedPriceUpdateAvailable -= Checked;
            DocumentServices.OnPriceUpdateProgress -= Progress;
            DocumentServices.OnPriceUpdateCompleted -= Completed;
            DocumentServices.OnPriceUpdateAborted -= Aborted;
            // Closes and removes every core that LoadCore registered and clears the checklists, so
            // nothing from one test is seen by the next.
            foreach (DataCore core in DocumentDataCores.DataCores) core.CloseConnections();
            DocumentDataCores.DataCores.Clear();
            DocumentDataCores.CheckLists.Clear();
            _web.Dispose();
            _root.Dispose();
        }

        /// <summary>
        /// Error messages are appended only when present, so a clean check reads just "checked 5".
        /// </summary>
        private void Checked(CheckedPriceUpdateAvailableEventArgs e) { _events.Add("checked " + e.DocumentCount + (e.Error == null ? "" : " " + e.Error.Message)); }
        private void Progress(PriceUpdateProgressEventArgs e) { _events.Add("progress " + e.Counter + "/" + e.Count + (e.Error == null ? "" : " " + e.Error.Message)); }
        /// <summary>
        /// e.Completed prints True or False, so a finished run starts with "completed True" and a
        /// cancelled one with "aborted False".
        /// </summary>
        private void Completed(PriceUpdateProgressEventArgs e) { _events.Add("completed " + e.Completed + " " + e.Message); }
        private void Aborted(PriceUpdateProgressEventArgs e) { _events.Add("aborted " + e.Completed + " " + e.Counter + "/" + e.Count); }

        private string NextEvent()
        {
            string next;
            Assert.True(_events.TryTake(out next, TimeSpan.FromSeconds(60)), "no event arrived");
            return next;
        }

        /// <summary>
        /// Creates a DataCore for the Ont region in English under root and adds it to the static
        /// DocumentDataCores.DataCores list, where the service calls made by order number find it.
        /// Callers must clear that list afterwards, as Dispose and ManagerTests do.
        /// </summary>
        internal static DataCore LoadCore(string root, Service service, int orderNum, int maxUsers)
        {
            var core = new DataCore(root, service, PriceRegion.Ont, Language.English, true);
            core.OrderNum = orderNum;
            core.MaxUsers = maxUsers;
            DocumentDataCores.DataCores.Add(core);
            return core;
        }

        internal static IDocumentServicesContract Client()
        {
            // Opens a TCP client to the document service on the local machine, at the port the
            // endpoint class defines; tests release it with DocumentDataCores.DisconnectClient.
            return HostServiceFactory.TcpDocumentServiceClient(Machine, welderiaEndpoint.WindowsServiceDocumentServicesPort);
        }

        [Fact]
        public void ReadingOperationsAnswerWhatWasStored()
        {
            // Order 101 holds two current pages, an archived copy of page 512 under mailing M0
            // dated a year before January, and a keyword for page 512.
            DataCore core = LoadCore(_root.Path, Service.EPIS, 101, 2);
            core.Database.InsertPageItem(DataAccessTests.Page("512", "Pumps", "Water pumps", "M1", January));
            core.Database.InsertPageItem(DataAccessTests.Page("612", "Valves", "Ball valves", "M2", February));
            var archived = DataAccessTests.Page("512", "Pumps", "Old pumps", "M0", January.AddYears(-1));
            archived.DocData = new byte[] { 5 };
            core.Database.InsertArchivePageItem(archived);
            core.Database.InsertKeyword("512", "Pump");

            IDocumentServicesContract client = Client();
            Assert.True(client.PingHost());
            Assert.Equal(new[] { "Pumps", "Valves" }, client.Sections(101));
            Assert.Equal("06", client.SectionIDs(101)["Valves"]);
            Assert.Equal("Water pumps", client.SectionPages(101, "Pumps").Single().Value);
            Assert.Equal("Pumps", client.PageSection(101, "512"));
            Assert.Equal(new[] { "Ball valves" }, client.SectionSubjectList(101, "Valves"));
            Assert.Equal(new[] { "612" }, client.SectionSubjectPageList(101, "Valves", "Ball valves").Select(p => p.Trim()));
            // Index letters come from the current subjects Water pumps and Ball valves; the
            // archived subject Old pumps adds no O.
            Assert.Equal(new[] { "B", "W" }, client.Index(101));
            Assert.Equal(new[] { "Water pumps" }, client.IndexSubjectList(101, "W"));
            Assert.Equal(new byte[] { 1, 2, 3 }, client.PackageRawBytes(101, "612"));
            // Current and archived data are kept apart: page 612 returns the bytes stored with it,
            // while page 512 under mailing M0 returns the single byte 5 set on the archived item.
            Assert.Equal(new byte[] { 5 }, client.ArchivePackageRawBytes(101, "512", "M0"));
            Assert.Equal("512", client.Find(101, "pump").Single().Page.Trim());
            // Mailings are listed newest first: M2 (February), then M1 (January), then M0 from the
            // year before.
            Assert.Equal(new[] { "M2", "M1", "M0" }, client.MailingList(101).Select(m => m.Number));
            // The stored page number 612 is expected back padded to four digits, as 0612.
            Assert.Equal("0612", client.MailingItems(101, "M2").Single().PageNumber);
            Assert.Equal(2, client.PageCount(101));
            Assert.Equal(2, client.MaxUsers(101));
            Assert.NotEmpty(client.Drives());
            // A client built with port 0 must still reach the host, and it is disconnected like
            // any other client.
            IDocumentServicesContract portless = HostServiceFactory.TcpDocumentServiceClient(Machine, 0);
            Assert.True(portless.PingHost());
            DocumentDataCores.DisconnectClient(portless);

            // Subscriptions are expected only after LoadSubscriptions. The unknown order 999 is
            // expected to give a non-null contract and no sections rather than an error.
            client.LoadSubscriptions();
            Assert.Equal(101, client.Subscriptions().Single().OrderNumber);
            Assert.Equal(2, client.SubscriptionContract(101).PageCount);
            Assert.NotNull(client.SubscriptionContract(999));
            Assert.Empty(client.Sections(999));
            DocumentDataCores.DisconnectClient(client);
        }

        [Fact]
        public void LoginsStopAtMaxUsers()
        {
            // MaxUsers is 2. Ann and bob get GUID session tokens, and the third login, by cy, is
            // refused with an empty string. After ann logs out with her token, cy's login
            // succeeds.
            LoadCore(_root.Path, Service.Redbook, 102, 2);
            IDocumentServicesContract client = Client();
            string ann = client.LoginUser(102, "ann", "pc1");
            Assert.True(Guid.TryParse(ann, out _));
            Assert.True(client.PingUser("pc1", "ann", 102, ann));
            Assert.True(Guid.TryParse(client.LoginUser(102, "bob", "pc2"), out _));
            Assert.Equal(2, client.UserCount(102));
            Assert.Equal(string.Empty, client.LoginUser(102, "cy", "pc3"));
            Assert.True(client.IsUserLoggedIn(102, ann, "ann", "pc1"));
            Assert.True(client.LogoutUser(102, ann, "ann", "pc1"));
            // User list entries are formatted as name @ machine.
            Assert.Equal(new[] { "bob @ pc2" }, client.UserList(102));
            Assert.True(Guid.TryParse(client.LoginUser(102, "cy", "pc3"), out _));
            DocumentDataCores.DisconnectClient(client);
        }

        [Fact]
        public void SubscriberReceivesPublishedNotices()
        {
            // Discards new factory instances and forces a collection, waiting for pending
            // finalizers, so whatever those finalizers do has run before the host is pinged; the
            // host must still answer.
            DropFactories();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            IDocumentServicesContract client = Client();
            Assert.True(client.PingHost());
            DocumentDataCores.DisconnectClient(client);
            var subscriber = new Subscriber();
            var notifications = new TcpNotificationClient(new InstanceContext(subscriber), Machine);
            notifications.Subscribe();
            // The subscriber is expected to receive notices even though each one is published
            // through a separate new service instance.
            new DocumentServicesNotificationsService().PublishConnectionPing("host-a", DateTime.Now);
            Assert.Equal("ping host-a", subscriber.Next());
            new DocumentServicesNotificationsService().PublishUserLogin(1, 1, 7, "ann", "pc1", DateTime.Now);
            Assert.Equal("login 7 ann", subscriber.Next());
            notifications.Unsubscribe();
            notifications.Abort();

            // Counts ping handlers before a second subscriber joins. Subscribing must add exactly
            // one handler, and aborting that client without unsubscribing must remove it within 30
            // seconds.
            int handlers = PingHandlers();
            var dropped = new TcpNotificationClient(new InstanceContext(new Subscriber()), Machine);
            dropped.Subscribe();
            Assert.Equal(handlers + 1, PingHandlers());
            dropped.Abort();
            Assert.True(SpinWait.SpinUntil(() => PingHandlers() == handlers, TimeSpan.FromSeconds(30)));

            // Built with the callback binding against port 9599 on this machine, where Subscribe
            // is expected to throw.
            var unreachable = new TcpNotificationClient(new InstanceContext(subscriber), HostServiceCallbackFactory.NetTcpDocumentServiceBinding,
                new EndpointAddress(HostServiceCallbackFactory.NetTcpServiceAddress(Machine, 9599)));
            Assert.ThrowsAny<Exception>(() => unreachable.Subscribe());
        }

        private static void DropFactories()
        {
            new HostServiceFactory();
            new HostServiceCallbackFactory();
        }

        private static int PingHandlers()
        {
            // Reads the private static OnConnectionPing delegate by reflection; a null field means
            // no subscribers and gives 0, otherwise the length of the invocation list is the
            // handler count.
            var handler = (Delegate)typeof(DocumentServicesNotificationsService).GetField("OnConnectionPing",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            return handler == null ? 0 : handler.GetInvocationList().Length;
        }

        [Fact]
        public void PriceUpdateIsCheckedRunAndCancelled()
        {
            // Order 103 starts with page 100 in section A. The served checklist lists pages 201 to
            // 204 under mailing M2. Each page's package has a first phrase split as Val|ve 20n|
            // and a second phrase, 12.
            DataCore core = LoadCore(_root.Path, Service.EPIS, 103, 1);
            core.Database.InsertPageItem(DataAccessTests.Page("100", "A", "Gone", "M1", January));
            var pages = Enumerable.Range(1, 4).Select(i => (200 + i).ToString()).ToArray();
            _web.Put(Feeds.ChecklistPath(Service.EPIS, PriceRegion.Ont), Feeds.Checklist(Service.EPIS, PriceRegion.Ont,
                pages.Select(p => Feeds.Page(p, "A", "Page " + p, "M2", February, February)).ToArray()));
            foreach (string page in pages)
                _web.Files[Feeds.PagePath(Service.EPIS, PriceRegion.Ont, "A", page)] = Feeds.PagePackage("Val|ve " + page + "|", "12");

            IDocumentServicesContract client = Client();
            client.RequestCheckUpdate(103, Machine);
            // The check reports 5: the four listed pages plus page 100, which the checklist omits.
            // The run removes page 100, leaving section A with only pages 201 to 204.
            Assert.Equal("checked 5", NextEvent());
            Assert.Equal(5, client.ChecklistPages(103).Count);
            // Only the length is compared, against a newly built package for page 201.
            Assert.Equal(Feeds.PagePackage("Val|ve 201|", "12").Length, client.ChecklistPendingPagePackage(103, "A", "201").Length);

            // The run must raise one progress event per checklist entry, from 1/5 to 5/5, followed
            // by a completion.
            client.RequestRunUpdate(103, Machine);
            for (int i = 1; i <= 5; i++)
                Assert.Equal("progress " + i + "/5", NextEvent());
            Assert.StartsWith("completed True", NextEvent());
            Assert.Equal(new[] { "201", "202", "203", "204" }, client.SectionPageList(103, "A").Select(p => p.Trim()).OrderBy(p => p));
            // The split glyphs Val and ve 203 are expected to be found as the phrase valve 203,
            // while the second phrase, 12, is expected to match nothing.
            Assert.Equal("203", client.Find(103, "valve 203").Single().Page.Trim());
            Assert.Empty(client.Find(103, "12"));

            // In the second round, every page is replaced by a one-phrase Hose package listed
            // under the later mailing M3, so four pages are checked.
            foreach (string page in pages)
                _web.Files[Feeds.PagePath(Service.EPIS, PriceRegion.Ont, "A", page)] = Feeds.PagePackage("Hose " + page);
            _web.Put(Feeds.ChecklistPath(Service.EPIS, PriceRegion.Ont), Feeds.Checklist(Service.EPIS, PriceRegion.Ont,
                pages.Select(p => Feeds.Page(p, "A", "Page " + p, "M3", February.AddMonths(1), February.AddMonths(1))).ToArray()));
            // Cancels during the first progress event; the abort then reports counter 2 of 4 and
            // not completed, and only one page carries the Hose text afterwards.
            DocumentServices.OnPriceUpdateProgress += CancelOnFirstPage;
            try
            {
                client.RequestCheckUpdate(103, Machine);
                Assert.Equal("checked 4", NextEvent());
                client.RequestRunUpdate(103, Machine);
                Assert.Equal("progress 1/4", NextEvent());
                Assert.Equal("aborted False 2/4", NextEvent());
            }
            finally
            {
                // Detached in finally, so a failed assertion cannot leave the cancel handler on
                // the static event.
                DocumentServices.OnPriceUpdateProgress -= CancelOnFirstPage;
            }
            Assert.Single(client.Find(103, "hose"));
            DocumentDataCores.DisconnectClient(client);
        }

        private void CancelOnFirstPage(PriceUpdateProgressEventArgs e)
        {
            // Runs inside the progress event, so the cancel request reaches the service while page
            // 1 is being reported.
            IDocumentServicesContract client = Client();
            client.RequestCancelUpdate(103, Machine);
            DocumentDataCores.DisconnectClient(client);
        }
    }
}
