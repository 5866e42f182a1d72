/*
 * Runs the data layer against real database files in a fresh temporary folder. xUnit makes a new
 * instance for each test and disposes it afterward, so every test starts empty. DataCore builds
 * its files under welderia/EPIS/Ont/Database on construction. The tests insert pages, archive
 * entries, keywords, settings and log items, then read them back through DataCore queries. Opening
 * a second DataCore on the same folder shows that what was written reached the files.
 */
using System;
using System.IO;
using System.Linq;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess;
using obdaLor.Model.DataAccess.SqlCeData;
using Xunit;

namespace tests
{
    public class DataAccessTests : IDisposable
    {
        private readonly TempFolder _root = new TempFolder();

        public void Dispose()
        {
            _root.Dispose();
        }

        /// <summary>
        /// Every call gets a new ID, so several rows can share a page number. FileDate follows the
        /// mailing date, and the DocData bytes let later checks compare document content.
        /// </summary>
        internal static PageItem Page(string number, string section, string title, string mailing, DateTime mailingDate)
        {
            return new PageItem
            {
                ID = Guid.NewGuid(),
                Page = number,
                Section = section,
                Title = title,
                Mailing = mailing,
                MailingDate = mailingDate,
                FileDate = mailingDate,
                Date = "Jan 19, 2011",
                EffectiveDate = "",
                ReplacementDate = "",
                Comment = "",
                Version = "1.00",
                DocData = new byte[] { 1, 2, 3 }
            };
        }

        [Fact]
        public void EngineCreatesTheDataCoreFiles()
        {
            var core = new DataCore(_root.Path, Service.EPIS, PriceRegion.Ont, Language.English, false);
            string database = Path.Combine(_root.Path, "welderia", "EPIS", "Ont", "Database");
            // All six .sdf files must exist after the constructor. The file name is passed as the
            // assertion message, so a failure names the missing one.
            foreach (string file in new[] { "system", "content", "contentimages", "archive", "users", "log" })
                Assert.True(File.Exists(Path.Combine(database, file + ".sdf")), file);
            Assert.True(Engine.DatabasePathExists(Service.EPIS, PriceRegion.Ont, Language.English, _root.Path + @"\welderia"));
            Assert.True(core.Database.CanConnect);
        }

        [Fact]
        public void PagesKeywordsAndIndex()
        {
            var core = new DataCore(_root.Path, Service.EPIS, PriceRegion.Ont, Language.English, false);
            var mailing = new DateTime(2011, 1, 19);
            Assert.True(core.Database.InsertPageItem(Page("512", "Pumps", "Water pumps", "M1", mailing)));
            Assert.True(core.Database.InsertPageItem(Page("612", "Valves", "Ball valves", "M1", mailing)));
            core.Database.InsertKeyword("512", "Pump été");
            core.Database.InsertKeyword("512", "Valve");
            core.Database.InsertKeyword("612", "Valve");

            // All words must match the same page: 512 has both the pump and valve keywords, while
            // 612 has only valve, so there is one result.
            var both = core.Find("pump valve");
            Assert.Equal("512", both.Single().Page.Trim());
            Assert.Equal(2, core.Find("valve").Count);
            // Matching ignores case for accented letters as well, so ÉTÉ finds the keyword stored
            // with été.
            Assert.Equal("512", core.Find("ÉTÉ").Single().Page.Trim());
            Assert.Empty(core.Find("hose"));

            Assert.Equal(new[] { "Pumps", "Valves" }, core.Sections);
            Assert.Equal("05", core.SectionIDs["Pumps"]);
            Assert.Equal(new[] { "Water pumps" }, core.SectionPageTitles("Pumps"));
            Assert.Equal(new[] { "612" }, core.PageNumbers("Valves", "Ball valves").Select(p => p.Trim()));
            // Index matches the sorted first letters of the page titles: B for Ball valves and W
            // for Water pumps.
            Assert.Equal(new[] { "B", "W" }, core.Index);
            Assert.Equal(new[] { "VALVE" }, core.FindOnPage("612", "valve").Select(k => k.ToUpper()));
            // Leading, trailing and doubled spaces between words do not change the result.
            Assert.Equal("512", core.Find(" pump  valve ").Single().Page.Trim());

            Assert.True(core.Database.InsertPageItem(Page("A12", "Valves", "Ball valves", "M1", mailing)));
            Assert.True(core.Database.InsertPageItem(Page("12A", "Valves", "Gate valves", "M1", mailing)));
            Assert.True(core.Database.InsertPageItem(Page("90", "Valves", "Gate valves", "M1", mailing)));
            // Page lookups are cached, so the cache is cleared before the newly inserted pages can
            // show up.
            core.PagesCache.Clear();
            Assert.Equal(new[] { "612", "A12" }, core.PageNumbers("Valves", "Ball valves").Select(p => p.Trim()));
            // Numeric page numbers sort by value ahead of those with letters. For example, 90
            // comes before 612, although as plain strings it would follow it, and 12A comes before
            // A12.
            Assert.Equal(new[] { "90", "612", "12A", "A12" }, core.SectionPages("Valves").Keys.Select(p => p.Trim()));

            Assert.Equal(new byte[] { 1, 2, 3 }, core.DocumentBytes("512"));
            Assert.True(core.SetDocumentBytes(new byte[] { 9 }, "512"));
            // SetDocumentBytes replaces the stored bytes of the current page.
            Assert.Equal(new byte[] { 9 }, core.DocumentBytes("512"));
        }
    
        [Fact]
        public void MailingsMergeCurrentPagesAndArchive()
        {
            var core = new DataCore(_root.Path, Service.EPIS, PriceRegion.Ont, Language.English, false);
            var first = new DateTime(2011, 1, 19);
            var second = new DateTime(2011, 2, 19);
            core.Database.InsertPageItem(Page("612", "Valves", "Ball valves", "M1", first));
            core.Database.InsertPageItem(Page("512", "Pumps", "Water pumps", "M2", second));
            var archived = Page("512", "Pumps", "Old pumps", "M1", first);
            archived.DocData = new byte[] { 7 };
            Assert.True(core.Database.InsertArchivePageItem(archived));

            // Mailings are merged from current and archived pages and listed newest first. M1
            // counts two pages: the current 612 and the archived 512.
            var mailings = core.MailingList();
            Assert.Equal(new[] { "M2", "M1" }, mailings.Select(m => m.Number));
            Assert.Equal(2, mailings[1].PageCount);

            var older = Page("512", "Pumps", "Oldest pumps", "M0", first.AddMonths(-1));
            older.DocData = new byte[] { 8 };
            Assert.True(core.Database.InsertArchivePageItem(older));

            var items = core.MailingItems("M1");
            // Page numbers come back padded to four digits. Page 512 in M1 is drawn from the
            // archive, because the current 512 belongs to M2.
            Assert.Equal(new[] { "0512", "0612" }, items.Select(i => i.PageNumber));
            Assert.Equal(obdaLor.Model.DataContract.MailingItem.eContentSource.Archive, items[0].ContentSource);
            // Page 512 appears in three mailings: the current M2 and the archived M1 and M0.
            Assert.Equal(3, core.PageMailingItems("512").Count);
            Assert.Equal(new byte[] { 7 }, core.ArchiveDocumentBytes("512", "M1"));

            archived.Title = "Older pumps";
            var archive = new Database.Documents(core.Database.DatabaseEngine, Database.Documents.TableContext.Archive);
            // Updating through the archive table changes only the archived row. The current page
            // keeps its title, and the M0 archive entry keeps its own bytes.
            Assert.True(archive.Update(archived));
            Assert.Equal("Older pumps", core.Database.GetArchivePageItem("512").Title);
            Assert.Equal("Water pumps", core.Database.GetPageItem("512").Title);
            Assert.Equal(new byte[] { 8 }, core.ArchiveDocumentBytes("512", "M0"));

            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under fr-FR the day and month order and separators differ, yet the sync date must
            // still come back equal. The culture is restored in finally for later code on this
            // thread.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
            try
            {
                Assert.True(core.Database.InsertSyncLogItem(new Database.SyncLog.SyncLogItem { PageNumber = "512", Section = "Pumps", PageTitle = "", PageDate = "", ReplacementDate = "", PageComment = "", MailingNumber = "M2", MailingDate = second, FileDate = second, SyncDate = second.AddDays(1) }));
                Assert.Equal(new[] { second.AddDays(1) }, core.Database.SyncLogDates());
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void OrderSettingsAndEventLogPersist()
        {
            string license = Guid.NewGuid().ToString();
            var start = new DateTime(2026, 1, 1);
            var expiry = new DateTime(2027, 1, 1);
            var core = new DataCore(_root.Path, Service.EPIS, PriceRegion.Ont, Language.English, false);
            core.License = license;
            core.OrderNum = 4711;
            core.OrderStartDate = start;
            core.OrderExpiryDate = expiry;
            core.MaxUsers = 3;
            core.LastUpdate = start;
            core.InsertEventLogItem(new Database.EventLogCollectionItem
            {
                Category = Database.EventLogCollectionItem.EventLogCategoryID.Info,
                Description = "price update",
                Tag = "page 512",
                Date = DateTime.Now
            });

            // A second DataCore on the same folder must read the licence, order settings and last
            // update back from the database files.
            var reopened = new DataCore(_root.Path, Service.EPIS, PriceRegion.Ont, Language.English, false);
            Assert.Equal(license, reopened.License);
            Assert.Equal(4711, reopened.OrderNum);
            Assert.Equal(start, reopened.OrderStartDate);
            Assert.Equal(expiry, reopened.OrderExpiryDate);
            Assert.Equal(3, reopened.MaxUsers);
            Assert.Equal(start, reopened.LastUpdate);

            // LoadEventLog fills EventLogItems for one category only: the Info entry shows up, and
            // loading Error leaves the list empty.
            reopened.Database.LoadEventLog(Database.EventLogCollectionItem.EventLogCategoryID.Info);
            var entry = reopened.EventLogItems.Single();
            Assert.Equal("price update", entry.Description);
            Assert.Equal("page 512", entry.Tag);
            reopened.Database.LoadEventLog(Database.EventLogCollectionItem.EventLogCategoryID.Error);
            Assert.Empty(reopened.EventLogItems);
        }

        [Fact]
        public void MissingDataCoreFolderIsReported()
        {
            string missing = Path.Combine(_root.Path, "none");
            // Pointing at a folder that does not exist leaves the engine reporting no database and
            // no connection.
            var engine = new Engine(missing, Service.EPIS, PriceRegion.Ont, Language.English, false, false, false);
            Assert.False(engine.Exists);
            Assert.False(engine.CanConnect);
            Assert.False(Engine.DatabasePathExists(Service.EPIS, PriceRegion.Ont, Language.English, missing + @"\welderia"));
            // Assert.Throws needs the exact type, so an empty root must raise a plain Exception,
            // not a subclass.
            Assert.Throws<Exception>(() => new Engine("", Service.EPIS, PriceRegion.Ont, Language.English));
        }
    }
}
