    /*
     * Finds welderia price book subscriptions on local drives and matches them with the orders
     * held by the welderia web service. Load starts a BackgroundWorker that runs three steps in
     * order. First it scans every drive for price book databases and fills localSubs. Then, if the
     * service answers a ping, it fetches all orders for License and matches each local
     * subscription to an order by order number. Last, it reports active orders that have no
     * machine ID. Each result goes out through ReportProgress and surfaces as an OnLoading event.
     * LoadLocalAsync runs only the drive scan on a task. The static License, MasterDeviceID and
     * MasterDriveLetter are shared by every instance and are read by both paths.
     */
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;

    using obdaLor.Model;

    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;

    using obdaLor.Model.Common;
    using obdaLor.Model.Common.Enums;
    using obdaLor.Model.DataAccess;
    using obdaLor.Model.DataAccess.SqlCeData;
    using static obdaLor.Model.DataAccess.SqlCeData.Database;
    using obdaLor.Model.welderiaWCFService.Client;
    using obdaLor.Model.welderiaWCFService;
    using obdaLor.Model.HostService;

namespace obdaLor.Model
{
    /// <summary>
    /// Each instance owns one BackgroundWorker created in the constructor. The scan methods read
    /// its CancellationPending flag and send their results through its ReportProgress, even when
    /// they are called from LoadLocalAsync.
    /// </summary>
    public class SubscriptionModelLoader
    {
        //########################
        //#  DATA MEMBERS        #
        //########################

        public static string MasterDeviceID = string.Empty;
        /// <summary>
        /// When non-empty, DriveLetterFromDeviceID returns this value for any device ID without
        /// looking at the drives.
        /// </summary>
        public static string MasterDriveLetter = string.Empty;
        public static string OldPassword = string.Empty;
        /// <summary>
        /// Both local scans throw before touching a drive when this is null or empty. It is also
        /// the key sent with every web service call.
        /// </summary>
        public static string License = string.Empty;
        /// <summary>
        /// Both LoadLocalOnDevices and LoadLocalAsyncWorker clear this same list and refill it.
        /// RefreshLocalSubsUsingOrdersFromService then reads it, so the refresh only sees what the
        /// last scan found.
        /// </summary>
        List<SubscriptionModel> localSubs = new List<SubscriptionModel>();
        /// <summary>
        /// This is replaced only when the ping succeeds. When the service is unreachable it keeps
        /// the orders from an earlier run.
        /// </summary>
        List<ServiceOrder> _ordersFromService = new List<ServiceOrder>();

        //########################
        //#  METHODS             #
        //########################
        public SubscriptionModelLoader()
        {
            // BackgroundWorker runs DoWork on a thread-pool thread. It raises ProgressChanged and
            // RunWorkerCompleted through the synchronization context that was current when
            // RunWorkerAsync was called.
            LoadSubscriptionsWorker = new BackgroundWorker();
            LoadSubscriptionsWorker.WorkerReportsProgress = true;
            LoadSubscriptionsWorker.WorkerSupportsCancellation = true;
            LoadSubscriptionsWorker.ProgressChanged += new ProgressChangedEventHandler(LoadSubscriptionsWorker_ProgressChanged);
            LoadSubscriptionsWorker.DoWork += new DoWorkEventHandler(LoadSubscriptionsWorker_DoWork);
            LoadSubscriptionsWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(LoadSubscriptionsWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// The order of steps matters. The refresh matches against the localSubs just filled by the
        /// scan, and both later steps use the _ordersFromService just fetched.
        /// </summary>
        private void LoadSubscriptionsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Any exception that escapes these steps is dropped here. RunWorkerCompleted therefore
            // gets no error, and OnEndLoading is raised as usual.
            try
            {
                LoadLocalOnDevices();

                // When the ping fails, only a warning is written. Local subscriptions stay as the
                // scan reported them, with no order matching.
                if (welderiaWCFServiceClient.Ping())
                {
                    _ordersFromService = welderiaWCFServiceClient.AllOrders(License);

                    RefreshLocalSubsUsingOrdersFromService();

                    // Exceptions rethrown by UnActivatedSubs end in the empty catch below, which
                    // stops reporting any remaining orders.
                    UnActivatedSubs();
                }
                else
                    Extensions.WriteSubscriptionManagerWarning(SubscriptionManagerEventLog, Utils.GetResourceString(321));
            }
            catch
            { }
        }

        /// <summary>
        /// The begin and end local events bracket the scan on the caller's thread. If the scan
        /// throws, for example because License is empty, the exception leaves through the await and
        /// OnEndLocalLoading is not raised.
        /// </summary>
        public async Task<List<SubscriptionModel>> LoadLocalAsync(CancellationToken ct)
        {
            RaiseOnBeginLocalLoading(EventArgs.Empty);
            

            List<SubscriptionModel> subscriptions = await LoadLocalAsyncWorker(ct);

            RaiseOnEndLocalLoading(EventArgs.Empty);
            
            // This is null when cancellation was requested during the scan.
            return subscriptions;
        }
        private async Task<List<SubscriptionModel>> LoadLocalAsyncWorker(CancellationToken ct)
        {
            // The whole scan, including the blocking file and database checks, runs on a separate
            // task so the caller's thread stays free.
            return await TaskEx.Run(()  =>
            {
                // Returning a new list lets the caller keep its results after the next scan clears
                // localSubs.
                var tempSubs = new List<SubscriptionModel>();
                // As in LoadLocalOnDevices, each drive's subscriptions are gathered in localSubs.
                localSubs.Clear();

                // These exceptions are thrown inside the task and reach the caller at the await in
                // LoadLocalAsync.
                if (License == null)
                    throw new ArgumentNullException("License", new Exception("License has not been initialized."));
                if (License == string.Empty)
                    throw new InvalidOperationException("License has not been initialized.");

                var drives = Network.DriveSerialNumbers;
                foreach (KeyValuePair<string, string> entry in drives)
                {
                    // The token is only checked between drives. A cancelled scan returns null
                    // rather than the subscriptions found so far.
                    if (ct.IsCancellationRequested)
                        return null;

                    string driveLetter = entry.Key;
                    string deviceID = entry.Value;

                    // When MasterDeviceID is set, every drive's subscriptions are tagged with that
                    // one ID instead of the drive's own serial number.
                    if (MasterDeviceID != string.Empty)
                        deviceID = SubscriptionModelLoader.MasterDeviceID;

                    LoadLocalOnDeviceOrLog(deviceID, driveLetter);
                }

                tempSubs.AddRange(localSubs);
                return tempSubs;
            });
        }

        /// <summary>
        /// A failure on one drive, such as a drive without a welderia folder, is logged, and the
        /// caller's loop goes on to the next drive.
        /// </summary>
        private void LoadLocalOnDeviceOrLog(string deviceID, string driveLetter)
        {
            try
            {
                // LoadLocalOnDevice throws when the drive has no welderia folder. It also rethrows
                // anything it does not handle per price book.
                LoadLocalOnDevice(deviceID, driveLetter, License);
            }
            catch (Exception ex)
            {
                // The message names both the device and the drive, because MasterDeviceID may have
                // given several drives the same device ID.
                var message = String.Format("Could not load welderia subscriptions on device \"{0}\", drive \"{1}\". {2}", deviceID, driveLetter, ex.Message);
                Extensions.WriteSubscriptionManagerError(SubscriptionManagerEventLog, message, ex);
            }
        }

        /// <summary>
        /// Clears the earlier results, then loads every drive; a failure on one drive is logged and
        /// the next drive is read. Any other exception is logged and reported as a progress item.
        /// The end-of-local-loading event is raised in every case.
        /// </summary>
        private void LoadLocalOnDevices()
        {
            try
            {
                // Clearing comes first, so subscribers to OnBeginLocalLoading never see results
                // from an earlier scan.
                localSubs.Clear();
                RaiseOnBeginLocalLoading(EventArgs.Empty);

                // These exceptions go to the catch below. There the error is logged and reported,
                // and the finally still raises the end event.
                if (License == null)
                    throw new ArgumentNullException(Utils.GetResourceString(326));
                if (License == string.Empty)
                    throw new InvalidOperationException(Utils.GetResourceString(326));

                var drives = Network.DriveSerialNumbers;
                foreach (KeyValuePair<string, string> entry in drives)
                {
                    // Returning here still runs the finally block, so the end-of-local-loading
                    // event is raised on cancellation too.
                    if (LoadSubscriptionsWorker.CancellationPending)
                        return;

                    string driveLetter = entry.Key;
                    string deviceID = entry.Value;

                    if (MasterDeviceID != string.Empty)
                        deviceID = SubscriptionModelLoader.MasterDeviceID;

                    LoadLocalOnDeviceOrLog(deviceID, driveLetter);
                }
            }
            catch (Exception ex)
            {
                // The text from resource 378 is joined with the exception message. The same string
                // is used for the log entry, the alert and the reported exception.
                var message = String.Format(Utils.GetResourceString(378) + " {0}", ex.Message);
                Extensions.WriteSubscriptionManagerError(SubscriptionManagerEventLog, message, ex);

                // A progress item with no Subscription tells OnLoading subscribers that the whole
                // local scan failed, not one price book.
                LoadSubscriptionsWorker.ReportProgress(0, new LoadingEventArgs()
                {
                    Flag = LoadFlag.LoadingLocalSubscriptions,
                    EventLogItem = new EventLogCollectionItem() { Exception = new Exception(message) },

                    Alert = message,
                    Message = message
                });
            }
            finally
            {
                RaiseOnEndLocalLoading(EventArgs.Empty);
            }
        }
        /// <summary>
        /// Looks for a price book for every service and price region pair, leaving out the Empty
        /// members. A drive without a welderia folder throws before any pair is tried. A failure on
        /// one price book is logged and reported, and the scan goes on with the next pair.
        /// </summary>
        private void LoadLocalOnDevice(string deviceID, string driveLetter, string license)
        {
            try
            {
                // The drive key from Network.DriveSerialNumbers is joined directly with
                // "\welderia". A key "E:" gives "E:\welderia".
                string root = driveLetter + "\\welderia";
                if (Directory.Exists(root) == false)
                    throw new Exception(String.Format(Utils.GetResourceString(379), root));

                // Loop through service items
                var services = Enum.GetNames(typeof(Service));
                List<Service> servicesAll = new List<Service>();
                foreach (var s in services)
                {
                    var service = (Service)Enum.Parse(typeof(Service), s);
                    if (service != Service.Empty)
                        servicesAll.Add(service);
                }

                // Loop through price regions
                var priceRegions = Enum.GetNames(typeof(PriceRegion));
                List<PriceRegion> priceRegionsAll = new List<PriceRegion>();
                foreach (var p in priceRegions)
                {
                    var region = (PriceRegion)Enum.Parse(typeof(PriceRegion), p);
                    if (region != PriceRegion.Empty)
                        priceRegionsAll.Add(region);
                }

                // Check if price book exists
                foreach (Service service in servicesAll)
                {
                    // This check ends the whole service loop. The inner check below only leaves
                    // the region loop, and this one then stops the next service.
                    if (LoadSubscriptionsWorker.CancellationPending)
                        break;

                    foreach (PriceRegion priceRegion in priceRegionsAll)
                    {
                        if (LoadSubscriptionsWorker.CancellationPending)
                            break;

                        if (Directory.Exists(root) == true)
                        {
                            // GreaterIreland and every other region use Language.English.
                            var language = priceRegion == PriceRegion.GreaterIreland ? Language.English : Language.English;
                            Engine engine = new Engine(driveLetter, service, priceRegion, language, false, false, false);
                            // Pairs with no price book on this drive are passed over silently.
                            // Only existing books get a warning if they fail.
                            if (engine.Exists == true)
                            {
                                SubscriptionModel subscription = null;
                                ModelServiceSubscriptionData data = null;
                                try
                                {
                                    // A book that exists but cannot be opened throws resource 381.
                                    // The catch below turns that into a warning with a null
                                    // Subscription.
                                    if (engine.CanConnect == true)
                                    {
                                        data = new ModelServiceSubscriptionData(license, root, service, priceRegion);

                                        // If ModelServiceSubscriptionData did not open a database
                                        // itself, one is opened here from the drive letter.
                                        if (data.Database == null)
                                            data.Database = new DataCore(data.DriveLetter, service, priceRegion);

                                        if (data.Database != null)
                                        {
                                            // When no embedded profile can be read, the header
                                            // checks are skipped and the subscription is still
                                            // added.
                                            var profile = data.GetEmbeddedDatabaseProfile();

                                            // If database profile could be read then do verification of headers
                                            if (profile != null)
                                            {
                                                try
                                                {
                                                    // The checks run in order and the first failure
                                                    // wins. For example, a profile with a past StartDate
                                                    // and an ExpiryDate of yesterday fails with resource
                                                    // 385, and the order number and user count are not
                                                    // checked.
                                                    if (profile.License == string.Empty)
                                                        throw new Exception(Utils.GetResourceString(398));

                                                    if (profile.StartDate > DateTime.Now)
                                                        throw new Exception(Utils.GetResourceString(384));

                                                    if (profile.ExpiryDate < DateTime.Now)
                                                        throw new Exception(Utils.GetResourceString(385));

                                                    if (profile.OrderNumber <= 0)
                                                        throw new Exception(Utils.GetResourceString(386));

                                                    if (profile.MaxUsers < 1)
                                                        throw new Exception(Utils.GetResourceString(397));
                                                }
                                                catch (Exception ex)
                                                {
                                                    // The profile text is put in front of the reason,
                                                    // and the result goes to the per-book catch below. A
                                                    // book with a bad header is therefore left out of
                                                    // localSubs.
                                                    throw new Exception(profile.ToString() + Environment.NewLine + String.Format(Utils.GetResourceString(383) + " {0}", ex.Message));
                                                }
                                            }

                                            // Pooled connections are closed before the model is
                                            // built, so the database file is not kept open while
                                            // the scan moves on.
                                            data.Database.Database.DatabaseEngine.ClosePooledConnections();
                                        }

                                        subscription = new SubscriptionModel(license, root, service, priceRegion, data);
                                        subscription.DeviceID = deviceID;
                                        // An installed book counts as activated only when its
                                        // database reports that it has been initialized.
                                        subscription.IsActivated = data.IsDatabaseInitialized;
                                        localSubs.Add(subscription);

                                        // The subscription is added to localSubs before it is
                                        // reported, so subscribers and the later refresh see the
                                        // same set.
                                        LoadSubscriptionsWorker.ReportProgress(0,
                                            new LoadingEventArgs()
                                            {
                                                Flag = LoadFlag.LoadingLocalSubscriptions,
                                                Subscription = subscription
                                            });
                                    }
                                    else
                                        throw new Exception(Utils.GetResourceString(381));
                                }
                                catch (Exception ex)
                                {
                                    // The database path and the exception message are passed to
                                    // the format. Subscription is still null when the failure came
                                    // before the model was built.
                                    var message = String.Format(Utils.GetResourceString(380) + Environment.NewLine + "{1}",
                                            engine.DatabasePath, ex.Message);

                                    Extensions.WriteSubscriptionManagerWarning(SubscriptionManagerEventLog, message);

                                    LoadSubscriptionsWorker.ReportProgress(0,
                                            new LoadingEventArgs()
                                            {
                                                Flag = LoadFlag.LoadingLocalSubscriptions,
                                                Alert = message,
                                                Subscription = subscription
                                            }
                                        );
                                    // The scan goes on with the next price region. The finally
                                    // below still closes the database first.
                                    continue;
                                }
                                finally
                                {
                                    // The database is closed whether the book was added, failed
                                    // its checks or could not connect.
                                    if (data != null)
                                        data.CloseDatabase();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside a single price book, such as a missing welderia folder, go up
                // to LoadLocalOnDeviceOrLog, which logs them.
                throw ex;
            }
        }
        /// <summary>
        /// The outer try holds failures of the whole refresh. The inner try holds failures of one
        /// subscription, so the others are still refreshed.
        /// </summary>
        private void RefreshLocalSubsUsingOrdersFromService()
        {
            try
            {
                // With no orders from the service, nothing can be matched. The refresh is logged
                // as failed through resource 387 and no subscription is touched.
                if (_ordersFromService.Count == 0)
                    throw new Exception(Utils.GetResourceString(387));

                foreach (SubscriptionModel subscription in localSubs)
                {
                    try
                    {
                        if (LoadSubscriptionsWorker.CancellationPending)
                            break;

                        ServiceOrder webserviceOrder = null;

                        foreach (ServiceOrder order in _ordersFromService)
                        {
                            if (LoadSubscriptionsWorker.CancellationPending)
                                break;

                            //1) see if we can match up expired with updated version
                            if (order.iNumber == subscription.ServiceDatabase.Database.OrderNum)
                            {
                                if (order.iStatus == 1)
                                {
                                    webserviceOrder = order;
                                    break;
                                }
                                else if (order.iStatus == 2)
                                {
                                    try
                                    {
                                        //2.1) see if we can match up expired with latest updated version
                                        ServiceOrder newRenewalOrder = welderiaWCFServiceClient.GetChildOrderInfo(License, order.iNumber);

                                        if (newRenewalOrder != null)
                                        {
                                            if (newRenewalOrder.iStatus == 1)
                                            {
                                                subscription.RenewalParentOrderNum = subscription.OrderNumber;
                                                webserviceOrder = newRenewalOrder;

                                                Extensions.WriteSubscriptionManagerInfo(SubscriptionManagerEventLog,
                                                    String.Format("Wrote new replacement renewed order into {1} {0} database for previous expired order.",
                                                    (Service)order.iService, (PriceRegion)order.iPriceRegion));

                                                break;
                                            }
                                            else
                                                webserviceOrder = order;
                                        }
                                        else
                                            webserviceOrder = order;
                                        continue;
                                    }
                                    catch (Exception exe)
                                    {
                                        // A failed child lookup moves to the per-subscription
                                        // catch, which logs and reports this subscription and goes
                                        // on to the next one.
                                        throw exe;
                                    }
                                }
                                else
                                {
                                    webserviceOrder = order;
                                }
                            }
                        }

                        if (webserviceOrder != null)
                        {
                            // The matched order is stored and written to the database before the
                            // checks below. An order that then fails the checks is still written.
                            subscription.ServiceOrder = webserviceOrder; //set new order to subscription
                            subscription.WriteServiceOrderToDatabase();  //write new order to db

                            //Verify order start end date valid
                            try
                            {
                                // Apart from iStatus, the checks read the dates and order number
                                // from ServiceDatabase.Database, after the write above.
                                if (subscription.ServiceOrder.iStatus != 1)
                                    throw new Exception(Utils.GetResourceString(385));

                                if (subscription.ServiceDatabase.Database.OrderStartDate > DateTime.Now)
                                    throw new Exception(Utils.GetResourceString(384));

                                if (subscription.ServiceDatabase.Database.OrderExpiryDate < DateTime.Now)
                                    throw new Exception(Utils.GetResourceString(385));

                                if (subscription.ServiceDatabase.Database.OrderNum <= 0)
                                    throw new Exception(Utils.GetResourceString(386));

                                subscription.IsOrderValid = true;
                            }
                            catch (Exception ex)
                            {
                                subscription.IsOrderValid = false;

                                // A failed check only marks the order invalid and reports it.
                                // Machine ID registration below still runs for this subscription.
                                var message = String.Format(Utils.GetResourceString(390) + " {0} {1}", subscription.Description, ex.Message);

                                LoadSubscriptionsWorker.ReportProgress(0,
                                    new LoadingEventArgs()
                                    {
                                        Flag = LoadFlag.RefreshingLocalSubscriptions,
                                        Subscription = subscription,
                                        EventLogItem = new EventLogCollectionItem() { Description = message, Exception = ex },
                                        Alert = message,
                                        Message = message
                                    }
                                );
                            }


                            // The first character of the root path is taken as the drive letter,
                            // e.g. "E\welderia" gives "E". DeviceIDFromLetter adds the colon back
                            // to make "E:".
                            var deviceID = DeviceIDFromLetter(subscription.RootPath.Substring(0, 1));
                            // Registration happens when the order has no machine ID or a different
                            // one than this drive's device ID. An order already bound to this
                            // device is not sent again.
                            if (webserviceOrder.sMachineID == string.Empty || webserviceOrder.sMachineID != deviceID)
                            {
                                // The order takes the new ID before the service call, so it keeps
                                // that ID even if registration fails.
                                webserviceOrder.sMachineID = deviceID;
                                var result = welderiaWCFServiceClient.RegisterMachineID(SubscriptionModelLoader.License, webserviceOrder.iNumber, webserviceOrder.sMachineID);
                                if (result == true)
                                {
                                    subscription.ServiceOrder.bActivated = true;

                                    Extensions.WriteSubscriptionManagerInfo(SubscriptionManagerEventLog,
                                        String.Format("Wrote new machine ID to {1} {0} database.", subscription.eService, subscription.ePriceRegion));
                                }
                                else
                                {
                                    // A failed registration marks the database order invalid. The
                                    // continue skips the DeviceID update and the refreshed
                                    // progress item for this subscription.
                                    subscription.ServiceDatabase.Database.IsOrderValid = false;

                                    Extensions.WriteSubscriptionManagerWarning(SubscriptionManagerEventLog,
                                        String.Format("Failed to register machine ID for {0} price book.", subscription.Description));

                                    continue;
                                }
                            }

                            // After matching or registering, the subscription takes the order's
                            // machine ID as its DeviceID.
                            subscription.DeviceID = webserviceOrder.sMachineID;
                            LoadSubscriptionsWorker.ReportProgress(0,
                                new LoadingEventArgs()
                                {
                                    Flag = LoadFlag.RefreshingLocalSubscriptions,
                                    Subscription = subscription
                                }
                            );

                            Extensions.WriteSubscriptionManagerInfo(SubscriptionManagerEventLog,
                                String.Format("Refreshed {0} price book from web service.", subscription.Description));
                        }
                        else if (webserviceOrder == null)
                            throw new Exception(Utils.GetResourceString(391));
                    }
                    catch (Exception ex)
                    {
                        // Per-subscription failures are logged as errors and reported with the
                        // LoadingLocalSubscriptions flag, not the refreshing flag.
                        var message = String.Format(Utils.GetResourceString(390) + " {0} {1}", subscription.Description, ex.Message);
                        Extensions.WriteSubscriptionManagerError(SubscriptionManagerEventLog, message, ex);

                        LoadSubscriptionsWorker.ReportProgress(0,
                            new LoadingEventArgs()
                            {
                                Flag = LoadFlag.LoadingLocalSubscriptions,
                                Alert = message,
                                Subscription = subscription
                            });
                    }
                }
            }
            catch (Exception exe)
            {
                // This catches failures outside the per-subscription loop, such as the empty order
                // list. They are logged only, with no progress item.
                var message = String.Format(Utils.GetResourceString(389) + " {0}", exe.Message);
                Extensions.WriteSubscriptionManagerError(SubscriptionManagerEventLog, message, exe);
            }
        }
        /// <summary>
        /// Looks for active orders bound to a machine ID that matches a known drive description. It
        /// reports those whose price book is not installed on that drive as uninstalled active
        /// subscriptions, with the root folder as Tag.
        /// </summary>
        private void ActivatedSubsNotFoundOnLocalMachine()
        {
            var driveDescriptions = Common.DriveMetrics.GetDriveDescriptions;

            foreach (var s in _ordersFromService)
            {
                if (LoadSubscriptionsWorker.CancellationPending)
                    break;

                if (s.iStatus == 1 && s.sMachineID != string.Empty)
                {
                    // Find returns the index of the matching drive description, or -1 when the
                    // machine ID belongs to no drive here.
                    var i = driveDescriptions.Find(s.sMachineID);
                    if (i != -1)
                    {
                        var driveDescription = driveDescriptions[i];
                        var rootFolder = driveDescription.DriveLetter + @"\welderia"; ;
                        var service = (Service)s.iService;
                        var region = (PriceRegion)s.iPriceRegion;
                        var language = Language.English;
                        if (region == PriceRegion.GreaterIreland)
                            language = Language.English;

                        if (rootFolder != string.Empty)
                        {
                            // Takes the drive part, e.g. "E:" from "E:\welderia", which is what
                            // Engine is given.
                            var driveLetter = rootFolder.Substring(0, 2);
                            var engine = new Engine(driveLetter, service, region, language, false, false, false);
                            // The book is already installed on that drive, so it is already among
                            // the local subscriptions and is not reported again.
                            if (engine.Exists)
                                continue;
                        }

                        // RootPath is empty because nothing is installed. The order itself is used
                        // as the subscription's data.
                        var subscription = new SubscriptionModel(License, string.Empty, (Service)s.iService, (PriceRegion)s.iPriceRegion, s);
                        subscription.DeviceID = s.sMachineID;
                        subscription.IsActivated = false;
                        subscription.IsInstalled = false;
                        subscription.ServiceOrder = s;

                        var message = "";

                        LoadSubscriptionsWorker.ReportProgress(0,
                            new LoadingEventArgs()
                            {
                                Flag = LoadFlag.LoadingUninstalledActiveSubscriptions,
                                Subscription = subscription,
                                Alert = message,
                                Tag = rootFolder
                            });
                    }
                }
            }
        }
        /// <summary>
        /// Reports every active order that has no machine ID yet as an inactive subscription. Each
        /// one gets a progress item with an alert and a warning in the event log.
        /// </summary>
        private void UnActivatedSubs()
        {
            try
            {
                foreach (var s in _ordersFromService)
                {
                    if (LoadSubscriptionsWorker.CancellationPending)
                        break;

                    // Only status 1 orders with an empty machine ID count. Orders bound to a
                    // machine are handled by the refresh, not here.
                    if (s.iStatus == 1 && s.sMachineID == string.Empty)
                    {
                        var subscription = new SubscriptionModel(License, string.Empty,
                            (Service)s.iService, (PriceRegion)s.iPriceRegion, s);
                        subscription.DeviceID = string.Empty;
                        subscription.IsActivated = false;
                        subscription.ServiceOrder = s;

                        var message = subscription.Description + " " + Utils.GetResourceString(392);
                        LoadSubscriptionsWorker.ReportProgress(0,
                            new LoadingEventArgs()
                            {
                                Flag = LoadFlag.LoadingInactiveSubscriptions,
                                Subscription = subscription,
                                Alert = message
                            }
                        );

                        Extensions.WriteSubscriptionManagerWarning(SubscriptionManagerEventLog,
                            string.Format("{1} {0} was loaded but has not been activated.", (Service)s.iService, (PriceRegion)s.iPriceRegion));
                    }
                }
            }
            catch (Exception exe)
            {
                // Exceptions go back to DoWork, which drops them. Orders after the failing one are
                // not reported.
                throw exe;
            }
        }

        /// <summary>
        /// The constructor wires its handlers to the worker it creates. A worker assigned here
        /// later has none of those handlers attached.
        /// </summary>
        public BackgroundWorker LoadSubscriptionsWorker { get; set; }
        /// <summary>
        /// All log helpers in this class take this event log. The class never sets it itself.
        /// </summary>
        public System.Diagnostics.EventLog SubscriptionManagerEventLog { get; set; }

        /// <summary>
        /// CancelAsync only sets CancellationPending. The scan and refresh loops check it between
        /// drives, services, regions, subscriptions and orders, so work stops at the next check and
        /// not at once.
        /// </summary>
        public void AbortLoad()
        {
            if (LoadSubscriptionsWorker != null)
            {
                if (LoadSubscriptionsWorker.IsBusy == true)
                    LoadSubscriptionsWorker.CancelAsync();
            }
        }
        public void Load()
        {
            // A call while a run is in progress is ignored, and no second OnBeginLoading is
            // raised.
            if (LoadSubscriptionsWorker.IsBusy == false)
            {
                RaiseOnBeginLoading(EventArgs.Empty);
                LoadSubscriptionsWorker.RunWorkerAsync();
            }
        }

        void LoadSubscriptionsWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Every ReportProgress call in this class passes a LoadingEventArgs as the user state,
            // so this cast holds for those calls.
            LoadingEventArgs args = (LoadingEventArgs)e.UserState;
            RaiseOnLoading(args);
        }
        private void LoadSubscriptionsWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This is raised after a completed or cancelled run alike. Errors never reach here
            // because DoWork catches them.
            RaiseOnEndLoading(EventArgs.Empty);
        }

        //########################
        //#   METHODS : HELPERS  #
        //########################
        string DeviceIDFromLetter(string driveLetter)
        {
            // The colon is added so that "E" matches a drive key "E:". When MasterDeviceID is set,
            // it is returned for any letter. Otherwise the serial number of the matching drive is
            // returned, or an empty string if none matches.
            if (driveLetter.Contains(":") == false)
                driveLetter += ":";

            if (MasterDeviceID != string.Empty)
                return MasterDeviceID;

            else
            {
                var drives = Network.DriveSerialNumbers;
                foreach (var kvp in drives)
                {
                    if (kvp.Key == driveLetter)
                    {
                        return kvp.Value;
                    }
                 }
                return "";
            }
        }
        string DriveLetterFromDeviceID(string deviceID)
        {
            // This is the reverse lookup of DeviceIDFromLetter. It returns the first drive whose
            // serial equals the ID, or an empty string when none does.
            if (SubscriptionModelLoader.MasterDriveLetter != string.Empty)
                return SubscriptionModelLoader.MasterDriveLetter;

            else
            {
                var drives = Network.DriveSerialNumbers;
                foreach (var kvp in drives)
                {
                    if (kvp.Value == deviceID)
                    {
                        return kvp.Key;
                    }
                }
                return "";
            }
        }

        //########################
        //#   NESTED CLASSES     #
        //########################
        public enum LoadFlag { Empty, LoadingLocalSubscriptions, RefreshingLocalSubscriptions, LoadingInactiveSubscriptions, LoadingUninstalledActiveSubscriptions, }

        /// <summary>
        /// This is the payload of OnLoading. Flag tells which phase produced it, and Subscription
        /// is null when a whole scan failed or a book failed before its model was built.
        /// </summary>
        public class LoadingEventArgs
        {
            public EventLogCollectionItem EventLogItem { get; set; }
            public SubscriptionModelLoader.LoadFlag Flag { get; set; }
            public string Message { get; set; }
            public object Tag { get; set; }
            public string Alert { get; set; }
            public SubscriptionModel Subscription { get; set; }
        }

        /// <summary>
        /// This has the same shape as LoadingEventArgs and is the argument type of the
        /// OnLocalLoading delegate.
        /// </summary>
        public class LocalLoadingEventArgs
        {
            public EventLogCollectionItem EventLogItem { get; set; }
            public SubscriptionModelLoader.LoadFlag Flag { get; set; }
            public string Message { get; set; }
            public object Tag { get; set; }
            public string Alert { get; set; }
            public SubscriptionModel Subscription { get; set; }
        }

        //########################
        //#   EVENT HANDLERS     #
        //########################
        #region DATA BINDING HANDLERS

        public delegate void OnBeginLoadingEventHandler(EventArgs e);
        public delegate void OnLoadingEventHandler(LoadingEventArgs e);
        public delegate void OnEndLoadingEventHandler(EventArgs e);

        public delegate void OnBeginLocalLoadingEventHandler(EventArgs e);
        public delegate void OnLocalLoadingEventHandler(LocalLoadingEventArgs e);
        public delegate void OnEndLocalLoadingEventHandler(EventArgs e);
        #endregion

        #region EVENTS

        /// <summary>
        /// OnBeginLoading and OnEndLoading bracket a full worker run started by Load. OnLoading
        /// carries each progress item.
        /// </summary>
        public event OnBeginLoadingEventHandler OnBeginLoading;
        public event OnLoadingEventHandler OnLoading;
        public event OnEndLoadingEventHandler OnEndLoading;

        /// <summary>
        /// The local loading events bracket the drive scans from both Load and LoadLocalAsync. In a
        /// Load run they are raised on the worker's thread, not through the synchronization
        /// context.
        /// </summary>
        public event OnBeginLocalLoadingEventHandler OnBeginLocalLoading;
        public event OnLocalLoadingEventHandler OnLocalLoading;
        public event OnEndLocalLoadingEventHandler OnEndLocalLoading;

        private void RaiseOnBeginLoading(EventArgs args)
        {
            // The handler is copied first, so a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            var e = OnBeginLoading;
            if (e != null)
                e(args);
        }
        private void RaiseOnLoading(LoadingEventArgs args)
        {
            var e = OnLoading;
            if (e != null)
                e(args);
        }
        private void RaiseOnEndLoading(EventArgs args)
        {
            var e = OnEndLoading;
            if (e != null)
                e(args);
        }

        private void RaiseOnBeginLocalLoading(EventArgs args)
        {
            var e = OnBeginLocalLoading;
            if (e != null)
                e(args);
        }
        private void RaiseOnLocalLoading(LocalLoadingEventArgs args)
        {
            var e = OnLocalLoading;
            if (e != null)
                e(args);
        }
        private void RaiseOnEndLocalLoading(EventArgs args)
        {
            var e = OnEndLocalLoading;
            if (e != null)
                e(args);
        }
        #endregion
    }
}
