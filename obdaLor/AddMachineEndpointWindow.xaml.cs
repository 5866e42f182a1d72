/*
 * A WPF dialog that lets the user pick a machine, check that its document service answers over
 * TCP, and save it to the persisted machine list. There are two paths. The user can type a name,
 * press Test, then Add. Or the user can expand the search panel, list the machines of a workgroup
 * or domain, test one row with its Connect button and save it with its Save button. Both paths
 * test through IsValid, which pings the service on a background task and shows any errors in a
 * message box. Both save through SaveSelectedMachineLocation. The view model taken from the
 * DataContext carries the chosen name between these steps, and the caller receives it through
 * MachineNameResult once DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using System.Threading;
using static obdaLor.Model.Common.Helpers;
using obdaLor.Model.HostService;
using static obdaLor.Model.Common.Utils;
using System.Windows.Input;
using System.ServiceModel;
using System.Runtime.ConstrainedExecution;
using obdaLor.Models;
using System.Threading.Tasks;
using obdaLor.Properties;
using System.Drawing.Printing;

namespace obdaLor
{
    /// <summary>
    /// Interaction logic for AddMachineEndpointWindow.xaml
    /// </summary>
    public partial class AddMachineEndpointWindow : Window
    {

        #region private data members

        /// <summary>
        /// Chooses which NetworkBrowser lookup GetNetworkMachines runs.
        /// </summary>
        private enum NetworkType { Workgroup, Domain };

        /// <summary>
        /// Set only when the XAML DataContext is an AddMachineEndpointViewModel. The handlers below
        /// dereference it without checking, so they throw if the DataContext is of another type.
        /// </summary>
        AddMachineEndpointViewModel _viewModel = null;

        #endregion

        #region members

        public Language eLanguage = ResourceStrings.eLanguage;

        /// <summary>
        /// Assigned just before DialogResult is set to true, so the caller should read it only
        /// after ShowDialog returns true. It holds either the tested typed name or the name of the
        /// saved search row.
        /// </summary>
        public string MachineNameResult;

        public CancellationTokenSource CancellationTokenSource;

        /// <summary>
        /// Stays null when the owner is not a MainWindow; saving then updates the settings but
        /// skips reloading the main window's list.
        /// </summary>
        private MainWindow _mainWindow;
        #endregion

        #region construction
        public AddMachineEndpointWindow()
        {
            // Must run before the DataContext check below, since the view model comes from the
            // XAML.
            InitializeComponent();
           
            this.eLanguage = ResourceStrings.eLanguage;
            // Owner is read in the ContentRendered handler, once the window has been shown, rather
            // than here in the constructor.
            ContentRendered += AddMachineWindow_ContentRendered;

            if (this.DataContext is AddMachineEndpointViewModel)
            {
                this._viewModel = (AddMachineEndpointViewModel)this.DataContext;
            }
               
        }
    
        #endregion

        #region event handlers

        /// <summary>
        /// Both action buttons start hidden. TestButton appears once a name is typed, and AddButton
        /// appears only after a successful test.
        /// </summary>
        private void AddMachineWindow_ContentRendered(object sender, EventArgs e)
        {
            if ((this.Owner as MainWindow)!=null)
            {
                this._mainWindow = (this.Owner as MainWindow);
            }
            this.TestButton.Visibility = Visibility.Hidden;

            this.AddButton.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Every edit hides AddButton again, so a changed name must be retested before it can be
        /// added. For example, after "srv1" tests fine, typing "2" hides Add until a test of
        /// "srv12" succeeds.
        /// </summary>
        private void MachineName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.MachineName.Text.Length > 0)
            {
                this.TestButton.Visibility = Visibility.Visible;
                this.AddButton.Visibility = Visibility.Hidden;
            }
            else
            {
                this.TestButton.Visibility = Visibility.Hidden;

                this.AddButton.Visibility = Visibility.Hidden;
            }
        }
      
        /// <summary>
        /// Prefills the search fields. The domain path is taken when DomainName is empty and the
        /// computer is joined to a domain with a non-empty name. Otherwise the workgroup radio
        /// button is selected and filled, but only if WorkgroupName is empty. If DomainName already
        /// has text, the else branch runs, so an empty WorkgroupName still switches the selection
        /// to workgroup.
        /// </summary>
        private void SearchExpander_Expanded(object sender, RoutedEventArgs e)
        {
            this.MachineAddressLabel.Visibility = Visibility.Hidden;
            this.MachineAddressPanel.Visibility = Visibility.Hidden;

            if (string.IsNullOrEmpty(this.DomainName.Text) && NetworkBrowser.IsDomainMember() && !string.IsNullOrEmpty(NetworkBrowser.DomainName()))
            {
                this.DomainRadioButton.IsChecked = true;
                this.DomainName.Text = NetworkBrowser.DomainName();
            }
            else
            {
                if (string.IsNullOrEmpty(this.WorkgroupName.Text))
                {
                    this.WorkgroupRadioButton.IsChecked = true;
                    this.WorkgroupName.Text = NetworkBrowser.WorkgroupName();
                }               
            }
        }
     
        /// <summary>
        /// Restores the manual address entry that was hidden while searching.
        /// </summary>
        private void SearchExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            this.MachineAddressLabel.Visibility = Visibility.Visible;
            this.MachineAddressPanel.Visibility = Visibility.Visible;
        }
        private void NetworkMachines_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Lists the machines of the workgroup or domain named next to whichever radio button is
        /// checked. If neither is checked, or the chosen name is empty, the list stays empty and
        /// the label reports 0.
        /// </summary>
        private async Task LoadNetworkMachinesAsync()
        { 
            List<string> networkMachines = new List<string>();
            string networkName = string.Empty;
            try
            {
                // The cursor override and hidden list mark the lookup as busy; the finally block
                // restores both.
                Mouse.OverrideCursor = Cursors.AppStarting;

                this.NetworkMachinesLabel.Visibility = Visibility.Hidden;
                this.NetworkMachines.Visibility = Visibility.Hidden;

                // Cleared first so results from an earlier search don't mix with the new ones.
                this.NetworkMachines.Items.Clear();

                if (this.WorkgroupRadioButton.IsChecked == true)
                {
                    if (this.WorkgroupName.Text.Length>0)
                    {
                        networkName = this.WorkgroupName.Text;
                        // The Find button is disabled while awaiting, so a second click can't
                        // start an overlapping lookup.
                        this.FindWorkgroupMachinesButton.IsEnabled = false;
                        networkMachines = await this.GetNetworkMachines(NetworkType.Workgroup, this.WorkgroupName.Text);
                        this.FindWorkgroupMachinesButton.IsEnabled = true;
                    }
                   
                }
                else if (this.DomainRadioButton.IsChecked == true)
                {
                    if (this.DomainName.Text.Length>0)
                    {
                        networkName = this.DomainName.Text;
                        this.FindDomainMachinesButton.IsEnabled = false;
                        networkMachines = await this.GetNetworkMachines(NetworkType.Domain, this.DomainName.Text);
                        this.FindDomainMachinesButton.IsEnabled = true;
                    }
                   
                }
                // Each name becomes a row with its test button active. ConnectButton_Click and
                // SaveButton_Click later read the row back from the clicked button's DataContext.
                foreach(string networkMachine in networkMachines)
                {
                    NetworkMachine machine = new NetworkMachine();
                    machine.Name = networkMachine;
                    machine.eLanguage = _viewModel.eLanguage;

                    machine.IsTestConnectionButtonActive = true;

                    this.NetworkMachines.Items.Add(machine);
                }
            }
            finally
            {
                // Runs even when the lookup throws, so the label and list reappear and the cursor
                // override is cleared. For example, 3 machines found in "WORKGROUP" gives "3 " +
                // resource 507 + " 'WORKGROUP'.".
                this.NetworkMachinesLabel.Visibility = Visibility.Visible;
                this.NetworkMachinesLabel.Text = $"{networkMachines.Count} {Utils.GetResourceString(507)} '{networkName}'.";

                this.NetworkMachines.Visibility = Visibility.Visible;

                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Returns the names sorted in place with the default string comparison, so rows appear
        /// alphabetically.
        /// </summary>
        private async Task<List<string>> GetNetworkMachines(NetworkType eNetworkType, string networkName)
        {
            List<string> machineNames = new List<string>();

            switch (eNetworkType)
            {
                case NetworkType.Workgroup:
                    machineNames = await obdaLor.Model.Common.Helpers.NetworkBrowser.WorkgroupMachinesAsync(networkName);
                    break;
                case NetworkType.Domain:
                    machineNames = await obdaLor.Model.Common.Helpers.NetworkBrowser.DomainMachinesAsync(networkName);
                    break;
            }
            machineNames.Sort();
            return machineNames;
        }

        /// <summary>
        /// TestSelectedMachine reads the name from the view model, so the typed text is copied
        /// there first. The result itself shows only through the AddButton visibility that
        /// TestSelectedMachine sets.
        /// </summary>
        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            this._viewModel.MachineName = this.MachineName.Text;
           
            var result = await this.TestSelectedMachine();
        }

        /// <summary>
        /// Adds the name last copied into the view model by Test. Because AddButton shows only
        /// after a successful test and hides on any edit, this name is the tested one. Setting
        /// DialogResult closes the dialog.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            this.SaveSelectedMachineLocation();

            this.MachineNameResult = this._viewModel.MachineName;
            this.DialogResult = true;
        }
        /// <summary>
        /// Closes without setting DialogResult, so ShowDialog returns false and MachineNameResult
        /// is left unset.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Searching is allowed only with a non-empty workgroup name.
        /// </summary>
        private void WorkgroupName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.WorkgroupName.Text.Length > 0)
            {
                this.FindWorkgroupMachinesButton.IsEnabled = true;
            }
            else
            {
                this.FindWorkgroupMachinesButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// Searching is allowed only with a non-empty domain name.
        /// </summary>
        private void DomainName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.DomainName.Text.Length > 0)
            {
                this.FindDomainMachinesButton.IsEnabled = true;
            }
            else
            {
                this.FindDomainMachinesButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Shows the busy message (resource 500) through the view model for the whole load, then
        /// clears it.
        /// </summary>
        private async void FindWorkgroupMachinesButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Message = Utils.GetResourceString(500);
            await this.LoadNetworkMachinesAsync();
            _viewModel.Message = "";
        }
        /// <summary>
        /// Identical to the workgroup handler; LoadNetworkMachinesAsync picks the network type from
        /// the radio buttons, not from which button was clicked.
        /// </summary>
        private async void FindDomainMachinesButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Message = Utils.GetResourceString(500);
            await this.LoadNetworkMachinesAsync();
            _viewModel.Message = "";
        }
        /// <summary>
        /// Tests one search row. While the test runs, the row shows the in-progress text and its
        /// Save button is off. It is turned back on only if IsValid succeeds. A failure's details
        /// appear in the message box that IsValid shows, and the row shows the failure text.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                if (button.DataContext is NetworkMachine)
                {
                    NetworkMachine machine = (NetworkMachine)button.DataContext;
                    if (machine != null)
                    {
                        machine.TestResultMessage = Utils.GetResourceString(278);
                        machine.IsTestResultMessageActive = true;
                        machine.IsSaveMachineButtonActive = false;

                        Mouse.OverrideCursor = Cursors.AppStarting;

                        bool isMachineFound = await this.IsValid(machine.Name);

                        Mouse.OverrideCursor = null;

                        if (isMachineFound)
                        {
                            machine.TestResultMessage = Utils.GetResourceString(272);
                            machine.IsSaveMachineButtonActive = true;
                        }
                        else
                        {
                            machine.TestResultMessage = Utils.GetResourceString(273);
                            machine.IsSaveMachineButtonActive = false;
                        }
                    }
                    
                }
            }
        }
        /// <summary>
        /// Saves a search row without going through the Add button. The row's name is put in the
        /// view model first because SaveSelectedMachineLocation reads the name from there.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                if (button.DataContext is NetworkMachine)
                {
                    NetworkMachine machine = (NetworkMachine)button.DataContext;

                    this._viewModel.MachineName = machine.Name;

                    this.SaveSelectedMachineLocation();

                    this.MachineNameResult = machine.Name;

                    this.DialogResult = true;

                }
            }
        }
        /// <summary>
        /// Keeps the domain and workgroup inputs exclusive. The checked side enables its name box,
        /// and enables its Find button only when that box has text; the other side is disabled. The
        /// else branch disables the domain inputs when this handler runs while the button is
        /// unchecked.
        /// </summary>
        private void DomainRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.DomainRadioButton.IsChecked == true)
            {
                this.DomainName.IsEnabled = true;

                if (this.DomainName.Text.Length > 0)
                {
                    this.FindDomainMachinesButton.IsEnabled = true;
                }
                else
                {
                    this.FindDomainMachinesButton.IsEnabled = false;
                }

                this.WorkgroupName.IsEnabled = false;
                this.FindWorkgroupMachinesButton.IsEnabled = false;
           
            }
            else
            {
                this.DomainName.IsEnabled = false;
                this.FindDomainMachinesButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// Mirror of DomainRadioButton_Checked for the workgroup side.
        /// </summary>
        private void WorkgroupRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.WorkgroupRadioButton.IsChecked == true)
            {
                this.WorkgroupName.IsEnabled = true;

                if (this.WorkgroupName.Text.Length > 0)
                {
                    this.FindWorkgroupMachinesButton.IsEnabled = true;
                }
                else
                {
                    this.FindWorkgroupMachinesButton.IsEnabled = false;
                }

                this.DomainName.IsEnabled = false;
                this.FindDomainMachinesButton.IsEnabled = false;

            }
            else
            {
                this.WorkgroupName.IsEnabled = false;
                this.FindWorkgroupMachinesButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// When this computer is in a domain, appends the domain to names that don't already
        /// contain it. For example, "srv1" in domain "example.local" becomes "srv1.example.local".
        /// Contains is a substring test, so any occurrence of the domain text anywhere in the name
        /// prevents the suffix. Any exception is printed and reported as false.
        /// </summary>
        private async Task<bool> TestSelectedDomainMachine(string machineName)
        {
            try
            {
                if (string.IsNullOrEmpty(machineName))
                {
                    return false;
                }
                else
                {
                    if (NetworkBrowser.IsDomainMember())
                    {

                        string strDomainName = NetworkBrowser.DomainName();

                        if (!machineName.Contains(strDomainName))
                        {
                            machineName = machineName + "." + strDomainName;
                        }
                    }
                    this._viewModel.MachineName = machineName;

                    return await this.TestSelectedMachine();
                }
            }
            catch (Exception exception)
            {
                Debug.Print(exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Disables the whole window during the test so no other handler can run. It shows the
        /// result text for one second, then the finally block clears it and restores TestButton.
        /// The finally block shows AddButton only on success and re-enables the window, including
        /// on the early return for an empty name.
        /// </summary>
        private async Task<bool> TestSelectedMachine()
        {
            // Declared outside the try so the finally block can decide AddButton's visibility from
            // it.
            bool success = false;
            try
            {
                string machineName = this._viewModel.MachineName;
                               
                if (string.IsNullOrEmpty(machineName))
                {
                    return false;
                }
                else
                {
                    this.IsEnabled = false;
                    this.TestButton.Visibility = Visibility.Hidden;
                    this.AddButton.Visibility = Visibility.Hidden;

                    this.SearchMessage.Text = String.Concat(Utils.GetResourceString(278), "...");
                    success = await this.IsValid(machineName);
                    if (success)
                    {
                        this.SearchMessage.Text = Utils.GetResourceString(272);
                        // The delay keeps the result text visible before the finally block clears
                        // it.
                        await TaskEx.Delay(1000);
                    }
                    else
                    {
                        this.SearchMessage.Text = Utils.GetResourceString(273);
                        await TaskEx.Delay(1000);
                    }
                    return success;
                }
            }
            catch(Exception exception)
            {
                Debug.Print(exception.Message);
                return false;
            }
            finally
            {
                this.TestButton.Visibility = Visibility.Visible;
                this.SearchMessage.Text = "";
                if (success)
                {
                    this.AddButton.Visibility = Visibility.Visible;
                }
                else
                {
                    this.AddButton.Visibility = Visibility.Hidden;
                }
                this.IsEnabled = true;

            }
        }

        /// <summary>
        /// Skips both the save and the main window reload when the name is already in MachineList.
        /// Otherwise the settings are saved at once so the new entry persists, and the owning
        /// MainWindow reloads its machine list.
        /// </summary>
        private void SaveSelectedMachineLocation()
        {
            if (!obdaLor.Properties.Settings.Default.MachineList.Contains(this._viewModel.MachineName))
            {
                obdaLor.Properties.Settings.Default.MachineList.Add(this._viewModel.MachineName);
                Settings.Default.Save();

                if (this._mainWindow != null)
                {
                   this._mainWindow.ViewModel.LoadSavedServiceMachines();
                }
            }
        }
        /// <summary>
        /// Returns true exactly when the ping succeeds; an empty name returns false without any
        /// network call. The subscription fetch after a successful ping does not change the result,
        /// because both of its branches return true.
        /// </summary>
        private async Task<bool> IsValid(string machineName)
        {
            if(String.IsNullOrEmpty(machineName))
            {
                return false;
            }
            else
            {
                bool isValid = false;

                Exception exception = await this.PingMachineServicesAsync(machineName);
                if (exception == null)
                {
                    isValid = true;
                }
                else
                {
                    string strError = "";
                    List<string> errorMsgs = new List<string>();
                    // Merges the gathered messages into one text for a single message box. A
                    // message is skipped when the text so far already contains it as a substring;
                    // for example, "timeout" after "Connection timeout" is dropped.
                    Utils.ExpandExceptionMsg(ref errorMsgs, exception);
                    foreach (string strMsg in errorMsgs)
                    {
                        if (!strError.Contains(strMsg))
                        {
                            strError += (strMsg + System.Environment.NewLine);
                        }
                    }
                    MessageBox.Show(strError, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    isValid = false;
                }

                if (isValid)
                {
                    DataCoreSources subscriptions = await this.GetMachineHostedDataCoreSourcesAsync(machineName);
                    if (subscriptions.Count > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
               
            }
        }
   
        /// <summary>
        /// Runs the blocking ping on a background task and returns the exception instead of
        /// throwing, so IsValid can report it. A null result means the host answered.
        /// </summary>
        private async Task<Exception> PingMachineServicesAsync(string machineName)
        {
            return await TaskEx.Run(() =>
            {
                try
                {
                    // Every call in this dialog connects on the same fixed document services port;
                    // only the machine name varies.
                    IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(machineName, welderiaEndpoint.WindowsServiceDocumentServicesPort);
                    client.PingHost();
                    return null;
                }
                catch (Exception exception)
                {
                    return exception;
                }
            });
        }

        /// <summary>
        /// Maps each subscription on the machine to a DataCoreSource, with RootPath built from the
        /// drive letter; for example, drive D gives "D:\welderia". Any exception, including a
        /// failed connection, yields an empty collection rather than an error.
        /// </summary>
        private async Task<DataCoreSources> GetMachineHostedDataCoreSourcesAsync(string machineName)
        {
            return await TaskEx.Run(() =>
            {
                try
                {
                    IDocumentServicesContract client = HostServiceFactory.TcpDocumentServiceClient(machineName, welderiaEndpoint.WindowsServiceDocumentServicesPort);
                    List<SubscriptionContract> subscriptions = client.Subscriptions();
                    DataCoreSources dataCoreSources = new DataCoreSources();
                    foreach (SubscriptionContract subscription in subscriptions)
                    {
                        // Subscriptions in the Fpq price region are shown in French; every
                        // other region falls back to English.
                        Language eLanguage = Model.Common.Enums.Language.English;
                        if (subscription.eRegion == PriceRegion.Fpq)
                        {
                            eLanguage = Model.Common.Enums.Language.French;

                        }
                        DataCoreSource dataCoreSource = new DataCoreSource()
                        {
                            DeviceID = subscription.ServiceOrder.sMachineID,
                            DriveLetter = subscription.DriveLetter,
                            RootPath = $"{subscription.DriveLetter}:\\welderia",
                            OrderNum = subscription.OrderNumber,
                            MachineName = machineName,
                            eService = subscription.eService,
                            ePriceRegion = subscription.eRegion,
                            eLanguage = eLanguage
                        };
                        dataCoreSources.Add(dataCoreSource);
                    }

                    return dataCoreSources;
                }
                catch
                {
                    return new DataCoreSources();
                }
            });
        }
        #endregion
    }
}
