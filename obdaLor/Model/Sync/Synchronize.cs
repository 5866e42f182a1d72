using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;

using obdaLor.Model.DataAccess;
using static obdaLor.Model.DataAccess.SqlCeData.Database.SyncLog;

namespace obdaLor.Model.Sync
{
    /// <summary>
    /// Brings a local data core up to date with a check list: finds the pages that differ and, in
    /// its background worker, hands each to the service's check list, which downloads and stores it.
    /// </summary>
    public class Synchronize
    {
        private readonly DataCore _dataCore;
        private List<SyncLogItem> _syncLogItems = new List<SyncLogItem>();
        private HostService.CheckList _serviceCheckList;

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
            _serviceCheckList = compare;

            PendingUpdateLoadedEventHandler handler = OnPendingUpdateLoaded;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Runs each pending page as the service's update does: a page that fails keeps its error in
        /// UpdateException and the run goes on. A cancelled run ends with an
        /// OperationCanceledException.
        /// </summary>
        private void UpdateDoWork(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            using (var client = new WebClient { Proxy = Proxy })
            {
                for (int i = 0; i < _syncLogItems.Count; i++)
                {
                    if (worker.CancellationPending)
                    {
                        throw new OperationCanceledException();
                    }
                    SyncLogItem item = _syncLogItems[i];
                    _serviceCheckList.RunPageItemAsync(item, client).Wait();
                    worker.ReportProgress(100 * (i + 1) / _syncLogItems.Count,
                        new RunEventArgs { Count = _syncLogItems.Count, Counter = i + 1, Item = item });
                }
            }
            _dataCore.LastUpdate = DateTime.Now;
            _dataCore.PagesCache.Clear();
        }
    }
}
