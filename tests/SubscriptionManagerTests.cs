/*
 * Drives the subscription models and the loader against the web service and the local check list
 * server. Each test gets a fresh license GUID, so the paid orders it adds are its own, and uses as
 * its drive a single-letter folder at the file system root that did not yet exist, deleted
 * afterwards. The models work on background workers and report through events. The tests block on
 * one reset event between steps, and poll for progress counters and log entries that can arrive
 * after the end event.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using obdaLor.Model;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess;
using obdaLor.Model.welderiaWCFService;
using obdaLor.Model.welderiaWCFService.Client;
using welderiaWebService;
using Xunit;

namespace tests
{
    /// <summary>
    /// The local subscription manager's models, against the web-service stand-in and the test's
    /// own check list server.
    /// </summary>
    [Collection("host")]
    public class SubscriptionManagerTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();
        private readonly WebServer _web = new WebServer();
        private readonly string _license = Guid.NewGuid().ToString();
        /// <summary>
        /// Tries /z, /y and so on down to /q and takes the first that does not exist; First throws
        /// if all ten exist.
        /// </summary>
        private readonly string _drive = "/" + "zyxwvutsrq".First(c => !Directory.Exists("/" + c));

        public SubscriptionManagerTests()
        {
            Helpers.RalbevikWebAddress = _web.Address;
        }

        public void Dispose()
        {
            _standIn.Dispose();
            _web.Dispose();
            if (Directory.Exists(_drive)) Directory.Delete(_drive, true);
        }

        /// <summary>
        /// An order under this test's license.
        /// </summary>
        private ServiceOrder Order(int number)
        {
            return StandIn.Order(_license, number);
        }

        /// <summary>
        /// Publishes a check list of the given pages, all in section A with the one date, and for
        /// each page a package whose text is "Valve" followed by the page number.
        /// </summary>
        private void ServePages(DateTime date, params string[] pages)
        {
            _web.Put(Feeds.ChecklistPath(Service.Redbook, PriceRegion.Ont), Feeds.Checklist(Service.Redbook, PriceRegion.Ont,
                pages.Select(p => Feeds.Page(p, "A", "Page " + p, "M1", date, date)).ToArray()));
            foreach (string page in pages)
                _web.Files[Feeds.PagePath(Service.Redbook, PriceRegion.Ont, "A", page)] = Feeds.PagePackage("Valve " + page);
        }

        /// <summary>
        /// All end events set this same event, so it is reset after each wait to ready it for the
        /// next step, which means steps must run one at a time.
        /// </summary>
        private static void Wait(ManualResetEventSlim done)
        {
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "timed out");
            done.Reset();
        }

        /// <summary>
        /// Whether the model's log in the data core's database holds the entry, read through a
        /// data core of its own: the model adds to its list in memory on the worker's thread.
        /// </summary>
        private bool Logged(string description)
        {
            return SpinWait.SpinUntil(() =>
            {
                var log = new DataCore(_drive, Service.Redbook, PriceRegion.Ont, Language.English, false);
                log.CloseConnections();
                return log.EventLogItems.Any(entry => entry.Description == description);
            }, TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void OrderIsActivatedCheckedUpdatedAndAborted()
        {
            WebService.AddPaidOrder(Order(601));
            // The model starts from the order info the web service returns for order 601.
            var model = new SubscriptionModel(_license, "", Service.Redbook, PriceRegion.Ont, welderiaWCFServiceClient.OrderInfo(_license, 601));
            var done = new ManualResetEventSlim();
            object activation = null;
            model.OnEndActivation += e => { activation = e.Result; done.Set(); };
            model.OnEndLoadChecklist += e => done.Set();
            model.OnEndRunUpdate += e => done.Set();
            var progress = new ConcurrentQueue<int>();
            model.OnProgressRunUpdate += e => progress.Enqueue(e.Counter);

            model.Activate(_drive, "MID-9");
            Wait(done);
            // Activation succeeds, records the machine ID on the order, and creates the database
            // under the drive's welderia/Redbook/Ont folder.
            Assert.Equal(true, activation);
            Assert.Equal("MID-9", welderiaWCFServiceClient.OrderInfo(_license, 601).sMachineID);
            Assert.True(File.Exists(Path.Combine(_drive, "welderia", "Redbook", "Ont", "Database", "system.sdf")));

            // A stored page that the check list no longer holds, with an older copy in the archive:
            // the run archives it before it deletes it, as the service's run does.
            DataCore core = model.ServiceDatabase.Database;
            core.Database.InsertPageItem(DataAccessTests.Page("050", "A", "Gone", "M9", new DateTime(2010, 2, 19)));
            core.Database.InsertArchivePageItem(DataAccessTests.Page("050", "A", "Gone", "M8", new DateTime(2010, 1, 19)));
            // Pages 100, 200 and 300 are new; together with 050, which the feed lacks, they make
            // four pending items.
            ServePages(new DateTime(2011, 1, 19), "100", "200", "300");
            model.UpdateCheck();
            Wait(done);
            Assert.Equal(new[] { "050", "100", "200", "300" }, model.PendingUpdateItems.Select(i => i.PageNumber).OrderBy(p => p));

            model.RunUpdate();
            Wait(done);
            // Progress events can arrive after the end event and in any order, so the test polls
            // for all four and sorts the counters.
            SpinWait.SpinUntil(() => progress.Count == 4, TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { 1, 2, 3, 4 }, progress.OrderBy(c => c));
            // 050 is gone from the pages, leaving the three downloaded ones.
            Assert.Equal(3, core.Database.Pages().Count);
            // The archive now holds 050 with mailing M9, the copy that had been stored.
            Assert.NotEqual(Guid.Empty, core.Database.GetArchivePageMailingPageID("050", "M9"));
            // The downloaded package text is searchable, and the lower-case query still finds it.
            Assert.Equal("200", core.Find("valve 200").Single().Page.Trim());
            Assert.True(Logged("Update completed."));

            // A second check and run report each page once.
            ServePages(new DateTime(2011, 2, 19), "100", "200", "300");
            model.UpdateCheck();
            Wait(done);
            // February dates differ from the stored January ones, so each of the three pages is
            // pending once.
            Assert.Equal(3, model.PendingUpdateItems.Count);
            // Counters from the first run are drained so the second run's counters are checked
            // alone.
            while (progress.TryDequeue(out _)) { }
            model.RunUpdate();
            Wait(done);
            SpinWait.SpinUntil(() => progress.Count >= 3, TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { 1, 2, 3 }, progress.OrderBy(c => c));

            ServePages(new DateTime(2011, 3, 19), "100", "200", "300");
            model.UpdateCheck();
            Wait(done);
            model.RunUpdate();
            // Cancelling right after the run starts stops it part way; the end event still fires,
            // the abort is logged, and fewer than three pages carry March dates.
            model.Sync.UpdateBackgroundWorker.CancelAsync();
            Wait(done);
            Assert.True(Logged("Running update was aborted by user."));
            Assert.True(core.Database.Pages().Count(p => p.FileDate.Month == 3) < 3);
        }

        [Fact]
        public void ProfileOfADataCoreAndLoaderFindings()
        {
            using (var drive = new Drive())
            {
                // The root's own disk gives its type, not the mounted drive's disk listed after it.
                Assert.Equal(DriveMetrics.DriveTypeID.SCSI, DriveMetrics.GetDriveDescription(new DriveInfo("/")).DriveTypeID);
                var core = new DataCore(drive.Path, Service.Goldbook, PriceRegion.Fpq, Language.French, false);
                core.License = _license;
                core.OrderNum = 602;
                core.MaxUsers = 4;
                core.OrderStartDate = DateTime.Today.AddDays(-1);
                core.OrderExpiryDate = DateTime.Today.AddDays(9);
                // The subscription data is built on the same core, so the profile reads the values
                // set on it above.
                var data = new ModelServiceSubscriptionData(_license, drive.Path + @"\welderia", Service.Goldbook, PriceRegion.Fpq, core);
                var profile = data.GetEmbeddedDatabaseProfile();
                Assert.Equal(_license, profile.License);
                Assert.Equal(602, profile.OrderNumber);
                Assert.Equal(4, profile.MaxUsers);
                Assert.Equal("Goldbook", profile.Service);
                // A license value such as this one comes back as an empty string in the profile.
                core.License = "not a licence";
                Assert.Equal(string.Empty, data.GetEmbeddedDatabaseProfile().License);
                core.License = _license;
                // The core's connections are closed before the loader reads the same drive.
                core.CloseConnections();

                var loader = new SubscriptionModelLoader();
                var found = new ConcurrentQueue<SubscriptionModelLoader.LoadingEventArgs>();
                loader.OnLoading += e => found.Enqueue(e);
                WebService.AddPaidOrder(Order(603));
                // License is static on the loader, and the inactive order 603 is found under it.
                SubscriptionModelLoader.License = _license;
                var done = new ManualResetEventSlim();
                loader.OnEndLoading += e => done.Set();
                loader.Load();
                Wait(done);
                // The inactive-subscriptions event can follow the end event, so the test polls for
                // it.
                SpinWait.SpinUntil(() => found.Any(e => e.Flag == SubscriptionModelLoader.LoadFlag.LoadingInactiveSubscriptions), TimeSpan.FromSeconds(10));
                // The local event without an alert carries the model read from the drive: order
                // 602, Goldbook, French.
                SubscriptionModel local = found.Single(e => e.Flag == SubscriptionModelLoader.LoadFlag.LoadingLocalSubscriptions && e.Alert == null).Subscription;
                Assert.Equal(602, local.ServiceDatabase.Database.OrderNum);
                Assert.Equal(Service.Goldbook, local.eService);
                Assert.Equal(Language.French, local.eLanguage);
                Assert.Equal(603, found.Single(e => e.Flag == SubscriptionModelLoader.LoadFlag.LoadingInactiveSubscriptions).Subscription.OrderNumber);
                local.ServiceDatabase.Database.CloseConnections();

                // LoadLocalAsync reads the drive again on its own and yields the one local model.
                SubscriptionModel again = loader.LoadLocalAsync(CancellationToken.None).Result.Single();
                Assert.Equal(602, again.ServiceDatabase.Database.OrderNum);
                again.ServiceDatabase.Database.CloseConnections();
                // With a token already cancelled, the result is null rather than an empty list.
                Assert.Null(loader.LoadLocalAsync(new CancellationToken(true)).Result);
            }
        }
    }
}
