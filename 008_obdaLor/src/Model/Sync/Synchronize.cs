using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Net;

using obdaLor.Model.DataAccess;
using obdaLor.Model.Documents;
using static obdaLor.Model.DataAccess.SqlCeData.Database.SyncLog;

namespace obdaLor.Model.Sync
{
    /// <summary>
    /// Brings a local data core up to date with a check list: finds the pages that differ and, in
    /// its background worker, downloads and stores them.
    /// </summary>
    public class Synchronize
    {
        private readonly DataCore _dataCore;
        private List<SyncLogItem> _syncLogItems = new List<SyncLogItem>();

        public Synchronize(DataCore dataCore)
        {
            _dataCore = dataCore;
            UpdateBackgroundWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            UpdateBackgroundWorker.DoWork += UpdateDoWork;
        }

        public BackgroundWorker UpdateBackgroundWorker { get; private set; }

        public WebProxy Proxy { get; set; }

        public IEnumerable<SyncLogItem> SyncLogItems
        {
            get { return _syncLogItems; }
        }

        public delegate void PendingUpdateLoadedEventHandler();

        public event PendingUpdateLoadedEventHandler OnPendingUpdateLoaded;

        public class RunEventArgs
        {
            public int Count { get; set; }
            public int Counter { get; set; }
            public SyncLogItem Item { get; set; }
        }

        /// <summary>
        /// Compares the check list's pages with the data core's, the way the service's check list
        /// does, and keeps the differences.
        /// </summary>
        public void LoadPendingUpdatePages(CheckList checkList)
        {
            var compare = new HostService.CheckList(checkList.eService, checkList.eRegion, _dataCore);
            compare.CheckListPages.AddRange(checkList.Pages);
            compare.LoadAsync().Wait();
            _syncLogItems = compare.PendingPages;

            PendingUpdateLoadedEventHandler handler = OnPendingUpdateLoaded;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Downloads and stores each pending page; a cancelled run ends with an
        /// OperationCanceledException.
        /// </summary>
        private void UpdateDoWork(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            var remoteFiles = new RemoteFileManager.RemoteFileManager(_dataCore.eService, _dataCore.ePriceRegion);
            using (var client = new WebClient { Proxy = Proxy })
            {
                for (int i = 0; i < _syncLogItems.Count; i++)
                {
                    if (worker.CancellationPending)
                    {
                        throw new OperationCanceledException();
                    }
                    SyncLogItem item = _syncLogItems[i];
                    if (item.Flag == SyncLogItem.SyncLogItemFlag.DeletedPage)
                    {
                        _dataCore.Database.DeletePage(item.PageNumber);
                        _dataCore.Database.DeleteKeywords(item.PageNumber);
                    }
                    else if (item.Flag != SyncLogItem.SyncLogItemFlag.Empty)
                    {
                        PageItem page = item.Flag == SyncLogItem.SyncLogItemFlag.RefreshPageData
                            ? _dataCore.Database.GetPageItem(item.PageNumber)
                            : item.PageItem;
                        page.DocData = client.DownloadData(remoteFiles.PageUri(item.PageNumber, item.Section));
                        StorePage(item, page);
                    }
                    worker.ReportProgress(100 * (i + 1) / _syncLogItems.Count,
                        new RunEventArgs { Count = _syncLogItems.Count, Counter = i + 1, Item = item });
                }
            }
            _dataCore.LastUpdate = DateTime.Now;
            _dataCore.PagesCache.Clear();
        }

        /// <summary>
        /// Inserts a new page, or archives the stored one once per mailing and updates it; then
        /// indexes the page's phrases as its keywords.
        /// </summary>
        private void StorePage(SyncLogItem item, PageItem page)
        {
            if (item.Flag == SyncLogItem.SyncLogItemFlag.NewPage)
            {
                _dataCore.Database.InsertPageItem(page, page.DocData);
            }
            else
            {
                PageItem stored = _dataCore.Database.GetPageItem(item.PageNumber);
                if (stored != null && _dataCore.Database.GetArchivePageMailingPageID(stored.Page, stored.Mailing) == Guid.Empty)
                {
                    _dataCore.Database.InsertArchivePageItem(stored);
                }
                _dataCore.Database.UpdatePageItem(page, page.DocData);
            }

            _dataCore.Database.DeleteKeywords(item.PageNumber);
            using (var stream = new MemoryStream(page.DocData))
            using (Package package = Package.Open(stream, FileMode.Open, FileAccess.Read))
            {
                foreach (xpsPage.xpsPagePhrase phrase in package.FixedPagePhrases(item.PageNumber))
                {
                    _dataCore.Database.InsertKeyword(item.PageNumber, phrase.Content.Trim());
                }
            }
        }
    }
}
