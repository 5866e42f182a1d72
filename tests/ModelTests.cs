/*
 * Tests the check lists, alerts, stored data core sources and subscription rules against a local
 * web server that serves whatever feeds a test puts on it. CheckListTests builds a fresh temporary
 * folder and web server for each test and points the shared Helpers.RalbevikWebAddress at that
 * server, so the model's downloads go to it. ModelRuleTests needs no server. The check list tests
 * store pages in a data core, publish a check list that differs from them, and read back which
 * pages the model flags and why. The rule tests round-trip serialized sources and derive
 * subscription validity from dates and order status.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using obdaLor.Model;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess;
using obdaLor.Model.HostService;
using obdaLor.Model.welderiaWCFService;
using obdaLor.Models;
using Xunit;
using SyncLogItemFlag = obdaLor.Model.DataAccess.SqlCeData.Database.SyncLog.SyncLogItem.SyncLogItemFlag;

namespace tests
{
    /// <summary>
    /// Shares the "host" collection, so these tests run one after another with the other tests of
    /// that collection that rewrite the same static web address.
    /// </summary>
    [Collection("host")]
    public class CheckListTests : IDisposable
    {
        private readonly TempFolder _root = new TempFolder();
        private readonly WebServer _web = new WebServer();
        /// <summary>
        /// Two fixed dates one month apart; a page whose feed date moves from January to February
        /// counts as changed.
        /// </summary>
        private static readonly DateTime January = new DateTime(2011, 1, 19);
        private static readonly DateTime February = new DateTime(2011, 2, 19);

        public CheckListTests()
        {
            // xUnit builds a new instance for each test, so the static address points at this
            // test's own server before the test body runs.
            Helpers.RalbevikWebAddress = _web.Address;
        }

        public void Dispose()
        {
            _web.Dispose();
            _root.Dispose();
        }

        [Fact]
        public async Task ServerCheckListFindsNewChangedDeletedAndEmptyPages()
        {
            // Pages 100, 200 and 300 are stored with January dates and mailing M1, and page 500 is
            // stored with empty document data.
            var core = new DataCore(_root.Path, Service.Redbook, PriceRegion.Ont, Language.English, false);
            foreach (string number in new[] { "100", "200", "300" })
                core.Database.InsertPageItem(DataAccessTests.Page(number, "A", "Page " + number, "M1", January));
            var empty = DataAccessTests.Page("500", "A", "Page 500", "M1", January);
            empty.DocData = new byte[0];
            core.Database.InsertPageItem(empty);
            // Compared with the store: 100 is absent from the feed, 200 has a new mailing and
            // date, 300 matches, 400 is new, and 500 matches but its stored data is empty.
            _web.Put(Feeds.ChecklistPath(Service.Redbook, PriceRegion.Ont), Feeds.Checklist(Service.Redbook, PriceRegion.Ont,
                Feeds.Page("200", "A", "Page 200", "M2", February, February),
                Feeds.Page("300", "A", "Page 300", "M1", January, January),
                Feeds.Page("400", "A", "Page 400", "M2", February, February),
                Feeds.Page("500", "A", "Page 500", "M1", January, January)));

            var checkList = new obdaLor.Model.HostService.CheckList(Service.Redbook, PriceRegion.Ont, core);
            Assert.True(await checkList.InitializeAsync());
            // CheckListPages counts the four pages of the feed, not the stored ones.
            Assert.Equal(4, checkList.CheckListPages.Count);
            await checkList.LoadAsync();

            Assert.Null(checkList.LastError);
            // Page numbers are trimmed so the keys match the plain strings asserted below.
            var flags = checkList.PendingPages.ToDictionary(p => p.PageNumber.Trim(), p => p.Flag);
            // Four pending entries, because page 300 is the same in the feed and in the store and
            // produces none.
            Assert.Equal(4, flags.Count);
            Assert.Equal(SyncLogItemFlag.DeletedPage, flags["100"]);
            Assert.Equal(SyncLogItemFlag.FileDateNotEqual, flags["200"]);
            Assert.Equal(SyncLogItemFlag.NewPage, flags["400"]);
            // Page 500 has the same dates and mailing, but with no stored data it is flagged for
            // its data to be fetched again.
            Assert.Equal(SyncLogItemFlag.RefreshPageData, flags["500"]);

            // No feed was put for Goldbook, so the download fails and InitializeAsync returns
            // false with the message below.
            var missing = new obdaLor.Model.HostService.CheckList(Service.Goldbook, PriceRegion.Ont, core);
            Assert.False(await missing.InitializeAsync());
            Assert.Contains("was not downloaded", missing.LastError.Message);

            // A page element without a section makes the whole initialization fail, and the error
            // names that page's number.
            _web.Put(Feeds.ChecklistPath(Service.Redbook, PriceRegion.Ont), Feeds.Checklist(Service.Redbook, PriceRegion.Ont,
                Feeds.Page("300", "A", "Page 300", "M1", January, January),
                "<page number=\"600\"><title>no section</title></page>"));
            Assert.False(await checkList.InitializeAsync());
            Assert.Contains("600", checkList.LastError.Message);
        }

        [Fact]
        public void ClientCheckListReadsPagesAndRejectsABadPage()
        {
            _web.Put(Feeds.ChecklistPath(Service.Goldbook, PriceRegion.Fpq), Feeds.Checklist(Service.Goldbook, PriceRegion.Fpq,
                Feeds.Page("100", "A", "Page 100", "M1", January, January),
                Feeds.Page("200", "B", "Page 200", "M1", January, January)));
            // The client-side check list reports the end of loading through its OnLoaded event.
            var checkList = new obdaLor.Model.CheckList(Service.Goldbook, PriceRegion.Fpq);
            Load(checkList);
            Assert.Null(checkList.LastError);
            Assert.Equal(PriceRegion.Fpq, checkList.eRegion);
            Assert.Equal(new[] { "100", "200" }, checkList.Pages.Select(p => p.Page));
            // A page's Uri is the server address joined with the page path built from service,
            // region, section B and number 200.
            Assert.Equal(new Uri(_web.Address + Feeds.PagePath(Service.Goldbook, PriceRegion.Fpq, "B", "200")), checkList.Pages[1].Uri);

            _web.Put(Feeds.ChecklistPath(Service.Goldbook, PriceRegion.Fpq), Feeds.Checklist(Service.Goldbook, PriceRegion.Fpq,
                Feeds.Page("100", "A", "Page 100", "M1", January, January),
                "<page number=\"200\"><title>no section</title></page>"));
            // One bad page discards the whole list: LastError names page 200 and Pages is empty
            // rather than holding page 100.
            Load(checkList);
            Assert.Contains("200", checkList.LastError.Message);
            Assert.Empty(checkList.Pages);

            _web.Put(Feeds.ChecklistPath(Service.Goldbook, PriceRegion.Fpq), Feeds.Checklist(Service.Goldbook, PriceRegion.Fpq,
                Feeds.Page("100", "A", "Page 100", "M1", January, January)));
            // A good feed loaded into the same object clears the earlier error.
            Load(checkList);
            Assert.Null(checkList.LastError);
        }

        /// <summary>
        /// Runs Load and blocks until OnLoaded fires, failing the test after 30 seconds. The
        /// handler is attached before Load so an event raised at once is not missed, and detached
        /// afterwards so repeated calls on the same list do not pile up handlers.
        /// </summary>
        private static void Load(obdaLor.Model.CheckList checkList)
        {
            var loaded = new ManualResetEventSlim();
            obdaLor.Model.CheckList.LoadedEventHandler handler = () => loaded.Set();
            checkList.OnLoaded += handler;
            checkList.Load();
            Assert.True(loaded.Wait(TimeSpan.FromSeconds(30)));
            checkList.OnLoaded -= handler;
        }

        [Fact]
        public async Task AlertsKeepTheirServiceAndRegionNewestFirst()
        {
            // The feed mixes services and dates out of order; only the two redbook alerts for ont
            // belong to this model.
            _web.Put("/feeds/welderia/alerts/alerts.xml",
                "<alerts xmlns=\"http://www.welderia.com/welderia\">"
                + "<alert service=\"redbook\" region=\"ont\" pubdate=\"01/19/2011\"><title>Old</title><description>d</description></alert>"
                + "<alert service=\"goldbook\" region=\"ont\" pubdate=\"03/19/2011\"><title>Other</title><description>d</description></alert>"
                + "<alert service=\"redbook\" region=\"ont\" pubdate=\"02/19/2011\"><title>New</title><description>d</description></alert>"
                + "</alerts>");
            var alerts = new Alerts(Service.Redbook, PriceRegion.Ont);
            await alerts.LoadAsync();
            // The goldbook alert is left out and the rest are sorted by pubdate, February before
            // January.
            Assert.Equal(new[] { "New", "Old" }, alerts.Select(a => a.Title));
            // LastPost is the newest kept pubdate, 02/19/2011, not the later goldbook one from
            // March.
            Assert.Equal(February, alerts.LastPost);

            // A path the server does not hold makes the download fail; the model then holds one
            // alert carrying the failure title instead of throwing.
            Helpers.RalbevikWebAddress = _web.Address + "/missing";
            var failed = new Alerts(Service.Redbook, PriceRegion.Ont);
            await failed.LoadAsync();
            Assert.Equal("Internet Connection Failed", failed.Single().Title);
        }
    }

    public class ModelRuleTests
    {
        [Fact]
        public void DataCoreSourcesRoundTripAndStopAtABadEntry()
        {
            // DataCoreSources stores each source as one line of a StringCollection.
            var sources = new DataCoreSources();
            sources.Add(new DataCoreSource { eService = Service.Goldbook, ePriceRegion = PriceRegion.Fpq, eLanguage = Language.French,
                MachineName = "HOST", DeviceID = "DEV", DriveLetter = "D:", RootPath = @"D:\welderia", OrderNum = 5 });
            StringCollection stored = sources.Serialize();
            // Fields are written in this order, joined by semicolons, with service, region and
            // language as their numeric enum values.
            Assert.Equal("2;3;2;HOST;DEV;D:;D:\\welderia;5", stored[0]);

            // Parsing through the constructor restores a source that Equals the original.
            var parsed = new DataCoreSources(stored);
            Assert.Equal(Language.French, parsed[0].eLanguage);
            Assert.Equal(5, parsed[0].OrderNum);
            Assert.True(parsed[0].Equals(sources[0]));

            // The second stored line has an order number that is not numeric.
            stored.Add("1;1;1;HOST;DEV;C:;C:\\welderia;not a number");
            var bad = new DataCoreSources();
            // Deserialize throws on the bad line but keeps what it parsed before it, so one source
            // remains.
            Assert.Throws<FormatException>(() => bad.Deserialize(stored));
            Assert.Single(bad);
        }

        [Fact]
        public void SubscriptionStatesFollowDatesAndOrderStatus()
        {
            // Each helper call adds a subscription and reads it back from the collection. With no
            // order status, validity follows the start and expiry dates against now.
            var subscriptions = new welderiaSubscriptions(new welderiaEndpoint("remote-host"));
            welderiaSubscription valid = Subscription(subscriptions, 1, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), null);
            welderiaSubscription expired = Subscription(subscriptions, 2, DateTime.Now.AddDays(-2), DateTime.Now.AddDays(-1), null);
            welderiaSubscription early = Subscription(subscriptions, 3, DateTime.Now.AddDays(1), DateTime.Now.AddDays(2), null);
            // These three share a start and expiry of now and differ only in order status, which
            // the test expects to set their validity and message.
            welderiaSubscription active = Subscription(subscriptions, 4, DateTime.Now, DateTime.Now, (int)WinSub.Status.Active);
            welderiaSubscription suspended = Subscription(subscriptions, 5, DateTime.Now, DateTime.Now, (int)WinSub.Status.welderiaSuspended);
            welderiaSubscription stopped = Subscription(subscriptions, 6, DateTime.Now, DateTime.Now, (int)WinSub.Status.Stopped);

            // Messages come from numbered resource strings: an expired or early order sets
            // Message, while a suspended or stopped one sets StatusMessage.
            Assert.True(valid.IsOrderValid);
            Assert.Equal(Utils.GetResourceString(35), valid.StatusMessage);
            Assert.False(expired.IsOrderValid);
            Assert.Equal(Utils.GetResourceString(385), expired.Message);
            Assert.False(early.IsOrderValid);
            Assert.Equal(Utils.GetResourceString(384), early.Message);
            Assert.True(active.IsOrderValid);
            Assert.False(suspended.IsOrderValid);
            Assert.Equal(Utils.GetResourceString(191), suspended.StatusMessage);
            Assert.False(stopped.IsOrderValid);
            Assert.Equal(Utils.GetResourceString(120), stopped.StatusMessage);
            // Six distinct order numbers give six entries.
            Assert.Equal(6, subscriptions.Count);
        }

        /// <summary>
        /// Builds a subscription, attaching a ServiceOrder only when a status is given, and returns
        /// the collection's item found by order number rather than the object built here.
        /// </summary>
        private static welderiaSubscription Subscription(welderiaSubscriptions subscriptions, int order, DateTime start, DateTime expiry, int? status)
        {
            var sub = new welderiaSubscription
            {
                OrderNumber = order,
                StartDate = start,
                ExpiryDate = expiry,
                MaxUsers = 1,
                ServiceOrder = status.HasValue ? new ServiceOrder { iNumber = order, iStatus = status.Value } : null
            };
            subscriptions.RefreshSubscriptionViewModel(sub);
            return subscriptions.FindSubscription(order);
        }
    }
}
