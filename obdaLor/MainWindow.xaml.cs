/*
 * Manages a Windows service running on machines the user picks, from a WPF window. The constructor
 * chooses English or French from the thread culture and registers an event log source. Once
 * content renders, it loads the saved machine list into the view model. When the grid's data
 * context switches to another endpoint, OnSelectedEndpointChanged saves the old endpoint's
 * settings and stops its notifications, then connects the new one. Connecting subscribes to
 * notifications, loads settings and price guides, and makes sure a license is present. The window
 * is also the callback object for service notifications. Those callbacks update subscriptions
 * under a shared lock and push UI refreshes through the Dispatcher.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.ServiceProcess;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Reflection;
using System.Threading.Tasks;
using System.ComponentModel;
using System.ServiceModel;
using System.Windows.Controls.Ribbon;

using obdaLor.Properties;
using obdaLor.Models;
using obdaLor.ViewModels;
using obdaLor.Model.welderiaWCFService;
using obdaLor.Model.welderiaWCFService.Client;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.HostService;

namespace obdaLor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDocumentServicesNotificationsSubscriberContract
    {
        /// <summary>
        /// Event log source created on first run under the log named below; the constructor writes
        /// it only if it is missing.
        /// </summary>
        private const string _eventLogSourceName = "welderia Services Manager";
        private const string _eventLogName = "Application";
        /// <summary>
        /// Shared by the notification callbacks so only one of them at a time reads or changes the
        /// selected endpoint's subscription and order lists.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Stays null when checking or creating the event log source throws, because the
        /// constructor swallows that error.
        /// </summary>
        public EventLog ViewModelEvents;
        /// <summary>
        /// Taken from DataContext in MainWindow_ContentRendered, so it is null until the content
        /// has rendered.
        /// </summary>
        public MainWindowViewModel ViewModel;
        /// <summary>
        /// Replaced on every StartNotificationsAsync call; its callbacks are routed to this
        /// window's contract methods through an InstanceContext built on this.
        /// </summary>
        public TcpNotificationClient ServiceNotificationsClient;
        public ServiceController WindowsServiceController;
        /// <summary>
        /// Set only when a non-null endpoint is selected; a null selection leaves it holding the
        /// last endpoint.
        /// </summary>
        public welderiaEndpoint SelectedEndpoint;
        /// <summary>
        /// Chosen once in the constructor and copied to the view model and to each endpoint when it
        /// becomes selected.
        /// </summary>
        private Language eLanguage;
        /// <summary>
        /// Holds the most recent InstallWindow so DataCoreInstalled can close it when an
        /// installation fails.
        /// </summary>
        private InstallWindow installWindow;

        #region constructor

        /// <summary>
        /// Picks the text language, sets up event logging and wires the render and closing
        /// handlers; machine loading waits for ContentRendered.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // LANGUAGE
            // Get the text language based on the culture installed on this machine.
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Matches on the upper-cased culture name, so "en-GB" gives English and "fr-CA" gives
            // French; any other culture, e.g. "de-DE", falls back to English.
            if (culture.CompareInfo.Name.ToUpper().Contains("EN-"))
            {
                ResourceStrings.eLanguage = Model.Common.Enums.Language.English;
                eLanguage = Model.Common.Enums.Language.English;
            }
            else if (culture.CompareInfo.Name.ToUpper().Contains("FR-"))
            {
                ResourceStrings.eLanguage = Model.Common.Enums.Language.French;
                eLanguage = Model.Common.Enums.Language.French;
            }
            else
            {
                ResourceStrings.eLanguage = Model.Common.Enums.Language.English;
                eLanguage = Model.Common.Enums.Language.English;
            }

            // Creating a source can throw; the empty catch lets the window open without a usable
            // event log.
            try
            {
                if (!EventLog.SourceExists(_eventLogSourceName))
                {
                    EventLog.CreateEventSource(_eventLogSourceName, _eventLogName);
                }

                ViewModelEvents = new EventLog();
                ViewModelEvents.Source = _eventLogSourceName;
            }
            catch
            {
            }

            // Reading the view model and loading machines is deferred to ContentRendered rather
            // than done here.
            ContentRendered += MainWindow_ContentRendered;
            Closing += MainWindow_Closing;
        }

        #endregion

        #region event handlers
        /// <summary>
        /// Clears the list selection whenever the machine drop-down opens, so the current machine
        /// is released before another is chosen.
        /// </summary>
        private void OnConnectMachineButtonDropDownOpened(object sender, EventArgs e)
        {
            CloseConnectedEndpoint();
        }

        /// <summary>
        /// Pushes the endpoint's current settings to the service before the test, whatever the save
        /// returns. It also sets the global proxy from the trimmed text box, so the test uses the
        /// address as typed.
        /// </summary>
        private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEndpoint != null)
            {
                bool result = await SaveSettingsAsync(SelectedEndpoint);
                Core.GlobalProxyAddress = ProxyAddressTextBlock.Text.Trim();
                SelectedEndpoint.CheckServiceConnections();
            }
        }
                
        /// <summary>
        /// Machine names are stored upper-cased, so "host1" and "HOST1" become one entry. A name
        /// already in the list is ignored without saving. After a new name is added, the view model
        /// reloads the list and the drop-down reopens to show it.
        /// </summary>
        private void AddMachineButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var nameDialog = new AddMachineEndpointWindow();
            nameDialog.Owner = this;
            nameDialog.ShowDialog();
            if (nameDialog.DialogResult == true)
            {
                if (!Settings.Default.MachineList.Contains(nameDialog.MachineNameResult.ToUpper()))
                {
                    Settings.Default.MachineList.Add(nameDialog.MachineNameResult.ToUpper());
                    Settings.Default.Save();
                    ViewModel.LoadSavedServiceMachines();
                    ConnectMachineButton.IsDropDownOpen = true;
                }
            }
        }

        private void DisconnectMachineButton_Click(object sender, RoutedEventArgs e)
        {
            CloseConnectedEndpoint();
        }

        /// <summary>
        /// Marks every machine in the list disconnected before switching, so only the newly
        /// connected endpoint can be flagged connected again. The wait cursor covers the whole
        /// awaited switch.
        /// </summary>
        private async void OuterGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            foreach (welderiaEndpoint m in ConnectionMachineListBox.Items)
            {
                m.IsConnected = false;
            }
            await OnSelectedEndpointChanged(e.OldValue, (welderiaEndpoint)e.NewValue);
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Runs the disconnect-then-connect sequence in a fixed order. First it saves the old
        /// endpoint's settings and stops its notifications. For the new endpoint it starts
        /// notifications, loads settings and price guides, settles the license, marks it Connected
        /// and loads purchased orders. Any exception ends the switch silently, and the finally
        /// always clears the cursor.
        /// </summary>
        private async Task OnSelectedEndpointChanged(object oldMachine, welderiaEndpoint newMachine)
        {
            try
            {
                // When the old context is the window's own view model, nothing is saved or
                // connected.
                if (oldMachine is MainWindowViewModel)
                {
                    return;
                }

                // Settings are saved before notifications stop, so the old machine receives the
                // last values edited in the UI.
                welderiaEndpoint endPoint = oldMachine as welderiaEndpoint;
                if (endPoint != null)
                {
                    var result = await SaveSettingsAsync(endPoint);
                    await StopNotificationsAsync(endPoint.MachineName);
                }

                // A null new endpoint hides the detail panel and the purchased-orders button but
                // leaves SelectedEndpoint unchanged.
                if (newMachine != null)
                {
                    SelectedEndpoint = newMachine;
                    SelectedEndpoint.eLanguage = eLanguage;
                    // Lets OnSelectedEndpointPropertyChanged save settings as soon as certain
                    // options are toggled on this endpoint.
                    SelectedEndpoint.PropertyChanged += OnSelectedEndpointPropertyChanged;

                    // An empty machine name has no host to contact, so the details stay hidden and
                    // no connection is tried.
                    if (SelectedEndpoint.MachineName == string.Empty)
                    {
                        ViewModel.IsMachineDetailVisible = false;
                        if (PurchasedPriceBooksButton != null)
                        {
                            PurchasedPriceBooksButton.Visibility = System.Windows.Visibility.Collapsed;
                        }
                        Mouse.OverrideCursor = null;

                        return;
                    }
                    else
                    {
                        SelectedEndpoint.ConnectionState = welderiaEndpoint.eConnectionState.Connecting;

                        Mouse.OverrideCursor = Cursors.Wait;
                        // The return values of these three calls are not checked. A failed
                        // settings load still goes on to the license check with whatever License
                        // holds.
                        var notificationsstarted = await StartNotificationsAsync(SelectedEndpoint.MachineName);
                        var result = await LoadSettingsAsync(SelectedEndpoint);
                        var loaded = await SelectedEndpoint.LoadPriceGuidesAsync();
                        SelectedEndpoint.RaisePropertyChanged("InstalledSubscriptions");

                        // When the service has no license, the first installed subscription with a
                        // non-empty license supplies one. It is written to the service and
                        // settings are reloaded to confirm it. The loop stops after that first
                        // candidate whether or not the save worked.
                        if (string.IsNullOrEmpty(SelectedEndpoint.License))
                        {
                            foreach (welderiaSubscription sub in SelectedEndpoint.InstalledSubscriptions)
                            {
                                if (sub.License != String.Empty)
                                {
                                    var saved = await SaveLicenseAsync(SelectedEndpoint, sub.License);
                                    if (saved)
                                    {
                                        result = await LoadSettingsAsync(SelectedEndpoint);
                                    }
                                    break;
                                }
                            }
                        }

                        // Still no license after the fallback: the user is asked for one, and the
                        // endpoint is released if License is still empty afterwards.
                        if (string.IsNullOrEmpty(SelectedEndpoint.License))
                        {
                            Mouse.OverrideCursor = null;
                            GetLicense();
                            if (SelectedEndpoint.License == string.Empty)
                            {
                                CloseConnectedEndpoint();
                                return;
                            }
                            else
                            {
                                Mouse.OverrideCursor = Cursors.Wait;
                            }
                            
                        }

                        // Connected is set only after a license exists, so the detail view opens
                        // only for a licensed machine.
                        SelectedEndpoint.ConnectionState = welderiaEndpoint.eConnectionState.Connected;
                        Mouse.OverrideCursor = null;

                        ViewModel.IsMachineDetailVisible = true;
                        var loadedSettings = await SelectedEndpoint.LoadPurchasedPriceGuidesAsync();
                        // Purchased but uninstalled orders show the install button. With nothing
                        // installed yet, the endpoint is also flagged as having price guides to
                        // install.
                        if (SelectedEndpoint.PurchasedServiceOrders.Count > 0)
                        {
                            PurchasedPriceBooksButton.Visibility = System.Windows.Visibility.Visible;
                            if (SelectedEndpoint.InstalledSubscriptions.Count == 0)
                            {
                                SelectedEndpoint.IsPriceGuidesToInstall = true;
                            }
                        }
                        else
                        {
                            PurchasedPriceBooksButton.Visibility = System.Windows.Visibility.Collapsed;
                        }

                        ViewModel.IsMachineDetailVisible = true;
                    }
                }
                else
                {
                    PurchasedPriceBooksButton.Visibility = System.Windows.Visibility.Collapsed;
                    ViewModel.IsMachineDetailVisible = false;
                }
            }
            catch
            {
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Starts the upgrade path through the shell; failures, including a null or missing path,
        /// are swallowed.
        /// </summary>
        private void InstallWindowsServiceUpgrade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(ViewModel.WindowsServiceUpgradePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only three option names trigger a save. Toggling AutoRunUpdate, for example, sends all
        /// five settings, license and proxy included, through SaveSettingsAsync.
        /// </summary>
        private async void OnSelectedEndpointPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (SelectedEndpoint != null)
            {
                bool saveSettings = false;
                switch (e.PropertyName)
                {
                    case "AutoRunUpdate":
                    case "RemoteClientsCanRunUpdate":
                    case "RemoteClientsNotifiedOfUpdates":
                        saveSettings = true;
                        break;
                }

                if (saveSettings)
                {
                    bool success = await SaveSettingsAsync(SelectedEndpoint);
                }
            }
        }

        /// <summary>
        /// Reloads price guides from the service, fetches the refreshed subscription by order
        /// number and swaps it into the installed list on the UI thread. The list position is found
        /// by service and region rather than by order number. It also clears the cursor set by
        /// OnRefreshServiceOrderButtonClick.
        /// </summary>
        public async void OnServiceOrderRefreshed(string machineName, string orderNumber)
        {
            // A non-numeric orderNumber makes Convert.ToInt32 throw FormatException before
            // anything is reloaded.
            int orderNum = Convert.ToInt32(orderNumber);
            await SelectedEndpoint.LoadPriceGuidesAsync();
            var refreshedSub = SelectedEndpoint.GetSubscription(orderNum);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                Mouse.OverrideCursor = null;
                var index = SelectedEndpoint.InstalledSubscriptions.FindSubscriptionIndex(refreshedSub.eService, refreshedSub.eRegion);
                if (index > -1)
                {
                    SelectedEndpoint.InstalledSubscriptions[index] = refreshedSub;
                    SelectedEndpoint.InstalledSubscriptions.RefreshSubscriptionViewModel(refreshedSub);
                }
            }), DispatcherPriority.Background);
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            GetLicense();
        }

        /// <summary>
        /// Marking the event handled keeps this list's selection change from bubbling up to
        /// ancestor selection handlers.
        /// </summary>
        private void UninstalledPriceGuides_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
        }

        private void InstalledPriceGuides_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Closes the purchased-orders drop-down and waits half a second. It then opens a non-modal
        /// InstallWindow for the order bound to the clicked element, targeting the endpoint in
        /// OuterGrid's data context. Elements bound to anything other than a
        /// PurchasedOrdersCollectionItem do nothing.
        /// </summary>
        private async void InstallMachineButton_Click(object sender, RoutedEventArgs e)
        {
            PurchasedPriceBooksButton.IsDropDownOpen = false;
            await System.Threading.Tasks.TaskEx.Delay(500);
            if (sender is FrameworkElement)
            {
                FrameworkElement element = (FrameworkElement)sender;
                if (element.DataContext is PurchasedOrdersCollectionItem)
                {
                    PurchasedOrdersCollectionItem order = (PurchasedOrdersCollectionItem)element.DataContext;
                    welderiaEndpoint endPoint = (welderiaEndpoint)OuterGrid.DataContext;
                    ServiceOrder serviceOrder = order.Order;

                    // Kept in a field so a failed DataCoreInstalled callback can close this
                    // window.
                    installWindow = new InstallWindow();
                    installWindow.ServiceOrder = serviceOrder;
                    installWindow.ViewModel.Machine = endPoint;
                    installWindow.ViewModel.Order = serviceOrder;
                    installWindow.Show();
                }
            }
        }

        /// <summary>
        /// Hides the purchased-orders button until an endpoint with orders is connected. It also
        /// makes sure MachineList exists before the view model loads it, since first-run settings
        /// may hold null there.
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            PurchasedPriceBooksButton.Visibility = Visibility.Collapsed;

            if (Settings.Default.MachineList == null)
            {
                Settings.Default.MachineList = new StringCollection();
                Settings.Default.Save();
            }

            ViewModel = (MainWindowViewModel)DataContext;
            ViewModel.eLanguage = eLanguage;
            ViewModel.LoadSavedServiceMachines();

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// On close, the selected endpoint's settings are saved and its notification subscription
        /// is released.
        /// </summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Stop listening for notifications and save settings.
            if (SelectedEndpoint != null)
            {
                var result = await SaveSettingsAsync(SelectedEndpoint);
                await StopNotificationsAsync(SelectedEndpoint.MachineName);
            }
        }

        /// <summary>
        /// Marks the subscription as Aborting and waits one second. It then sends a cancel request
        /// over a short-lived document-services TCP client and closes that client. A failure
        /// reverts the state to Idle and shows the error. The view model is refreshed on the UI
        /// thread in every case, and the final outcome arrives later through PriceUpdateAborted.
        /// </summary>
        private async void AbortUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button)
            {
                Button button = (Button)sender;
                System.Object item = button.DataContext;
                if (item is welderiaSubscription)
                {
                    welderiaSubscription sub = (welderiaSubscription)item;

                    Mouse.OverrideCursor = Cursors.Wait;

                    try
                    {
                        sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Aborting;
                        sub.Message = Utils.GetResourceString(93) + "...";

                        await System.Threading.Tasks.TaskEx.Delay(1000);
                        // A new client is created per request against the document-services port
                        // of the selected machine.
                        IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(SelectedEndpoint.MachineName, obdaLor.Models.welderiaEndpoint.WindowsServiceDocumentServicesPort);
                        client.RequestCancelUpdate(sub.OrderNumber, SelectedEndpoint.MachineName);
                        DisconnectClient(client);
                    }
                    catch (Exception ex)
                    {
                        sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Idle;
                        MessageBox.Show(ex.Message, Utils.GetResourceString(425), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            SelectedEndpoint.InstalledSubscriptions.RefreshSubscriptionViewModel(sub);
                        }), DispatcherPriority.Background);
                    }
                }
            }
        }

        /// <summary>
        /// Resets the progress bar to 0 of 100 and marks the subscription Checking, then asks the
        /// service to check for an update. The answer comes back through
        /// CheckedPriceUpdateAvailable. A failed request sets CheckedErrorEncountered and shows the
        /// error.
        /// </summary>
        private void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button)
            {
                Button button = (Button)sender;
                System.Object item = button.DataContext;
                if (item is welderiaSubscription)
                {
                    welderiaSubscription sub = (welderiaSubscription)item;
                    try
                    {
                        sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Checking;
                        sub.ProgressBarValue = 0;
                        sub.ProgressBarMaxValue = 100;
                        sub.Message = Utils.GetResourceString(143) + "...";
                        IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(SelectedEndpoint.MachineName, obdaLor.Models.welderiaEndpoint.WindowsServiceDocumentServicesPort);
                        client.RequestCheckUpdate(sub.OrderNumber, SelectedEndpoint.MachineName);
                        DisconnectClient(client);
                    }
                    catch (Exception ex)
                    {
                        sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.CheckedErrorEncountered;
                        MessageBox.Show(ex.Message, Utils.GetResourceString(425), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            return;
                        }), DispatcherPriority.Background);
                    }
                }
            }
        }

        /// <summary>
        /// Resets progress to 0 of 100, marks the subscription Running and waits one second before
        /// requesting the update run. Progress then arrives through PriceUpdateProgress, and the
        /// result through PriceUpdateCompleted or PriceUpdateAborted. A failed request drops back
        /// to Idle.
        /// </summary>
        private async void RunUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button)
            {
                Button button = (Button)sender;
                System.Object item = button.DataContext;
                if (item is welderiaSubscription)
                {
                    welderiaSubscription sub = (welderiaSubscription)item;

                    try
                    {
                        sub.ProgressBarValue = 0;
                        sub.ProgressBarMaxValue = 100;
                        sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Running;
                        sub.Message = Utils.GetResourceString(88);

                        await System.Threading.Tasks.TaskEx.Delay(1000);
                        IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(SelectedEndpoint.MachineName, obdaLor.Models.welderiaEndpoint.WindowsServiceDocumentServicesPort);
                        client.RequestRunUpdate(sub.OrderNumber, SelectedEndpoint.MachineName);
                        DisconnectClient(client);
                    }
                    catch (Exception ex)
                    {
                        sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Idle;
                        MessageBox.Show(ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            SelectedEndpoint.InstalledSubscriptions.RefreshSubscriptionViewModel(sub);
                        }), DispatcherPriority.Background);
                    }
                }
            }
        }

        /// <summary>
        /// Handled stops the click from also reaching the list item that hosts the button; the view
        /// model removes the endpoint bound to that button.
        /// </summary>
        private void DeleteMachineConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is Button)
            {
                Button button = (Button)sender;
                welderiaEndpoint endpoint = button.DataContext as welderiaEndpoint;
                if (endpoint != null)
                {
                    ViewModel.DeleteMachine(endpoint);
                }
            }
        }

        private void OnInstallPriceGuideButtonClick(object sender, RoutedEventArgs e)
        {
            PurchasedPriceBooksButton.IsDropDownOpen = true;
        }

        /// <summary>
        /// Only clears the accumulated messages; RemoteConnectionsTestCompleted keeps appending to
        /// the same text.
        /// </summary>
        private void OnProxySettingsClearMessageButtonClick(object sender, RoutedEventArgs e)
        {
            if (SelectedEndpoint != null)
            {
                SelectedEndpoint.ProxySettingsMessage = "";
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// A proxy counts as valid when the trimmed text is non-empty, so "   " gives false and
        /// "proxy:8080" gives true.
        /// </summary>
        private void OnProxyAddressTextChanged(object sender, TextChangedEventArgs e)
        {
            string proxyAddress = ProxyAddressTextBlock.Text.Trim();
            SelectedEndpoint.IsProxyValid = (proxyAddress.Length > 0);
        }

        /// <summary>
        /// Shows a status message and the AppStarting cursor, then fires a refresh request whose
        /// result comes back by notification.
        /// </summary>
        private void OnRefreshServiceOrderButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button)
            {
                Button button = (Button)sender;
                System.Object item = button.DataContext;
                if (item is welderiaSubscription)
                {
                    welderiaSubscription sub = (welderiaSubscription)item;

                    sub.StatusMessage = Utils.GetResourceString(3);
                    Mouse.OverrideCursor = Cursors.AppStarting;
                    RefreshServiceOrder(sub.OrderNumber);
                }
            }
        }

        /// <summary>
        /// Clearing the selection is how the window releases the connected endpoint.
        /// </summary>
        private void CloseConnectedEndpoint()
        {
            ConnectionMachineListBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Closes a WCF client only while it is Opened, so clients that are already closed or
        /// faulted are skipped. Non-communication objects and errors while closing are ignored.
        /// </summary>
        private void DisconnectClient(object client)
        {
            try
            {
                if (client != null)
                {
                    if (client is ICommunicationObject)
                    {
                        ICommunicationObject communicationObject = client as ICommunicationObject;
                        if ((communicationObject != null) && (communicationObject.State == CommunicationState.Opened))
                        {
                            communicationObject.Close();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private void UpgradeSettings()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version version = assembly.GetName().Version;

            if (version.ToString() != Settings.Default.ApplicationVersion)
            {
                Settings.Default.Upgrade();
                Settings.Default.ApplicationVersion = version.ToString();
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Reloads settings so the dialog opens with the license the service holds. It uses the
        /// prefilled constructor when a license exists and the empty one otherwise. Only an OK
        /// result with a non-empty license updates the endpoint and pushes all settings back to the
        /// service.
        /// </summary>
        private async void GetLicense()
        {
            bool result = await LoadSettingsAsync(SelectedEndpoint);
            LicenseWindow licenseWindow = string.IsNullOrEmpty(SelectedEndpoint.License) ? new LicenseWindow() : new LicenseWindow(SelectedEndpoint.License);
            licenseWindow.ShowDialog();
            if ((licenseWindow.DialogResult.HasValue) && (licenseWindow.DialogResult.Value == true))
            {
                if (licenseWindow.ViewModel.License != String.Empty)
                {
                    SelectedEndpoint.License = licenseWindow.ViewModel.License;
                    result = await SaveSettingsAsync(SelectedEndpoint);
                }
            }
        }

        /// <summary>
        /// The request only starts the refresh; errors are swallowed and the client is closed in
        /// every case.
        /// </summary>
        private void RefreshServiceOrder(int orderNum)
        {
            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(SelectedEndpoint.MachineName, obdaLor.Models.welderiaEndpoint.WindowsServiceDocumentServicesPort);
            try
            {
                client.RequestRefreshServiceOrder(orderNum, SelectedEndpoint.MachineName);
            }
            catch
            {
            }
            finally
            {
                DisconnectClient(client);
            }
        }

        /// <summary>
        /// Runs on a worker thread and returns true only when every read succeeds. PingHost comes
        /// first so an unreachable host fails before any field is changed. Any exception returns
        /// false, and the inner finally closes the client. The outer catch covers errors while the
        /// client is being created.
        /// </summary>
        private async Task<bool> LoadSettingsAsync(welderiaEndpoint endPoint)
        {
            Func<bool> func = delegate
            {
                try
                {
                    IServicesSettingsContract client = ServiceSettingsHostCore.TcpClient(endPoint.MachineName, welderiaEndpoint.WindowsServiceSettingsServicesPort);
                    try
                    {
                        {
                            // A null client from the factory counts as a failed load.
                            if (client == null)
                                return false;
                            client.PingHost();
                            endPoint.License = client.GetLicense();
                            endPoint.AutoRunUpdate = client.GetAutoRunUpdate();
                            endPoint.RemoteClientsCanRunUpdate = client.GetRemoteClientsCanRunUpdates();
                            endPoint.RemoteClientsNotifiedOfUpdates = client.GetRemoteClientsNotifiedOfUpdates();
                            endPoint.ProxyAddress = client.GetProxyAddress();
                            // The global proxy follows the machine's stored value, so loading a
                            // machine replaces whatever proxy was set before.
                            CreateGlobalProxyAddress(endPoint.ProxyAddress);
                            return true;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        welderiaEndpoint.DisconnectClient(client);
                    }
                }
                catch
                {
                    return false;
                }
            };

            return await System.Threading.Tasks.TaskEx.Run(func);
        }

        /// <summary>
        /// Writes the license, the three update options and the proxy in that order and returns
        /// true only if all succeed. A failure part way leaves the earlier values applied and
        /// returns false. The client is created outside the try, so an exception there surfaces
        /// from the awaited task.
        /// </summary>
        private async Task<bool> SaveSettingsAsync(welderiaEndpoint endPoint)
        {
            Func<bool> func = delegate
            {
                IServicesSettingsContract client = ServiceSettingsHostCore.TcpClient(endPoint.MachineName, welderiaEndpoint.WindowsServiceSettingsServicesPort);
                try
                {
                    {
                        if (client == null)
                            return false;
                        client.SetLicense(endPoint.License);
                        client.SetAutoRunUpdate(endPoint.AutoRunUpdate);
                        client.SetRemoteClientsCanRunUpdates(endPoint.RemoteClientsCanRunUpdate);
                        client.SetRemoteClientsNotifiedOfUpdates(endPoint.RemoteClientsNotifiedOfUpdates);
                        client.SetProxyAddress(endPoint.ProxyAddress);
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    welderiaEndpoint.DisconnectClient(client);
                }
            };
            return await System.Threading.Tasks.TaskEx.Run(func);
        }

        /// <summary>
        /// Writes only the license, leaving the other settings on the service unchanged; failures
        /// return false and the client is always closed.
        /// </summary>
        private async Task<bool> SaveLicenseAsync(welderiaEndpoint endPoint, string license)
        {
            Func<bool> func = delegate
            {
                IServicesSettingsContract client = ServiceSettingsHostCore.TcpClient(endPoint.MachineName, welderiaEndpoint.WindowsServiceSettingsServicesPort);
                try
                {
                    {
                        if (client == null)
                            return false;
                        client.SetLicense(license);
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    welderiaEndpoint.DisconnectClient(client);
                }
            };
            return await System.Threading.Tasks.TaskEx.Run(func);
        }

        /// <summary>
        /// Null or empty input clears the global proxy to an empty string instead of leaving the
        /// previous value.
        /// </summary>
        private static void CreateGlobalProxyAddress(string proxyAddress)
        {
            try
            {
                if (!string.IsNullOrEmpty(proxyAddress))
                {
                    Core.GlobalProxyAddress = proxyAddress;
                }
                else
                {
                    Core.GlobalProxyAddress = string.Empty;
                }
            }
            catch
            {
                Core.GlobalProxyAddress = string.Empty;
            }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Runs on a worker thread. It first unsubscribes any existing notification client, even
        /// when the new machine name is empty and false is returned. It then opens a new client
        /// with this window as the callback instance and subscribes. Any exception returns false.
        /// </summary>
        public async Task<bool> StartNotificationsAsync(string machineName)
        {
            Func<bool> func = delegate
            {
                if (ServiceNotificationsClient != null)
                {
                    ServiceNotificationsClient.Unsubscribe();
                }

                try
                {
                    if (machineName == string.Empty)
                        return false;
                    var context = new System.ServiceModel.InstanceContext(this);
                    ServiceNotificationsClient = new TcpNotificationClient(context, machineName);
                    ServiceNotificationsClient.Open();
                    ServiceNotificationsClient.Subscribe();
                    return true;
                }
                catch
                {
                    return false;
                }
            };

            return await System.Threading.Tasks.TaskEx.Run(func);
        }

        /// <summary>
        /// Unsubscribes the current client, if any; the client object stays assigned and is
        /// replaced on the next start.
        /// </summary>
        public async Task StopNotificationsAsync(string machineName)
        {
            Action action = delegate
            {
                if (ServiceNotificationsClient != null)
                {
                    ServiceNotificationsClient.Unsubscribe();
                }
            };

            await System.Threading.Tasks.TaskEx.Run(action);
        }

        /// <summary>
        /// Records the ping time only when it comes from the selected machine; pings for other
        /// machines are dropped.
        /// </summary>
        public void ConnectionPing(string machineName, DateTime time)
        {
            if (SelectedEndpoint != null)
            {
                if (SelectedEndpoint.MachineName == machineName)
                {
                    SelectedEndpoint.LastConnectionPing = time;
                }
            }
        }

        /// <summary>
        /// Machine-ID registration notices are accepted without action.
        /// </summary>
        public void MachineIDRegistered(string machineName, string orderNumber, string machineID, bool result, Exception error)
        {

        }

        /// <summary>
        /// Finds the purchased order by number and updates the lists according to the install
        /// result. On success it removes the order, sets the install button and flag from how many
        /// orders remain, and adds a new installed subscription built from the order. On failure it
        /// cancels any price update, resets the machine ID on the web service, closes the install
        /// window and reports the error. An order number not found among the purchased orders only
        /// matters on success, where nothing changes.
        /// </summary>
        public void DataCoreInstalled(string machineName, string rootPath, string orderNumber, bool result, Exception error)
        {
            lock (_lockObject)
            {
                ServiceOrder serviceOrder = null;

                int ordernum = Convert.ToInt32(orderNumber);

                // Remove any order subscription list item
                int matchIndex = -1;
                // Linear search by order number; with orders 101 and 205 and orderNumber "205",
                // matchIndex becomes 1.
                for (int i = 0; i < SelectedEndpoint.PurchasedServiceOrders.Count; i++)
                {
                    ServiceOrder order = SelectedEndpoint.PurchasedServiceOrders[i].Order;
                    if (order.iNumber == ordernum)
                    {
                        matchIndex = i;
                        serviceOrder = order;
                        break;
                    }
                }

                if ((result == true) && (matchIndex > -1))
                {
                    // The callback arrives off the UI thread; the bound list is changed on it.
                    Dispatcher.Invoke(new Action(() => SelectedEndpoint.PurchasedServiceOrders.RemoveAt(matchIndex)));
                    // Invoke waits for the removal, so this count already excludes the installed
                    // order; with two orders before, one remains and the button stays visible.
                    if (SelectedEndpoint.PurchasedServiceOrders.Count == 0)
                    {
                        // if none left, collapse IGUI list
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            PurchasedPriceBooksButton.Visibility = System.Windows.Visibility.Collapsed;
                        }), DispatcherPriority.Background);
                        SelectedEndpoint.IsPriceGuidesToInstall = false;
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            PurchasedPriceBooksButton.Visibility = System.Windows.Visibility.Visible;
                        }), DispatcherPriority.Background);
                        SelectedEndpoint.IsPriceGuidesToInstall = true;
                    }

                    // Add to subscription list after installation
                    if (serviceOrder != null)
                    {
                        // The service and region enums are cast from the order's integer fields;
                        // the new item joins the list on the UI thread.
                        welderiaSubscription newSub = new welderiaSubscription();
                        newSub.ServiceOrder = serviceOrder;
                        newSub.OrderNumber = serviceOrder.iNumber;
                        newSub.eService = ((Service)serviceOrder.iService);
                        newSub.eRegion = ((PriceRegion)serviceOrder.iPriceRegion);
                        base.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            SelectedEndpoint.InstalledSubscriptions.Add(newSub);
                        }), DispatcherPriority.Background);
                    }
                }

                // Return license back to bank, as install failed
                if ((result == false) && (serviceOrder != null))
                {
                    // Cancelling before the reset stops any pending update for the order whose
                    // machine ID is being cleared.
                    SelectedEndpoint.CancelPriceUpdate(serviceOrder.iNumber);

                    int iOrderNum = serviceOrder.iNumber;
                    // Clears the machine ID recorded against the order's license on the web
                    // service, so the license is no longer tied to this machine.
                    welderiaWCFServiceClient.ResetMachineID(serviceOrder.sLicense, iOrderNum);

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (installWindow != null)
                        {
                            installWindow.Close();
                        }

                        string caption = Utils.GetResourceString(8) + " - " + Title;
                        string msg = Utils.GetResourceString(432) + Environment.NewLine + Environment.NewLine;
                        msg += string.Format("{0}: {1}", Utils.GetResourceString(345), machineName) + Environment.NewLine;
                        msg += string.Format("{0}: {1}", Utils.GetResourceString(202), rootPath) + Environment.NewLine;
                        msg += string.Format("{0}: {1}", Utils.GetResourceString(128), orderNumber) + Environment.NewLine;
                        msg += Utils.GetResourceString(200) + Environment.NewLine;

                        MessageBox.Show(msg, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                    }), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Handles the result of a check request. The subscription is located by IndexOf with a
        /// probe that carries only OrderNumber, so it matches only if welderiaSubscription equality
        /// compares that field. A positive documentCount marks an update available and, with
        /// AutoRunUpdate on, requests the run straight away. Zero documents mark it not available,
        /// with error text appended when an error came back. The finally refreshes the row on the
        /// UI thread.
        /// </summary>
        public void CheckedPriceUpdateAvailable(string machineName, string orderNumber, string mailingNumber, string mailingDate, int documentCount, Exception error)
        {
            lock (_lockObject)
            {
                int iOrderNum = Convert.ToInt32(orderNumber);
                int index = SelectedEndpoint.InstalledSubscriptions.IndexOf(new welderiaSubscription() { OrderNumber = iOrderNum });
                if (index == -1)
                {
                    return;
                }

                welderiaSubscription sub = SelectedEndpoint.InstalledSubscriptions[index];
                if (sub == null)
                {
                    return;
                }

                try
                {
                    if (documentCount > 0)
                    {
                        sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.CheckedAvailable;
                        sub.IsUpdateAvailable = true;
                        sub.Message = string.Format(Utils.GetResourceString(351), documentCount);

                        // Auto-run skips the Run button: the service is asked to start the update
                        // as soon as documents are reported.
                        if (SelectedEndpoint.AutoRunUpdate == true)
                        {
                            IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(SelectedEndpoint.MachineName, obdaLor.Models.welderiaEndpoint.WindowsServiceDocumentServicesPort);
                            client.RequestRunUpdate(sub.OrderNumber, SelectedEndpoint.MachineName);
                            DisconnectClient(client);
                        }
                    }
                    else
                    {
                        sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.CheckedNotAvailable;
                        if (error == null)
                        {
                            sub.IsUpdateAvailable = false;
                            sub.IsCheckUpdateButtonVisible = true;
                            sub.Message = Utils.GetResourceString(148);
                        }
                        else
                        {
                            sub.IsUpdateAvailable = false;
                            sub.IsCheckUpdateButtonVisible = true;
                            sub.Message = Utils.GetResourceString(153) + Environment.NewLine + error.Message;
                        }
                    }
                }
                finally
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SelectedEndpoint.InstalledSubscriptions.RefreshSubscriptionViewModel(sub);
                        SelectedEndpoint.InstalledSubscriptions[index] = sub;
                    }), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Applies one progress step to the matching subscription. It copies PageCount and
        /// LastUpdate from a fresh fetch of the subscription, then sets the bar from counter and
        /// count. For counter 40 and count 200, the bar shows 40 of 200 and the formatted progress
        /// message gets both numbers. The row is refreshed and written back on the UI thread.
        /// </summary>
        public void PriceUpdateProgress(string machineName, string orderNumber, int counter, int count, string page, string message, Exception error)
        {
            lock (_lockObject)
            {
                int iOrderNum = Convert.ToInt32(orderNumber);
                int index = SelectedEndpoint.InstalledSubscriptions.IndexOf(new welderiaSubscription() { OrderNumber = iOrderNum });
                if (index == -1)
                {
                    return;
                }

                welderiaSubscription sub = SelectedEndpoint.InstalledSubscriptions[index];
                if (sub == null)
                {
                    return;
                }

                try
                {
                    welderiaSubscription refreshedSub = SelectedEndpoint.GetSubscription(iOrderNum);
                    if (refreshedSub != null)
                    {
                        sub.PageCount = refreshedSub.PageCount;
                        sub.LastUpdate = refreshedSub.LastUpdate;
                    }

                    sub.IsUpdatePanelVisible = true;
                    sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Running;
                    sub.ProgressBarMaxValue = count;
                    sub.ProgressBarValue = counter;
                    sub.ProgressBarMessage = string.Format(Utils.GetResourceString(256), counter, count);
                    sub.Message = message;
                }
                finally
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SelectedEndpoint.InstalledSubscriptions.RefreshSubscriptionViewModel(sub);
                        SelectedEndpoint.InstalledSubscriptions[index] = sub;
                    }), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Hides the progress panel, resets the bar to 0 of 100 and returns the subscription to
        /// Idle so it can be checked or run again.
        /// </summary>
        public void PriceUpdateAborted(string machineName, string orderNumber, int counter, int count, string message)
        {
            lock (_lockObject)
            {
                int iOrderNum = Convert.ToInt32(orderNumber);
                int index = SelectedEndpoint.InstalledSubscriptions.IndexOf(new welderiaSubscription() { OrderNumber = iOrderNum });
                if (index == -1)
                {
                    return;
                }

                welderiaSubscription sub = SelectedEndpoint.InstalledSubscriptions[index];
                if (sub == null)
                {
                    return;
                }

                try
                {
                    sub.IsUpdatePanelVisible = false;
                    sub.ProgressBarValue = 0;
                    sub.ProgressBarMaxValue = 100;
                    sub.Message = Utils.GetResourceString(93);
                    sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Idle;
                }
                finally
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SelectedEndpoint.InstalledSubscriptions.RefreshSubscriptionViewModel(sub);
                    }), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Hides the progress panel and returns to Idle. One message is chosen when every item was
        /// processed, e.g. counter 200 of count 200, and another when fewer were, e.g. 180 of 200.
        /// </summary>
        public void PriceUpdateCompleted(string machineName, string orderNumber, int counter, int count, string message)
        {
            lock (_lockObject)
            {
                int iOrderNum = Convert.ToInt32(orderNumber);
                int index = SelectedEndpoint.InstalledSubscriptions.IndexOf(new welderiaSubscription() { OrderNumber = iOrderNum });
                if (index == -1)
                {
                    return;
                }

                welderiaSubscription sub = SelectedEndpoint.InstalledSubscriptions[index];
                if (sub == null)
                {
                    return;
                }

                try
                {
                    sub.IsUpdatePanelVisible = false;
                    if (count == counter)
                    {
                        sub.Message = Utils.GetResourceString(195);
                    }
                    else
                    {
                        sub.Message = Utils.GetResourceString(196);
                    }
                    sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Idle;
                }
                finally
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SelectedEndpoint.InstalledSubscriptions.RefreshSubscriptionViewModel(sub);
                    }), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Only asks the list to rebuild the view model for the matching subscription; its data is
        /// not reloaded here.
        /// </summary>
        public void ServiceOrderRefreshed(string machineName, string orderNumber)
        {
            lock (_lockObject)
            {
                int iOrderNum = Convert.ToInt32(orderNumber);
                int index = SelectedEndpoint.InstalledSubscriptions.IndexOf(new welderiaSubscription() { OrderNumber = iOrderNum });
                if (index == -1)
                {
                    return;
                }

                welderiaSubscription sub = SelectedEndpoint.InstalledSubscriptions[index];
                if (sub == null)
                {
                    return;
                }
                base.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SelectedEndpoint.InstalledSubscriptions.RefreshSubscriptionViewModel(sub);
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Attached-device changes are accepted without action.
        /// </summary>
        public void AttachedDevicesChanged()
        {

        }

        /// <summary>
        /// When the selected machine's service shuts down, the selection is cleared on the UI
        /// thread; notices from other machines are ignored.
        /// </summary>
        public void EndpointShutdown(string endpointName, Uri endpointUri)
        {
            if (SelectedEndpoint != null && SelectedEndpoint.MachineName == endpointName)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ConnectionMachineListBox.SelectedIndex = -1;
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Appends each test result for the selected machine as a time-stamped entry, starting a
        /// new line when earlier text exists. The "G" format gives the current culture's general
        /// date and long time.
        /// </summary>
        public void RemoteConnectionsTestCompleted(string machineName, bool passed, string msg)
        {
            if(SelectedEndpoint == null || SelectedEndpoint.MachineName != machineName)
            {
                return;
            }

            if (SelectedEndpoint.ProxySettingsMessage.Length > 0)
            {
                SelectedEndpoint.ProxySettingsMessage += Environment.NewLine;
            }
            SelectedEndpoint.ProxySettingsMessage += DateTime.Now.ToString("G") + Environment.NewLine + msg;
        }

        /// <summary>
        /// Stores the upgrade path for InstallWindowsServiceUpgrade_Click and shows the upgrade
        /// option; notices from other machines are ignored.
        /// </summary>
        public void WindowsServiceUpgradeAvailable(string machineName, string version, string path)
        {
            if (SelectedEndpoint == null || SelectedEndpoint.MachineName != machineName)
            {
                return;
            }
            
            ViewModel.WindowsServiceUpgradePath = path;
            ViewModel.IsNewWindowsServiceUpgradeAvailable = true;
        }

        /// <summary>
        /// User login and logout notifications are accepted without action.
        /// </summary>
        public void UserLogin(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, System.DateTime time)
        {

        }

        public void UserLogout(int iService, int iPriceRegion, int orderNumber, string userName, string machineName, System.DateTime time)
        {

        }
        #endregion
    }
}
