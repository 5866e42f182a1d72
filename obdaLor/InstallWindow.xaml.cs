/*
 * Lets the user choose a drive on a remote machine, install an order there and follow the work
 * through service callbacks. Once the window is shown, it opens a TCP notification client with
 * itself as the callback target, subscribes, and loads the machine's drives into the list. Picking
 * a drive shows the install button, and clicking it sends the drive path, order number, machine,
 * drive serial and license to the endpoint. The service then answers in a chain: a data core
 * install leads to a price-update check, which may start a price update whose progress, abort or
 * completion drives the view model and finally closes the window. Callbacks that check an order
 * number ignore events for other orders.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using obdaLor.Model.HostService;
using System.Collections.Generic;
using obdaLor.Model.Common;
using obdaLor.Models;
using obdaLor.ViewModels;
using System.Windows.Input;
using System.ServiceModel;
using System.Threading.Tasks;

namespace obdaLor
{
    public partial class InstallWindow : Window, IDocumentServicesNotificationsSubscriberContract
    {
        /// <summary>
        /// Created when the window is rendered, with this window as its callback instance; the
        /// service callbacks below can only arrive after Subscribe has run.
        /// </summary>
        public TcpNotificationClient ServiceNotificationsClient;
        /// <summary>
        /// Cached from DataContext in the constructor; every handler reads and writes UI state
        /// through it.
        /// </summary>
        public InstallWindowViewModel ViewModel;
        public Model.welderiaWCFService.ServiceOrder ServiceOrder;
        /// <summary>
        /// Taken from ViewModel.Machine once the window is rendered; it supplies the machine name
        /// and license and makes the drive, install and price-update requests.
        /// </summary>
        public welderiaEndpoint Endpoint;

        // Constructor:
        public InstallWindow()
        {
            InitializeComponent();
            // The cast needs DataContext to be an InstallWindowViewModel once InitializeComponent
            // returns; any other type throws here, and null fails on the next line.
            ViewModel = (InstallWindowViewModel) DataContext;
            ViewModel.Message = "";
            ViewModel.ProgressBarVisibility = Visibility.Collapsed;
            ViewModel.ProgressBarValue = 0;
            ViewModel.ProgressBarMaximum = 100;
            // Connecting and querying drives wait until ContentRendered, so the window is already
            // on screen during that work.
            ContentRendered += InstallWindow_ContentRendered;
            Closing += InstallWindow_Closing;
        }

        // Event Handlers:
        private async void InstallWindow_ContentRendered(object sender, EventArgs e)
        {
            if (DataContext is InstallWindowViewModel)
            {
                Endpoint = ViewModel.Machine;
                // InstanceContext(this) makes this window the object that receives the duplex
                // callbacks of the subscriber contract.
                ServiceNotificationsClient = new TcpNotificationClient(new InstanceContext(this), Endpoint.MachineName);
                ServiceNotificationsClient.Open();
                // Subscribe comes after Open, and the drive query only starts once both are done.
                ServiceNotificationsClient.Subscribe();
                await LoadDrives();
            }
        }

        private void InstallWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Quit();
        }

        /// <summary>
        /// Returns true when there is no machine or the drives loaded, and false when the query
        /// failed or threw. It runs on first render and again whenever attached devices change.
        /// </summary>
        private async Task<bool> LoadDrives()
        {
            if (ViewModel.Machine == null) { return true; }
            var cursor = Drives.Cursor;
            // The old list and the install button stay hidden during the query, so no drive can be
            // picked from stale data.
            DrivesBorder.Visibility = Visibility.Collapsed;
            InstallButton.Visibility = Visibility.Collapsed;
            try
            {
                Drives.Cursor = Cursors.AppStarting;
                DriveLabel.Text = Utils.GetResourceString(3);
                // When the query succeeds, the list is taken from
                // Endpoint.ServiceHostedLocalDrives.
                var success = await Endpoint.GetLocalDrives();
                if (success)
                {
                    ViewModel.Drives = Endpoint.ServiceHostedLocalDrives;
                    DriveLabel.Text = Utils.GetResourceString(96);
                    DrivesBorder.Visibility = Visibility.Visible;
                    return true;
                }
                // On failure the label shows an error text and the drive border stays hidden.
                DriveLabel.Text = Utils.GetResourceString(393);
                return false;
            }
            catch { return false; }
            finally
            {
                // Runs on every path, including an exception. Selecting index 0 raises
                // Drives_SelectionChanged, which is what shows the install button after a
                // successful load.
                Drives.Cursor = cursor;
                if (Drives.Items.Count > 0) { Drives.SelectedIndex = 0; }
            }
        }

        private void Quit()
        {
        }

        // UI Event Handlers:
        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled at once so repeated clicks do not send a second install request.
            InstallButton.IsEnabled = false;
            // The drive's Name with "welderia" appended, so a Name of "D:\" gives "D:\welderia".
            string driveLetter = ViewModel.SelectedInstallationDrive.Name + "welderia";
            // Callbacks compare the order number they receive against this same
            // ViewModel.Order.iNumber.
            int orderNumber = ViewModel.Order.iNumber;
            string machine = Endpoint.MachineName;
            string driveSerialNumber = ViewModel.SelectedInstallationDrive.SerialNumber;
            string buyerLicense = Endpoint.License;
            ViewModel.State = InstallWindowViewModel.eState.Installing;
            DrivesCaption.Visibility = Visibility.Collapsed;
            Drives.Visibility = Visibility.Collapsed;
            InstallButton.Visibility = Visibility.Collapsed;
            ViewModel.Message = Utils.GetResourceString(91);
            // The override cursor applies to the whole application; in this file it is reset to
            // null only in the failure branch of DataCoreInstalled.
            Mouse.OverrideCursor = Cursors.AppStarting;
            // Nothing is returned here; the outcome comes back through the callbacks below.
            Endpoint.InstallOrder(driveLetter, orderNumber, machine, driveSerialNumber, buyerLicense);
        }

        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            Quit();
        }

        /// <summary>
        /// A selected item that is not a DriveInfoContract leaves the current selection and button
        /// as they are; no selection clears the chosen drive and hides the button.
        /// </summary>
        private void Drives_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Drives.SelectedItem != null)
            {
                if (Drives.SelectedItem is DriveInfoContract)
                {
                    var driveInfoNode = ((DriveInfoContract) Drives.SelectedItem);
                    ViewModel.SelectedInstallationDrive = driveInfoNode;
                    InstallButton.Visibility = Visibility.Visible;
                    return;
                }
            }
            else
            {
                ViewModel.SelectedInstallationDrive = null;
                InstallButton.Visibility = Visibility.Collapsed;
            }
        }

        #region Service callback methods...
        public void ConnectionPing(string machineName, DateTime time)
        {
        }

        /// <summary>
        /// An error is turned into one dialog text, a header line plus one line per message from
        /// the expanded exception, and then closes the window. With no error, true shows a success
        /// text for one second and then restores the installing text; false shows a failure text
        /// for one second and closes.
        /// </summary>
        public async void MachineIDRegistered(string machineName, string orderNumber, string machineID, bool result, Exception error)
        {
            if (error != null)
            {
                var messages = new List<string>();
                Utils.ExpandExceptionMsg(ref messages, error);
                string errMsg = Utils.GetResourceString(330) + Environment.NewLine;
                foreach (var message in messages) { errMsg += message + Environment.NewLine; }
                MessageBox.Show(errMsg, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }
            // Convert.ToInt32 gives 0 for null and throws FormatException for text that is not a
            // number.
            int oNumber = Convert.ToInt32(orderNumber);
            if (ViewModel.Order.iNumber != oNumber) { return; }
            if (result)
            {
                ViewModel.Message = Utils.GetResourceString(329);
                await TaskEx.Delay(1000);
                ViewModel.Message = Utils.GetResourceString(91);
            }
            else
            {
                ViewModel.Message = Utils.GetResourceString(330);
                await TaskEx.Delay(1000);
                Close();
            }
        }

        /// <summary>
        /// On success it shows a text for 1.5 seconds, then asks the endpoint whether a price
        /// update is available, which leads to CheckedPriceUpdateAvailable. In the error path,
        /// rootPath is placed into the header text, so "D:\welderia" would appear in the dialog.
        /// </summary>
        public async void DataCoreInstalled(string machineName, string rootPath, string orderNumber, bool result, Exception error)
        {
            if (error != null)
            {
                var messages = new List<string>();
                Utils.ExpandExceptionMsg(ref messages, error);
                string errMsg = string.Format(Utils.GetResourceString(83), rootPath) + Environment.NewLine;
                foreach (var message in messages) { errMsg += message + Environment.NewLine; }
                MessageBox.Show(errMsg, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }
            int oNumber = Convert.ToInt32(orderNumber);
            if (ViewModel.Order.iNumber != oNumber) { return; }
            if (result)
            {
                ViewModel.Message = Utils.GetResourceString(430);
                await TaskEx.Delay(1500);
                Endpoint.CheckPriceUpdateAvailable(ViewModel.Order.iNumber);
            }
            else
            {
                MessageBox.Show(Utils.GetResourceString(431), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// A documentCount above zero starts the price update with the bar scaled to that count;
        /// for example, 40 gives a bar from 0 to 40. Zero or less shows a text and closes the
        /// window.
        /// </summary>
        public void CheckedPriceUpdateAvailable(string machineName, string orderNumber, string mailingNumber, string mailingDate, int documentCount, Exception error)
        {
            if (error != null)
            {
                var messages = new List<string>();
                Utils.ExpandExceptionMsg(ref messages, error);
                string errMsg = Utils.GetResourceString(432) + Environment.NewLine;
                foreach (var message in messages) { errMsg += message + Environment.NewLine; }
                MessageBox.Show(errMsg, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }
            int oNumber = Convert.ToInt32(orderNumber);
            if (ViewModel.Order.iNumber != oNumber) { return; }
            if (documentCount > 0)
            {
                ViewModel.Message = Utils.GetResourceString(91);
                ViewModel.ProgressBarMaximum = documentCount;
                ViewModel.ProgressBarValue = 0;                
                Endpoint.RunPriceUpdate(ViewModel.Order.iNumber);
            }
            else
            {
                ViewModel.Message = Utils.GetResourceString(433);
                Close();
            }
        }

        /// <summary>
        /// The order number is checked before the error, so errors for other orders are not shown.
        /// An error clears the message but leaves the window open. Otherwise counter 12 of count 40
        /// shows the formatted text and puts the bar at 12 out of 40, and every report resizes the
        /// bar to the count it carries.
        /// </summary>
        public void PriceUpdateProgress(string machineName, string orderNumber, int counter, int count, string page, string message, Exception error)
        {
            int oNumber = Convert.ToInt32(orderNumber);
            if (ViewModel.Order.iNumber != oNumber) { return; }
            ViewModel.State = InstallWindowViewModel.eState.Installing;
            if (error != null)
            {
                var messages = new List<string>();
                Utils.ExpandExceptionMsg(ref messages, error);
                string errMsg = Utils.GetResourceString(432) + Environment.NewLine;
                foreach (var exceptionMessage in messages) { errMsg += exceptionMessage + Environment.NewLine; }
                MessageBox.Show(errMsg, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                ViewModel.Message = "";
                return;
            }
            else
            {
                ViewModel.Message = string.Format(Utils.GetResourceString(256), counter, count);
                ViewModel.ProgressBarValue = counter;
                ViewModel.ProgressBarMaximum = count;
                ViewModel.ProgressBarVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The state is set to Aborting before Close runs, so the Closing handler runs with that
        /// state already in place.
        /// </summary>
        public void PriceUpdateAborted(string machineName, string orderNumber, int counter, int count, string message)
        {
            int oNumber = Convert.ToInt32(orderNumber);
            if (ViewModel.Order.iNumber != oNumber) { return; }
            ViewModel.State = InstallWindowViewModel.eState.Aborting;
            Close();
        }

        /// <summary>
        /// The bar is set to full and hidden, and the completion text stays for three seconds
        /// before the window closes.
        /// </summary>
        public async void PriceUpdateCompleted(string machineName, string orderNumber, int counter, int count, string message)
        {
            int oNumber = Convert.ToInt32(orderNumber);
            if (ViewModel.Order.iNumber != oNumber) { return; }
            ViewModel.State = InstallWindowViewModel.eState.Completed;
            ViewModel.ProgressBarMaximum = 100;
            ViewModel.ProgressBarValue = 100;
            ViewModel.ProgressBarVisibility = Visibility.Collapsed;
            ViewModel.Message = Utils.GetResourceString(423);
            await TaskEx.Delay(3000);
            Close();
        }

        /// <summary>
        /// Reloads the drive list whenever the service reports changed devices; this hides the list
        /// and button again until the new query finishes.
        /// </summary>
        public async void AttachedDevicesChanged() { await LoadDrives(); }

        /// <summary>
        /// These callbacks have empty bodies in this window, so those notifications have no effect
        /// here.
        /// </summary>
        public void EndpointShutdown(string endpointName, Uri endpointUri)
        {
        }

        public void RemoteConnectionsTestCompleted(string machineName, bool passed, string message)
        {
        }

        public void ServiceOrderRefreshed(string machineName, string orderNumber)
        {
        }

        public void OnServiceOrderRefreshed(string machineName, string orderNumber)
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
    }
}
