/*
 * Runs as a Windows service that, on start, opens the settings, document and callback host
 * endpoints, watches for device changes, and loads the data core sources found locally into the
 * stored settings. It then drives four repeating timers: a connection ping, hourly weekday price
 * update checks, re-announcement of pooled update notices, and application upgrade checks. Events
 * raised by DocumentDataCores and DocumentServices are logged to the event log and relayed to
 * connected clients through a single DocumentServicesNotificationsService. When auto-run is off,
 * available price updates are held in a pool keyed by order number, re-announced every 30 seconds
 * and dropped once progress for that order arrives. A failure in any start-up step other than the
 * device watcher logs the error and stops the service.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ServiceModel.Channels;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Timers;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Mail;
using System.Net;
using System.ServiceModel;
using System.Globalization;
using System.Threading;
using obdaLor.Model.HostService;
using obdaLor.Model.Common;
using obdaLor.Model.welderiaWCFService.Client;
using obdaLor.Model.welderiaWCFService;
using obdaLor;
using obdaLor.Model.DataAccess;
using PriceRegion = obdaLor.Model.Common.Enums.PriceRegion;
using Service = obdaLor.Model.Common.Enums.Service;

namespace telroLor
{
    /// <summary>
    /// Evranix that hosts the settings, document and callback endpoints, keeps the stored data
    /// core sources in step with what is found, and relays data core, update and login events to
    /// connected clients. Four timers drive the ping, update checks, pooled notices and upgrade
    /// checks.
    /// </summary>
    public class welderiaService : ServiceBase, IDocumentServicesNotificationsSubscriberContract
    {
        #region ctor, fields
        /// <summary>
        /// Name given to ServiceBase in InitializeComponent; StopServiceAsync stops the service by
        /// this same name through ServiceName.
        /// </summary>
        public const string WindowsServiceName = "welderiadocsvc";
        /// <summary>
        /// Assigned in OnStart after the endpoints and the device watcher are started; every
        /// handler that relays an event to clients uses this one instance, as does OnStop.
        /// </summary>
        private DocumentServicesNotificationsService _documentServicesNotificationService;
        private System.ComponentModel.IContainer components;
        #endregion

        /// <summary>
        /// Only runs the designer setup; endpoints, handlers and timers are set up in OnStart, not
        /// here.
        /// </summary>
        public welderiaService()
        {
            this.InitializeComponent();
        }

        #region Component Designer generated code
        /// <summary>
        /// The designer container is disposed only on an explicit Dispose; the base class then
        /// releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = WindowsServiceName;
        }
        #endregion

        #region Service Control
        /// <summary>
        /// Declared async void because ServiceBase.OnStart returns nothing. The method hands
        /// control back to the service control manager at the first await that does not finish at
        /// once, the local source load. The license restore, the timers and the start-up checks
        /// therefore finish after start has already been reported.
        /// </summary>
        protected override async void OnStart(string[] args)
        {
            // Full computer name, used only in the start-up log messages below.
            string environment = obdaLor.Model.Common.Helpers.NetworkBrowser.FullComputerName();
            welderiaWCFServiceClient.Version = string.Format("{0} - {1}", DeploymentManager.AssemblyProduct, DeploymentManager.AssemblyFileVersion);
            welderiaWCFServiceClient.EndpointAddress = ServiceSettings.Default.WebServiceAddress;

            // init event log
            this.EventLog.Source = "welderia";
            this.EventLog.WriteServiceInfo("Service started.");

            // init internationalization
            var ci = Thread.CurrentThread.CurrentCulture;
            // Chooses the resource language from the name of the current thread culture's compare
            // info. A name containing "EN-", such as "en-US", gives English, and "FR-", such as
            // "fr-CA", gives French. Any other culture, such as "de-DE", falls back to English,
            // and so do neutral names without a hyphen, such as "fr".
            try
            {
                // english
                if (ci.CompareInfo.Name.ToUpper().Contains("EN-") == true)
                {
                    ResourceStrings.eLanguage = obdaLor.Model.Common.Enums.Language.English;
                }
                // french
                else if (ci.CompareInfo.Name.ToUpper().Contains("FR-") == true)
                {
                    ResourceStrings.eLanguage = obdaLor.Model.Common.Enums.Language.French;
                }
                else
                {
                    ResourceStrings.eLanguage = obdaLor.Model.Common.Enums.Language.English;
                }
                
            }
            catch
            {
                // A failure while reading the culture still leaves English set, and the failure is
                // logged.
                ResourceStrings.eLanguage = obdaLor.Model.Common.Enums.Language.English;
                this.EventLog.WriteServiceInfo("Error load language resources.");
            }

            // host service 
            bool fatalException = false;
            // Everything in this block is fatal. The three host endpoints and the local source
            // load rethrow with a context message, and the outer catch logs and stops the service.
            // Only a device watcher failure is logged and allowed to continue.
            try
            {
                // start setting service, allow client to find this service if our service object has changed
                try
                {
                    // Each endpoint start is wrapped so the rethrown exception names which
                    // endpoint failed and on which computer, with the original kept as the inner
                    // exception.
                    ServiceSettingsHost.StartHost();
                    this.EventLog.WriteServiceInfo(string.Format("Settings host endpoint started at {0}.", environment));
                }
                catch (Exception eStart)
                {
                    string msg = string.Format("Failed to start settings host endpoint at {0}.", environment);
                    throw new Exception(msg, eStart);
                }

                // The Faulted handler attached here calls HostServiceFactory.StartHost again and
                // logs whether its bool result reports a restart.
                try
                {
                    // start host contract
                    HostServiceFactory.StartHost();
                    // re/start host if the host communication channel faults
                    HostServiceFactory.Host.Faulted += new EventHandler(OnDocumentServicesHostFaulted);
                    this.EventLog.WriteServiceInfo(string.Format("Document service endpoint started at {0}.", environment));
                }
                catch (Exception eStart)
                {
                    string msg = string.Format("Failed to start the document service endpoint at {0}.", environment);
                    throw new Exception(msg, eStart);
                }

                try
                {
                    // start local callback waiting for registered clients
                    HostServiceCallbackFactory.StartHost();
                    this.EventLog.WriteServiceInfo(string.Format("Callback service endpoint started at {0}.", environment));
                }
                catch (Exception eStart)
                {
                    string msg = string.Format("Failed to start the callback service endpoint {0}.", environment);
                    throw new Exception(msg, eStart);
                }
                // Device watching is optional: a failure here is only logged, and start continues
                // without device change notices.
                try
                {
                    // device state changed detection
                    this._devicesChangedDetection = new DevicesStateChangedDetection();
                    // Each event that arrives from the USB WMI watcher is passed to
                    // DevicesChanged, which logs it and publishes an attached-devices-changed
                    // notice.
                    this._devicesChangedDetection.USBManagementEventWatcher.EventArrived +=
                          new EventArrivedEventHandler(this.DevicesChanged);
                    this._devicesChangedDetection.USBManagementEventWatcher.Start();
                    this.EventLog.WriteServiceInfo(string.Format("Device management event watcher started at {0}.", environment));
                }
                catch (Exception eWatcher)
                {
                    string msg = string.Format("Failed to start the device management event watcher at {0}.", environment);
                    this.EventLog.WriteServiceError(msg, eWatcher);
                }

                // hook up event handling
                DocumentDataCores.OnInternetException += DocumentDataCores_OnInternetException;
                DocumentDataCores.OnContentSourcesInitialized += DocumentDataCores_OnContentSourcesInitialized;
                DocumentDataCores.OnDataException += DocumentDataCores_OnDataException;
                DocumentDataCores.OnUserLoggedIn += DocumentDataCores_OnUserLoggedIn;
                DocumentDataCores.OnUserLoggedOut += DocumentDataCores_OnUserLoggedOut;
                DocumentDataCores.OnUserPinged += DocumentDataCores_OnUserPinged;
                DocumentDataCores.OnServiceOrderRefreshed += DocumentDataCores_OnServiceOrderRefreshed;

                // Created before the source load below, so handlers that relay events raised
                // during that load have an instance to publish through.
                this._documentServicesNotificationService = new DocumentServicesNotificationsService();
                // hook up notification callback service.

                DocumentServices.OnMachineIDRegistered += OnMachineIDRegistered;
                DocumentServices.OnDataCoreInstalled += OnDataCoreInstalled;
                DocumentServices.OnDataCoreLoaded += OnDataCoreLoaded;
                DocumentServices.OnDataCoreRefreshed += OnDataCoreRefreshed;
                DocumentServices.OnCheckedPriceUpdateAvailable += OnPriceUpdateAvailable;
                DocumentServices.OnPriceUpdateProgress += DocumentServices_OnPriceUpdateProgress;
                DocumentServices.OnPriceUpdateCompleted += DocumentServices_OnPriceUpdateCompleted;
                DocumentServices.OnPriceUpdateAborted += DocumentServices_OnPriceUpdateAborted;
                DocumentServices.OnRemoteConnectionsTestCompleted += DocumentServices_OnRemoteConnectionsTestCompleted;

                // hoop up settings change event handling for all host activities
                ServiceSettings.Default.PropertyChanged += this.OnDefaultSettingChanged;

                // check data core sources
                if (ServiceSettings.Default.DataCoreSources == null)
                {
                    ServiceSettings.Default.DataCoreSources = new StringCollection();
                    ServiceSettings.Default.Save();
                }

                // create a global proxy address if there is one defined in the service settings
                ServicesSettingsImplementation.CreateGlobalProxyAddress();

                // if a global proxy is being used then notify it
                if (Core.GlobalProxyAddress != string.Empty)
                {
                    this.EventLog.WriteServiceInfo(string.Format(@"Using global proxy address of ""{0}"" to connect to remote internet services.", Core.GlobalProxyAddress));
                }

                // load previously stored data core sources
                if (ServiceSettings.Default.DataCoreSources.Count > 0)
                {
                    DataCoreSources dataCoreSources;
                    // If the stored strings cannot be parsed, the setting is replaced with an
                    // empty serialized set, which the load below then saves, so the same strings
                    // are not parsed again on the next start.
                    try
                    {
                        dataCoreSources = new DataCoreSources(ServiceSettings.Default.DataCoreSources);
                    }
                    catch (Exception)
                    {
                        dataCoreSources = new DataCoreSources();
                        ServiceSettings.Default.DataCoreSources = dataCoreSources.Serialize();
                    }

                    // The count in the heading comes from the settings collection, while the
                    // detail entries come from the parsed set, each numbered from 1 by counter.
                    string message = string.Format("Loaded {0} data core sources references saved from previous session. Detail:", ServiceSettings.Default.DataCoreSources.Count) + Environment.NewLine;
                    int counter = 1;
                    foreach (DataCoreSource dataCoreSource in dataCoreSources)
                    {
                        message += string.Format("{0}: Machine: {1}, Device {2}, Drive: {3}, Path: {4}, Service: {5}, Region {6}, Order {7}",
                        counter,
                        dataCoreSource.MachineName,
                        dataCoreSource.DeviceID,
                        dataCoreSource.DriveLetter,
                        dataCoreSource.RootPath,
                        dataCoreSource.eService,
                        dataCoreSource.ePriceRegion,
                        dataCoreSource.OrderNum);

                        counter++;
                    }
                    this.EventLog.WriteServiceInfo(message);

                }
                // insert data cores
                try
                {
                    // Runs the scan on a worker task; any failure is wrapped and treated as fatal
                    // by the outer catch.
                    await this.LoadLocalDataCoreSourcesAsync();

                }
                catch (Exception e)
                {
                    throw new Exception("Error loading local data core sources.", e);
                }

                // Informational only: start continues with no data cores.
                if (DocumentDataCores.DataCores.Count == 0)
                    this.EventLog.WriteServiceInfo("There are no data cores installed on this machine.");


                // restore data core source serial number into application settings if settings value was cleared
                if (string.IsNullOrEmpty(ServiceSettings.Default.License) == true)
                {
                    foreach (DataCore dataCore in DocumentDataCores.DataCores)
                    {
                        string license = dataCore.License;
                        if (license != string.Empty)
                        {
                            ServiceSettings.Default.License = license;
                            ServiceSettings.Default.Save();
                            this.EventLog.WriteServiceInfo(@"Serial number missing from service settings. Extracted serial number from existing databases and wrote value back to service settings.");
                            break;
                        }
                    }
                }

                // start the timer that will perioddically publish a connection ping
                this._connectionPingTimer = new System.Timers.Timer();
                // set up variable that will prevent elapsed event handler going out of scope before scope is finished
                GC.KeepAlive(this._connectionPingTimer);
                // initialize the timer and fire it
                this._connectionPingTimer.AutoReset = true;
                // Pings every 15 seconds per the interval field. AutoReset keeps the timer
                // repeating, and with no SynchronizingObject, Elapsed runs on a thread-pool
                // thread, so this handler may run alongside others.
                this._connectionPingTimer.Interval = this._connectionPingTimerInterval.TotalMilliseconds;
                this._connectionPingTimer.Elapsed += new ElapsedEventHandler(this.OnConnectionPingTimerElapsed);
                this._connectionPingTimer.Start();

                // start the timer that will perioddically check for updates
                this._checkUpdateTimer = new System.Timers.Timer();
                // set up variable that will prevent elapsed event handler going out of scope before scope is finished
                GC.KeepAlive(this._checkUpdateTimer);
                // initialize the timer and fire it
                this._checkUpdateTimer.AutoReset = true;
                // Hourly interval; the handler itself skips Saturdays and Sundays and runs only
                // when a license is set.
                this._checkUpdateTimer.Interval = this._checkUpdateTimerInterval.TotalMilliseconds;
                this._checkUpdateTimer.Elapsed += new ElapsedEventHandler(this.OnCheckUpdateTimerElapsed);
                this._checkUpdateTimer.Start();

                // start the timer that will perioddically perform updateavailable notifications.
                this._updateAvailableNotificationsTimer = new System.Timers.Timer();
                // set up variable that will prevent elapsed event handler going out of scope before scope is finished
                GC.KeepAlive(this._updateAvailableNotificationsTimer);
                // initialize the timer and fire it
                this._updateAvailableNotificationsTimer.AutoReset = true;
                // Every 30 seconds the pooled update notices are published again, until a progress
                // event for their order removes them.
                this._updateAvailableNotificationsTimer.Interval = this._notificationsTimerInterval.TotalMilliseconds;
                this._updateAvailableNotificationsTimer.Elapsed += new ElapsedEventHandler(this.OnUpdateAvailableNotificationsTimerElapsed);
                this._updateAvailableNotificationsTimer.Start();

                // start the timer that will perioddically check for os/application upgrades
                this._checkUpgradeAvailableTimer = new System.Timers.Timer();
                // set up variable that will prevent elapsed event handler going out of scope before scope is finished
                GC.KeepAlive(this._checkUpgradeAvailableTimer);
                // initialize the timer and fire it
                this._checkUpgradeAvailableTimer.AutoReset = true;
                // Every 12 hours a fresh DeploymentManager upgrade check is started.
                this._checkUpgradeAvailableTimer.Interval = this._checkUpgradeAvailableTimerInterval.TotalMilliseconds;
                this._checkUpgradeAvailableTimer.Elapsed += new ElapsedEventHandler(this.OnCheckUpgradeAvailableTimerElapsed);
                this._checkUpgradeAvailableTimer.Start();

                this.EventLog.WriteServiceInfo("Load completed.");

                // call check for updates
                this.EventLog.WriteServiceInfo("Checked for price updates at startup");
                // A System.Timers.Timer raises its first Elapsed only after one full interval.
                // These direct calls cover start-up instead of waiting an hour for prices and
                // twelve hours for upgrades.
                this.CheckUpdates();

                // call check for os/application upgrades
                this.EventLog.WriteServiceInfo("Checked for welderia EvraNix software upgrade at startup");
                // CheckAppVersion is async void and is not awaited, so start finishes while the
                // upgrade check runs.
                this.CheckAppVersion();
            }
            catch (Exception e)
            {
                // Each start stage wraps its error with a message naming the endpoint and
                // computer. The list filled by Utils.ExpandExceptionMsg is joined one entry per
                // line into a single event log message.
                List<string> exceptionMessages = new List<string>();
                Utils.ExpandExceptionMsg(ref exceptionMessages, e);
                string msg = "";
                foreach (string exceptionMessage in exceptionMessages)
                {
                    msg += exceptionMessage + Environment.NewLine;
                }
                this.EventLog.WriteServiceError(msg, e);
                fatalException = true;
            }

            // The stop request goes through the service control manager on a worker task. OnStop
            // then runs its shutdown steps, each of which tolerates its own failure.
            if (fatalException == true)
            {
                this.EventLog.WriteServiceInfo("Stopped service after fatal exception.");
                // stop service properly
                await this.StopServiceAsync();
            }
        }

        /// <summary>
        /// Each shutdown step has its own try, so one failure does not skip the rest. Failures are
        /// collected into one text and logged as a single error, and an empty text means every step
        /// succeeded. Clients get the shutdown notice first, then the document, callback and
        /// settings hosts close, then the data cores.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                string message = string.Empty;

                try
                {
                    // stop document services notifcation service
                    this._documentServicesNotificationService.PublishEndpointShutdown(obdaLor.Model.Common.Helpers.NetworkBrowser.FullComputerName(), null);
                }
                catch
                {
                    message += "Document services publish Notification endpoint failed to shutdown properly." + Environment.NewLine;
                }

                try
                {
                    // stop document service host endpoint
                    HostServiceFactory.ShutDownHost();
                }
                catch
                {
                    message += "Document hosting service endpoint failed to shutdown properly." + Environment.NewLine;
                }

                try
                {
                    HostServiceCallbackFactory.ShutDownHost();
                }
                catch
                {
                    message += "Callback service endpoint failed to shutdown properly." + Environment.NewLine;
                }

                try
                {
                    ServiceSettingsHost.ShutDownHost();
                }
                catch
                {
                    message += "Settings service endpoint failed to shutdown properly." + Environment.NewLine;
                }

                try
                {
                    // close all available data core files
                    DocumentDataCores.CloseDataCores();
                }
                catch
                {
                    message += "Document content services endpoint failed to shutdown properly." + Environment.NewLine;
                }

                // send completed message
                if (message == string.Empty)
                    this.EventLog.WriteServiceInfo("Service stopped successfully.");
                else
                    this.EventLog.WriteServiceError("Service did not stop successfully.", new Exception(message));
            }
            catch (Exception e)
            {
                // send failed message
                this.EventLog.WriteServiceError("Service did not stop successfully.", e);
            }
            finally
            {
                // close down event log
                this.EventLog.Close();
            }
        }

        /// <summary>
        /// Asks the service control manager to stop the named service and waits up to 15 seconds
        /// for Stopped. A timeout or any other failure is logged, not rethrown.
        /// </summary>
        private void StopService(string serviceName)
        {
            using (ServiceController serviceController = new ServiceController(serviceName))
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(15000);
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    this.EventLog.WriteServiceInfo("Service stopped.");
                }
                catch (Exception e)
                {
                    this.EventLog.WriteServiceError(string.Format("Failed to stop service. {0}", e.Message), e);
                }
            }
        }
        #endregion

        #region Core Utility Functions

        #region Check Updates
        /// <summary>
        /// Used once at start-up and logs its own errors. AutoCheckUpdates, the timer's variant,
        /// runs the same check on a worker task without its own catch.
        /// </summary>
        private void CheckUpdates()
        {
            try
            {
                DocumentDataCores.CheckUpdates();
            }
            catch (Exception e)
            {
                this.EventLog.WriteServiceError("Error checking for price update.", e);
            }
        }
        #endregion

        #region Check App Version
        /// <summary>
        /// Each call, once at start and then every 12 hours, creates a new DeploymentManager with
        /// its own subscription. When it finds an update it raises OnUpdateAvailable, which logs a
        /// warning and relays the version and location to clients.
        /// </summary>
        private async void CheckAppVersion()
        {
            this.EventLog.WriteServiceInfo("Checked for availability of new version for welderia evranix.");
            DeploymentManager dm = new DeploymentManager(
                  "http://deploy.example/install.winservice.v4.5/documentservice.application",
                  "http://deploy.example");
            dm.OnUpdateAvailable += new DeploymentManager.UpdateAvailableEventHandler(this.OnUpdateAvailable);
            await TaskEx.Run(() => dm.UpdateCheckAsync());
        }
        #endregion

        #region Send Email
        /// <summary>
        /// Sends nothing and returns quietly unless server, user name and password are all set. A
        /// port of zero or less leaves SmtpClient on its default port. For a price-check event the
        /// body gains one detail line with service, region, order number and this machine's name.
        /// </summary>
        private void SendEmail(DataCore dataCore, string subject, string message, object param)
        {
            // must have credentials
            if (string.IsNullOrEmpty(ServiceSettings.Default.EmailServer))
                return;

            if (string.IsNullOrEmpty(ServiceSettings.Default.EmailUserName))
                return;

            if (string.IsNullOrEmpty(ServiceSettings.Default.EmailPassword))
                return;

            // get client
            SmtpClient smtpClient = new SmtpClient(ServiceSettings.Default.EmailServer);

            if (ServiceSettings.Default.EmailPort > 0)
                smtpClient.Port = ServiceSettings.Default.EmailPort;

            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            smtpClient.EnableSsl = ServiceSettings.Default.EmailUseSSL;
            // SmtpClient reads Timeout as milliseconds.
            smtpClient.Timeout = ServiceSettings.Default.EmailTimeout;

            // get credentials
            string userName = ServiceSettings.Default.EmailUserName;
            string password = ServiceSettings.Default.EmailPassword;
            smtpClient.UseDefaultCredentials = false; // this is extremely important for this credential based authentication
            smtpClient.Credentials = new NetworkCredential(userName, password);

            // get identity
            string fromAddress = ServiceSettings.Default.EmailFromAddress;
            string toAddress = ServiceSettings.Default.EmailToAddress;

            // Only CheckedPriceUpdateAvailableEventArgs adds details; any other param, including
            // null, leaves the message as given.
            if (param is CheckedPriceUpdateAvailableEventArgs)
            {
                CheckedPriceUpdateAvailableEventArgs e = (CheckedPriceUpdateAvailableEventArgs)param;
                message = message + Environment.NewLine +
                    string.Format("Service: {0}, Region: {1}, Order #: {2}, Machine: {3}",
                    dataCore.eService, dataCore.ePriceRegion, e.OrderNumber, Environment.MachineName);
            }

            // Client and message are both disposed after Send. A failed send throws to the caller;
            // in OnPriceUpdateAvailable that lands in its catch and then its finally.
            using (smtpClient)
            using (MailMessage msg = new MailMessage(fromAddress, toAddress, subject, message))
            {
                smtpClient.Send(msg);
            }
        }

        #endregion

        #region Event Handling
        /// <summary>
        /// The event arg when the attached device state has changed.
        /// </summary>
        /// <param name="sender">The caller</param>
        /// <param name="e">The event arg</param>
        private void DevicesChanged(object sender, EventArrivedEventArgs e)
        {
            // Each event from the watcher produces one log entry and one client notice.
            this.EventLog.WriteServiceInfo("USB management service detected that the status of an attached device has changed.");
            this._documentServicesNotificationService.PublishAttachedDevicesChanged();
        }

        /// <summary>
        /// The connection ping event trigger handler.
        /// </summary>
        /// <param name="sender">The caller</param>
        /// <param name="e">The event arg</param>
        private void OnConnectionPingTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // publish connection ping via callback service
            this._documentServicesNotificationService.PublishConnectionPing(obdaLor.Model.Common.Helpers.NetworkBrowser.FullComputerName(), DateTime.Now);
        }

        /// <summary>
        /// The check update trigger event handler.
        /// </summary>
        /// <param name="sender">The caller</param>
        /// <param name="e">The event arg</param>
        private async void OnCheckUpdateTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // checking price update on weekday only
            DateTime now = DateTime.Now;
            // The day comes from local time, so a tick at 00:30 on Saturday is skipped while one
            // at 23:30 on Friday runs.
            if ((now.DayOfWeek == DayOfWeek.Saturday) || (now.DayOfWeek == DayOfWeek.Sunday))
            {
                // do nothing on weekkend day
                return;
            }

            // Without a stored license the check does not run, and an error is logged on every
            // weekday tick, up to 24 entries a day.
            if (string.IsNullOrEmpty(ServiceSettings.Default.License) == true)
            {
                this.EventLog.WriteServiceError("Check update timer tripped. Update did not run.", new Exception("Service has not been assigned a serial number."));
                return;
            }

            this.EventLog.WriteServiceInfo("Started price update check.");
            // Runs DocumentDataCores.CheckUpdates on a worker task and awaits it inside this async
            // void handler.
            await this.AutoCheckUpdates();
        }

        /// <summary>
        /// OnUpdateAvailableNotificationsTimerElapsed
        /// </summary>
        /// <param name="sender">The caller</param>
        /// <param name="e">The event arg</param>
        private void OnUpdateAvailableNotificationsTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Republishes each pooled notice with a positive document count. Entries are added
            // only by OnPriceUpdateAvailable, and only when AutoRunUpdate is off.
            _updateAvailableNotifications.FireNotifications();
        }

        /// <summary>
        /// The check os/application upgrade trigger handler.
        /// </summary>
        /// <param name="sender">The caller</param>
        /// <param name="e">The event arg</param>
        private void OnCheckUpgradeAvailableTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.CheckAppVersion();
        }

        /// <summary>
        /// The machine id registration result event trigger handler.
        /// </summary>
        /// <param name="e">The event argument</param>
        private void OnMachineIDRegistered(DocumentServices.MachineIDRegisteredEventArgs e)
        {
            // Publishes to clients first, then builds the log text. A registration counts as
            // failed when Result is false or an Error is present, and only failures are written to
            // the event log.
            try
            {
                // The order number is sent as text; the device ID comes from the service order's
                // sMachineID.
                this._documentServicesNotificationService.PublishMachineIDRegistered(e.Machine, e.ServiceOrder.iNumber.ToString(), e.ServiceOrder.sMachineID, e.Result, e.Error);

                // local logging
                string message = "Machine ID registration." + Environment.NewLine;
                message += string.Format("Machine: {0}", e.Machine) + Environment.NewLine;
                message += string.Format("Device ID: {0}", e.ServiceOrder.sMachineID) + Environment.NewLine;
                message += string.Format("Order Number: {0}", e.ServiceOrder.iNumber) + Environment.NewLine;

                if ((e.Result == false) || (e.Error != null))
                {
                    message += "Failed." + Environment.NewLine;

                    if (e.Error != null)
                        this.EventLog.WriteServiceError(message, e.Error);
                    else
                        this.EventLog.WriteServiceError(message, null);
                }
                else
                {
                    message += "Succeeded." + Environment.NewLine;
                }
            }
            catch (Exception)
            {
                this.EventLog.WriteServiceError("Failed to register machine id.", e.Error);
            }
        }

        /// <summary>
        /// The data core installation complete event trigger handler.
        /// </summary>
        /// <param name="e">The event argument</param>
        private async void OnDataCoreInstalled(DocumentServices.DataCoreInstalledEventArgs e)
        {
            // Nothing is done when the event carries no service order. Otherwise the data core is
            // installed on a worker task first, and clients are told only after that completes. A
            // failed install skips the notice and is logged instead.
            try
            {
                // local logging
                if (e.ServiceOrder != null)
                {
                    // load created data core
                    Service service = (Service)e.ServiceOrder.iService;
                    PriceRegion ePriceRegion = (PriceRegion)e.ServiceOrder.iPriceRegion;

                    await this.InsertDataCore(e.RootPath, e.ServiceOrder);

                    this._documentServicesNotificationService.PublishDataCoreInstalled(e.Machine, e.RootPath, e.ServiceOrder.iNumber.ToString(), e.Result, e.Error);

                    // log service order
                    string message = this.EventLog.FormatMessage("Data core installed.", service, ePriceRegion,
                    e.ServiceOrder.sMachineID, "", e.ServiceOrder.iNumber);
                    this.EventLog.WriteServiceInfo(message);
                }
            }
            catch (Exception ex)
            {
                // local logging
                this.EventLog.WriteServiceError("Data core installation failed.", ex);
            }
        }

        /// <summary>
        /// The data core load complete event trigger handler.
        /// </summary>
        /// <param name="e">The event argument</param>
        private void OnDataCoreLoaded(DocumentServices.DataCoreLoadedEventArgs e)
        {

            // Records the loaded source in settings once. The candidate is serialized and compared
            // as a string with each stored entry, so a match needs identical serialized text and a
            // duplicate is not added again. If any step fails, the error is logged and clients
            // receive a failed data-core-installed notice for this order.
            try
            {
                // save data core source to service settings
                DataCoreSource dataCoreSource = new DataCoreSource
                {
                    DeviceID = e.MachineID,
                    DriveLetter = e.DriveLetter,
                    eLanguage = e.eLanguage,
                    ePriceRegion = e.ePriceRegion,
                    eService = e.eService,
                    MachineName = e.MachineName,
                    OrderNum = e.OrderNum,
                    RootPath = e.RootPath
                };

                // Guards the search loop against a null collection, as OnStart does.
                if (ServiceSettings.Default.DataCoreSources == null)
                {
                    ServiceSettings.Default.DataCoreSources = new StringCollection();
                    ServiceSettings.Default.Save();
                }

                // Stays -1 when no stored string equals the candidate; that is the signal to
                // append.
                int index = -1;
                for (int counter = 0; counter < ServiceSettings.Default.DataCoreSources.Count; counter++)
                {
                    try
                    {
                        string s = ServiceSettings.Default.DataCoreSources[counter];
                        // The candidate is serialized again for each comparison.
                        if (s != dataCoreSource.Serialize())
                        {
                            continue;
                        }
                        index = counter;
                        break;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error locating loaded data core source in existing data core sources.", ex);
                    }                    
                }

                // if not found exist, insert new data core
                if (index == -1)
                {
                    try
                    {
                        // Appended and saved immediately, so the stored list includes this source
                        // the next time settings are read.
                        ServiceSettings.Default.DataCoreSources.Add(dataCoreSource.Serialize());
                        ServiceSettings.Default.Save();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error saving loaded data core source into existing data core sources.", ex);
                    }
                }

                    // local logging
                    string message = this.EventLog.FormatMessage("Data core loaded.", e.eService, e.ePriceRegion,
                    e.MachineID, "", e.OrderNum);

                this.EventLog.WriteServiceInfo(message);

            }
            catch (Exception ex)
            {
                string message = this.EventLog.FormatMessage("Error loading data core.", e.eService, e.ePriceRegion, e.MachineID, e.DriveLetter, e.OrderNum);
                this.EventLog.WriteServiceError(message, ex);
                // fire error notification 
                this._documentServicesNotificationService.PublishDataCoreInstalled(e.MachineName, e.RootPath, e.OrderNum.ToString(), false, ex);
            }
        }

        /// <summary>
        /// The data core refresh complete event trigger handler.
        /// </summary>
        /// <param name="e">The event argument</param>
        private void OnDataCoreRefreshed(DocumentServices.DataCoreRefreshedEventArgs e)
        {
            // fire notification event
            this._documentServicesNotificationService.PublishServiceOrderRefreshed(e.MachineName, e.OrderNum.ToString());
        }

        /// <summary>
        /// The check price update complete event trigger handler.
        /// </summary>
        /// <param name="e">The event argument</param>
        private async void OnPriceUpdateAvailable(CheckedPriceUpdateAvailableEventArgs e)
        {
            // A price check result is handled in order: find the data core for the order, stop on
            // a reported error, email and stop when no documents need updating, otherwise run the
            // update now or pool a notice. The finally publishes the result to clients on every
            // path. That includes the early returns and a failure in Convert.ToInt32 when the
            // order number is not numeric.
            string message = "";
            try
            {
                // The order number arrives as text; "1234" finds the core with order 1234. No
                // match returns early, and the finally still publishes.
                DataCore dataCore = DocumentDataCores.GetDataCore(Convert.ToInt32(e.OrderNumber));
                if (dataCore == null)
                    return;
                message += this.EventLog.FormatMessage("Price update check completed.",
                dataCore.eService, dataCore.ePriceRegion,
                dataCore.DeviceID, dataCore.DriveLetter, dataCore.OrderNum);
                // A reported error is logged with the data core details; nothing is emailed or
                // pooled.
                if (e.Error != null)
                {
                    this.EventLog.WriteServiceError(message + Environment.NewLine + "Errors encountered.", e.Error);
                    return;
                }

                // From here, message is rebuilt as the email body. The following lines append what
                // was done, and the whole text is logged at the end.
                if (e.DocumentCount > 0)
                {
                    message = "welderia EvraNix has checked for a price update." + Environment.NewLine;
                    message += string.Format("Update available. There are {0} documents that need updating.",
                    e.DocumentCount) + Environment.NewLine;

                    // email all log links to IT department
                    this.SendEmail(dataCore, "welderia EvraNix Notification", message, e);
                }
                else
                {
                    // no notification required because there are no documents to update
                    message = "welderia EvraNix has checked for a price update." + Environment.NewLine;
                    // Zero documents still sends an email when mail is configured, then logs and
                    // returns without pooling.
                    message += "Price update is not required." + Environment.NewLine;
                    // email all log links to IT department
                    this.SendEmail(dataCore, "welderia EvraNix Notification", message, e);
                    this.EventLog.WriteServiceInfo(message);
                    return;
                }
                
                // if auto run enabled
                if (ServiceSettings.Default.AutoRunUpdate == true)
                {
                    // With auto-run on, the update for this order runs on a worker task and is
                    // awaited, so the final log line is written after it returns.
                    message += "Automatic updating has been turned on. Running update." + Environment.NewLine;

                    // run automatic update if required
                    await this.RunUpdate(Convert.ToInt32(e.OrderNumber));
                }
                else
                {
                    // hook up updateavailable notification service
                    if (this._updateAvailableNotifications.DocumentServicesNotificationService == null)
                        this._updateAvailableNotifications.DocumentServicesNotificationService = this._documentServicesNotificationService;
                    // The new notice carries the data core's service and region and the event's
                    // order, machine and count. Pool membership is decided by Equals, which
                    // compares only OrderNum. A second check for order 1234 with a new count
                    // therefore keeps the earlier entry and its old count.
                    UpdateAvailableNotification notification = new UpdateAvailableNotification
                    {
                        eService = dataCore.eService,
                        ePriceRegion = dataCore.ePriceRegion,
                        OrderNum = e.OrderNumber,
                        MachineName = e.MachineName,
                        DocumentCount = e.DocumentCount,
                        Error = e.Error,
                    };

                    // The pool object itself is the lock, the same monitor FireNotifications takes
                    // with lock(this) and the progress handler takes before removing. This makes
                    // the check-and-add atomic against both.
                    lock (this._updateAvailableNotifications)
                    if 
                    (!(this._updateAvailableNotifications.Contains(notification)))
                    {
                        this._updateAvailableNotifications.Add(notification);
                        message += "Automatic updating has been turned off. Update notification added to the update notification pool." + Environment.NewLine;
                    }
                    else
                    {
                        message += "Automatic updating has been turned off. Update notification has already been added to the update notification pool." + Environment.NewLine;
                    }
                    message += "Update notifications published." + Environment.NewLine;
                    // Republishes the whole pool now, not only the new entry, instead of waiting
                    // for the next 30-second tick.
                    this._updateAvailableNotifications.FireNotifications();
                }
                this.EventLog.WriteServiceInfo(message);
            }
            catch (Exception ex)
            {
                this.EventLog.WriteServiceError("Error encountered in notification of an update available.", ex);
            }
            finally
            {
                // The event's own values are relayed, not the pooled notice; both mailing fields
                // are sent as empty strings.
                this._documentServicesNotificationService.PublishCheckedPriceUpdateAvailable(e.MachineName, e.OrderNumber, "", "", e.DocumentCount, e.Error);
            }
        }

        /// <summary>
        /// The price update progress notification event trigger handler.
        /// </summary>
        /// <param name="e">The event argument</param>
        private void DocumentServices_OnPriceUpdateProgress(PriceUpdateProgressEventArgs e)
        {
            // Any progress for an order means its update has started, so its pooled notice is
            // removed to stop the 30-second republishing. The probe sets only OrderNum, which is
            // enough because equality compares only that field.
            try
            {
                 // remove notification
                    // if a notification for updating document images exists then remove it because it is now in progress
                    UpdateAvailableNotification notification = new UpdateAvailableNotification() { OrderNum = e.OrderNumber };
                    lock (this._updateAvailableNotifications)
                    if (this._updateAvailableNotifications.Contains(notification))
                        this._updateAvailableNotifications.Remove(notification);

                // pass progress to client msg    
                this._documentServicesNotificationService.PublishPriceUpdateProgress(e.MachineName, e.OrderNumber,
                    e.Counter, e.Count, e.PageNumber, e.Message, e.Error);
            }
            catch (Exception ex)
            {
                this.EventLog.WriteServiceError("Error encountered in event OnPriceUpdateProgress.", ex);
            }
        }

        /// <summary>
        /// The price update aborted notification event trigger handler.
        /// </summary>
        /// <param name="e">The event argument</param>
        private void DocumentServices_OnPriceUpdateAborted(PriceUpdateProgressEventArgs e)
        {

            // Relays the abort to clients without a local log entry and without touching the pool.
            try
            {
                this._documentServicesNotificationService.PublishPriceUpdateAborted(e.MachineName, e.OrderNumber, e.Counter,
                    e.Count, e.Message);
            }
            catch (Exception ex)
            {
                this.EventLog.WriteServiceError("Error encountered in event OnPriceUpdateAborted.", ex);
            }
        }

        /// <summary>
        /// The price update completion notification event trigger handler.
        /// </summary>
        /// <param name="e">The event argument</param>
        private void DocumentServices_OnPriceUpdateCompleted(PriceUpdateProgressEventArgs e)
        {
            // Completed gives a success line; otherwise a completed-with-errors line, followed by
            // the error's message when one is present. The line is logged, then the counters and
            // message are relayed.
            try
            {
                // local logging
                string message = "";
                if (e.Completed == true)
                {
                    message += string.Format("Price update successfully completed for order number {0} at {1}.",
                        e.OrderNumber, e.MachineName) + Environment.NewLine;
                }
                else
                {
                    if (e.Error != null)
                    {
                        message += string.Format("Price update completed with errors for order number {0} at {1}.",
                            e.OrderNumber, e.MachineName) + Environment.NewLine;
                        message += "Exception Detail: " + e.Error.Message + Environment.NewLine;
                    }
                    else
                    {
                        message += string.Format("Price update completed with errors for order number {0} at {1}.",
                        e.OrderNumber, e.MachineName) + Environment.NewLine;
                    }
                }
                this.EventLog.WriteServiceInfo(message);

                // pass to client msg
                this._documentServicesNotificationService.PublishPriceUpdateCompleted(e.MachineName, e.OrderNumber,
                    e.Counter, e.Count, e.Message);
            }
            catch (Exception ex)
            {
                this.EventLog.WriteServiceError("Error encountered in event OnPriceUpdateCompleted.", ex);
            }
        }

        /// <summary>
        /// Labels come from Utils.GetResourceString by number. The message line is added only when
        /// it has non-whitespace text, and error entries are joined one per line. The report goes
        /// to clients as the third argument; nothing is logged locally unless building or
        /// publishing fails.
        /// </summary>
        private void DocumentServices_OnRemoteConnectionsTestCompleted(DocumentServices.RemoteConnectionsTestCompletedEventArgs e)
        {
            try
            {
                // local logging
                string message = string.Empty;
                message += Utils.GetResourceString(439) + @": " + e.Test.ToString() + Environment.NewLine;
                message += Utils.GetResourceString(345) + @": " + e.MachineName + Environment.NewLine;
                message += Utils.GetResourceString(440) + @": " + e.Passed + Environment.NewLine;
                if ((e.Message != null) && (e.Message.Trim() != string.Empty))
                    message += Utils.GetResourceString(86) + @": " + e.Message + Environment.NewLine;
                if (e.Error != null)
                {
                    List<string> expandedMessages = new List<string>();
                    Utils.ExpandExceptionMsg(ref expandedMessages, e.Error);
                    // Starts from an empty string and appends each entry followed by
                    // Environment.NewLine; two entries A and B give A, a newline, B, a newline.
                    string errors = expandedMessages.Aggregate("",
                        (current, expandedExceptionMessage) => current + (expandedExceptionMessage + Environment.NewLine));
                    message += Utils.GetResourceString(194) + @": " + errors;
                }
                
                // fires RemoteConnectionsTestCompleteDelegate
                this._documentServicesNotificationService.PublishRemoteConnectionsTestCompleted(e.MachineName, e.Passed, message);
            }
            catch (Exception ex)
            {
                this.EventLog.WriteServiceError("Error encountered in event OnRemoteConnectionsTestCompleted.", ex);
            }
        }


        /// <summary>
        /// A null ServiceOrder marks a failed validation, which is only logged with the order
        /// number; clients hear only about successful refreshes.
        /// </summary>
        private void DocumentDataCores_OnServiceOrderRefreshed(DocumentDataCores.ServiceOrderRefreshedEventArgs e)
        {
            try
            {
                // service order will be null if the validation failed
                if (e.ServiceOrder == null)
                {
                    this.EventLog.WriteServiceError(string.Format("Error validating service order {0}.", e.OrderNumber), null);
                }
                else
                {
                    // log it
                    string message = this.EventLog.FormatMessage("Validated service order.",
                        (Service)e.ServiceOrder.iService, (PriceRegion)e.ServiceOrder.iPriceRegion,
                        e.ServiceOrder.sMachineID, string.Empty, e.ServiceOrder.iNumber);
                    this.EventLog.WriteServiceInfo(message);

                    // fire notification for connected clients
                    this._documentServicesNotificationService.PublishServiceOrderRefreshed(
                        obdaLor.Model.Common.Helpers.NetworkBrowser.FullComputerName(), e.ServiceOrder.iNumber.ToString());
                }
            }
            catch (Exception ex)
            {
                this.EventLog.WriteServiceError("Error encountered in event OnServiceOrderRefreshed.", ex);
            }
        }

        /// <summary>
        /// Pings are accepted and ignored.
        /// </summary>
        private void DocumentDataCores_OnUserPinged(DocumentDataCores.LoginUserEventArgs e)
        {
            
        }

        /// <summary>
        /// DateTime.MaxValue in LoginDate is treated as no time given and replaced with the current
        /// local time. The event arguments object itself is changed, so the published time is the
        /// moment of handling.
        /// </summary>
        private void DocumentDataCores_OnUserLoggedOut(DocumentDataCores.LoginUserEventArgs e)
        {
            try
            {
                // local logging
                if (e.LoginDate == DateTime.MaxValue)
                {
                    e.LoginDate = DateTime.Now;
                }
                string message = this.EventLog.FormatMessage(string.Format("User {0} logout from {1}", e.UserName, e.MachineName),
                    e.Service, e.PriceRegion,
                    string.Empty, e.DriveLetter, e.OrderNumber);
                this.EventLog.WriteServiceInfo(message);

                // Service and region are sent as their integer codes.
                this._documentServicesNotificationService.PublishUserLogout((int)e.Service, (int)e.PriceRegion,
                        e.OrderNumber, e.UserName, e.MachineName, e.LoginDate);
            }
            catch (Exception ex)
            {
                this.EventLog.WriteServiceError("Error encountered in event OnUserLoggedOut.", ex);
            }
           
        }

        /// <summary>
        /// Mirrors the logout handler: the same MaxValue substitution, log format and integer
        /// codes, published as a login.
        /// </summary>
        private void DocumentDataCores_OnUserLoggedIn(DocumentDataCores.LoginUserEventArgs e)
        {
            try
            {
                // local logging
                if (e.LoginDate == DateTime.MaxValue)
                {
                    e.LoginDate = DateTime.Now;
                }
                string message = this.EventLog.FormatMessage(string.Format("User {0} login from {1}", e.UserName, e.MachineName),
                    e.Service, e.PriceRegion,
                    string.Empty, e.DriveLetter, e.OrderNumber);
                this.EventLog.WriteServiceInfo(message);

                this._documentServicesNotificationService.PublishUserLogin((int)e.Service, (int)e.PriceRegion,
                        e.OrderNumber, e.UserName, e.MachineName, e.LoginDate);
            }
            catch (Exception ex)
            {
                this.EventLog.WriteServiceError("Error encountered in event OnUserLoggedIn.", ex);
            }
        }

        /// <summary>
        /// Clients receive a failed data-core-installed notice, with no error object, for the core
        /// found by service and region. The local log uses order 0 and passes the database path
        /// where other calls pass a drive letter. The event message is appended only when it is not
        /// empty.
        /// </summary>
        private void DocumentDataCores_OnDataException(DocumentDataCores.DataExceptionEventArgs e)
        {
            // publish date probably corrupt if the machine is connected
            DataCore dataCore = DocumentDataCores.GetDataCore(e.Service, e.PriceRegion);
            if (dataCore != null)
                this._documentServicesNotificationService.PublishDataCoreInstalled(obdaLor.Model.Common.Helpers.NetworkBrowser.FullComputerName(), e.DatabasePath, dataCore.OrderNum.ToString(), false, null);

            // local logging
            string message = this.EventLog.FormatMessage("Document data core data error.", e.Service, e.PriceRegion,
                    string.Empty, e.DatabasePath, 0);
            if (e.Message != string.Empty)
                message += e.Message + Environment.NewLine;

            this.EventLog.WriteServiceError(message, e.Exception);
        }

        /// <summary>
        /// Content source initialization needs no action here.
        /// </summary>
        private void DocumentDataCores_OnContentSourcesInitialized(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The local loop-back internet error notification event trigger handler.
        /// </summary>
        /// <param name="e">The event argument</param>
        private void DocumentDataCores_OnInternetException(Exception e)
        {
            this.EventLog.WriteServiceError("Internet error.", e);
        }

        /// <summary>
        /// Passes its arguments straight to clients without looking up or checking the order.
        /// </summary>
        public void OnServiceOrderRefreshed(string machineName, string orderNumber)
        {
            // notify callback if there is one
            this._documentServicesNotificationService.PublishServiceOrderRefreshed(machineName, orderNumber);
        }


        #region Load Local Database Functions

        /// <summary>
        /// Runs the scan on a worker task, so OnStart's await can return control while the scan
        /// runs.
        /// </summary>
        private async Task LoadLocalDataCoreSourcesAsync()
        {
            await TaskEx.Run(() => LoadLocalDataCoreSources());
        }

        /// <summary>
        /// Load all local data cores.
        /// </summary>

        private void LoadLocalDataCoreSources()
        {
            // start initializing content sources from local network and local disk drives
            DataCoreSources activelyLoadedDataCores = DocumentDataCores.LoadLocalDataCoreSources(); // there is one function to find content from devices and from disk

            // update existing and non existing data sources
            if (activelyLoadedDataCores.Count == 0)
            {
                // A scan that finds nothing stores an empty collection, keeping the stored list
                // non-null.
                ServiceSettings.Default.DataCoreSources = new StringCollection(); // must not be null
            }
            else
            {
                // The stored list becomes exactly what the scan found, so sources saved earlier
                // but not found now are dropped; the save below persists either branch.
                ServiceSettings.Default.DataCoreSources = activelyLoadedDataCores.Serialize();
            }
            ServiceSettings.Default.Save();
        }

        /// <summary>
        /// Same replace-and-save as the local scan, but starting from the given serialized sources
        /// instead of scanning.
        /// </summary>
        private async Task LoadDataCoresAsync(StringCollection strDataCoreSources)
        {
            await TaskEx.Run(() => this.LoadDataCores(strDataCoreSources));
        }
        private void LoadDataCores(StringCollection strDataCoreSources)
        {
            // start initializing content sources from local network and local disk drives
            DataCoreSources activelyLoadedDataCores = DocumentDataCores.InitDataCores(strDataCoreSources);

            // update existing and non existing data sources
            if (activelyLoadedDataCores.Count == 0)
            {
                ServiceSettings.Default.DataCoreSources = new StringCollection(); // must not be null
            }
            else
            {
                ServiceSettings.Default.DataCoreSources = activelyLoadedDataCores.Serialize();
            }
            ServiceSettings.Default.Save();
        }





        /// <summary>
        /// Verify and load local service orders.
        /// </summary>

        private async Task InsertDataCore(string rootPath, ServiceOrder serviceOrder)
        {
            // Installs on a worker task; OnDataCoreInstalled awaits it before telling clients.
            await TaskEx.Run(() => DocumentDataCores.InstallDataCore(rootPath, serviceOrder));
        }


        #endregion

        #region Update Functions

        #region Run Update

        /// <summary>
        /// Unlike CheckUpdates, exceptions are not caught here and pass to the awaiting timer
        /// handler.
        /// </summary>
        private async Task AutoCheckUpdates()
        {
            await TaskEx.Run(() => DocumentDataCores.CheckUpdates());
        }

        /// <summary>
        /// Runs the update for one order on a worker task; called from OnPriceUpdateAvailable only
        /// when AutoRunUpdate is on.
        /// </summary>
        private async Task RunUpdate(int orderNum)
        {
            await TaskEx.Run(() => DocumentDataCores.RunUpdate(orderNum));
        }       

        #endregion

        #endregion
        /// <summary>
        /// Raised by the DeploymentManager made in CheckAppVersion. Each detection, including
        /// repeats every 12 hours, is logged as a warning and relayed with the version text and
        /// location.
        /// </summary>
        private void OnUpdateAvailable(object sender, obdaLor.DeploymentManager.UpdateAvailableEventArgs e)
        {
            // log it
            this.EventLog.WriteServiceWarning(string.Format(@"New evranix application available at ""{0}"".", e.UriString));

            // call notification service to notify connected clients
            this._documentServicesNotificationService.PublishWindowsServiceUpgradeAvailable(
                obdaLor.Model.Common.Helpers.NetworkBrowser.FullComputerName(),
                e.Version.ToString(),
                e.UriString);
        }
        #endregion

        #endregion

        #region Inherited Components and Event Handlers



        /// <summary>
        /// The host restart after the host communication channel has faulted.
        /// </summary>
        /// <param name="sender">The caller</param>
        /// <param name="e">The event arg</param>
        private void OnDocumentServicesHostFaulted(object sender, EventArgs e)
        {
            // StartHost is called once per fault; its bool result only selects the log text and
            // entry type.
            if (HostServiceFactory.StartHost() == false)
            {
                this.EventLog.WriteEntry(string.Format("Document services host communication channel faulted. Could not restart host."), EventLogEntryType.Error);
            }
            else
            {
                this.EventLog.WriteEntry(string.Format("Document services host communication channel faulted. Host was restarted."), EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// The global settings change event trigger handler.
        /// </summary>
        /// <param name="sender">The caller</param>
        /// <param name="e">The event arg</param>
        private void OnDefaultSettingChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        private void UpgradeSettings()
        {
            try
            {
                // get application version from file
                Assembly assembly = Assembly.GetExecutingAssembly();
                Version fileVersion = assembly.GetName().Version;

                // update application settings with new application version if it has changed
                if (fileVersion.ToString() != ServiceSettings.Default.ApplicationVersion)
                {
                    ServiceSettings.Default.Upgrade();
                    ServiceSettings.Default.ApplicationVersion = fileVersion.ToString();
                    ServiceSettings.Default.Save();
                    EventLog.WriteEntry("Service application settings have been upgraded and saved.", EventLogEntryType.Information);
                }
            }
            catch (Exception e)
            {
                this.EventLog.WriteReaderError("Service application settings were not upgraded or saved.", e);
            }
        }

        /// <summary>
        /// Stop and start share one 15-second budget measured with Environment.TickCount; if
        /// stopping takes 4000 ms, the start wait gets 11000 ms. Any failure, including a timeout,
        /// is swallowed.
        /// </summary>
        private void RestartService(string serviceName)
        {
            using (ServiceController serviceController = new ServiceController(serviceName))
            {
                try
                {
                    int millisec1 = Environment.TickCount;
                    TimeSpan timeout = TimeSpan.FromMilliseconds(15000);

                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                    // count the rest of the timeout
                    int millisec2 = Environment.TickCount;
                    timeout = TimeSpan.FromMilliseconds(15000 - (millisec2 - millisec1));

                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs StopService on a worker task so the stop request and its 15-second wait happen off
        /// the calling thread; OnStart awaits it after a fatal error.
        /// </summary>
        private async Task StopServiceAsync()
        {
            await TaskEx.Run(() => StopService(this.ServiceName));           
        }
        #endregion
                





        #region IDocumentServicesNotificationsSubscriberContract Members

        /// <summary>
        /// These subscriber contract members have empty bodies; the service implements the
        /// callbacks without acting on any of them.
        /// </summary>
        public void MachineIDRegistered(string machineName, string orderNumber, string machineID, bool result, Exception error)
        {

        }

        public void DataCoreInstalled(string machineName, string rootPath, string orderNumber, bool result, Exception error)
        {

        }

        public void CheckedPriceUpdateAvailable(string machineName, string orderNumber, string mailingNumber, string mailingDate, int documentCount, Exception error)
        {

        }

        public void PriceUpdateProgress(string machineName, string orderNumber, int counter, int count, string page, string message, Exception error)
        {

        }

        public void PriceUpdateAborted(string machineName, string orderNumber, int counter, int count, string message)
        {

        }

        public void PriceUpdateCompleted(string machineName, string orderNumber, int counter, int count, string message)
        {

        }

        public void ConnectionPing(string machineName, DateTime time)
        {

        }

        public void AttachedDevicesChanged()
        {

        }

        public void EndpointShutdown(string endpointName, Uri endpointUri)
        {

        }

        public void RemoteConnectionsTestCompleted(string machineName, bool passed, string exceptionMessage)
        {

        }

        public void ServiceOrderRefreshed(string machineName, string orderNumber)
        {

        }

        public void WindowsServiceUpgradeAvailable(string machineName, string version, string path)
        {

        }

        public void UserLogin(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time)
        {

        }

        public void UserLogout(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, DateTime time)
        {

        }
        #endregion


        /// <summary>
        /// Pool of pending update notices. OnPriceUpdateAvailable sets its service reference before
        /// the first entry is added, and FireNotifications publishes through that reference.
        /// </summary>
        public class UpdateAvailableNotifications : ObservableCollection<UpdateAvailableNotification>
        {
            #region Core

            /// <summary>
            /// A call back service that is hooked up when the upate manager initiates and fires the update notifications event.
            /// </summary>
            public DocumentServicesNotificationsService DocumentServicesNotificationService { get; set; }

            #endregion

            /// <summary>
            /// Fires the UpdateAvailableNotification for all UpdateAvailableNotification objects in the pull.
            /// </summary>
            public void FireNotifications()
            {
                // The pool is locked while it is read, as the check and progress handlers lock it
                // to add and remove entries.
                lock (this)
                foreach (UpdateAvailableNotification notification in this.Items)
                {
                    // Each publish has its own try, so one failing notice does not stop the rest;
                    // entries with zero documents are skipped.
                    try
                    {
                        if (notification.DocumentCount > 0)
                        {
                            this.DocumentServicesNotificationService.PublishCheckedPriceUpdateAvailable(notification.MachineName, notification.OrderNum, "", "",
                                notification.DocumentCount, notification.Error);
                        }
                    }
                    catch
                    {
                        // do not handle
                    }
                }
            }
        }

        /// <summary>
        /// Contains and Remove on the pool use EqualityComparer.Default, which calls this
        /// IEquatable Equals. Two notices therefore match on OrderNum alone, whatever their
        /// machine, count, error, service or region.
        /// </summary>
        public class UpdateAvailableNotification : IEquatable<UpdateAvailableNotification>
        {
            #region Core

            public string MachineName { get; set; }
            public int DocumentCount { get; set; }
            public Exception Error { get; set; }

            #endregion

            #region Data Core Info

            public obdaLor.Model.Common.Enums.Service eService { get; set; }
            public obdaLor.Model.Common.Enums.PriceRegion ePriceRegion { get; set; }
            public string OrderNum { get; set; }

            #endregion

            #region IEquatable<UpdateAvailableNotification> Members

            public bool Equals(UpdateAvailableNotification other)
            {
                // Object.Equals compares the strings by value and treats two nulls as equal, so
                // "1234" equals "1234" whatever the counts.
                return Object.Equals(this.OrderNum, other.OrderNum);
            }

            #endregion
        }

        /// <summary>
        /// Intervals for the four timers: ping every 15 seconds, price check every hour, pool
        /// republish every 30 seconds and upgrade check every 12 hours; OnStart reads them as
        /// milliseconds.
        /// </summary>
        private TimeSpan _connectionPingTimerInterval = TimeSpan.FromSeconds(15);
        private TimeSpan _checkUpdateTimerInterval = TimeSpan.FromHours(1);
        private TimeSpan _notificationsTimerInterval = TimeSpan.FromSeconds(30);
        private TimeSpan _checkUpgradeAvailableTimerInterval = TimeSpan.FromHours(12);

        /// <summary>
        /// Created and started in OnStart, each with AutoReset on.
        /// </summary>
        private System.Timers.Timer _connectionPingTimer;
        private System.Timers.Timer _checkUpdateTimer;
        private System.Timers.Timer _updateAvailableNotificationsTimer;
        private System.Timers.Timer _checkUpgradeAvailableTimer;

        #region Update Available Notificationss
        /// <summary>
        /// Created with the service, so the 30-second timer can fire on an empty pool and simply
        /// publish nothing.
        /// </summary>
        private UpdateAvailableNotifications _updateAvailableNotifications = new UpdateAvailableNotifications();
        #endregion

        /// <summary>
        /// Set in OnStart; its USB watcher events go to DevicesChanged.
        /// </summary>
        private DevicesStateChangedDetection _devicesChangedDetection;


    }
}
