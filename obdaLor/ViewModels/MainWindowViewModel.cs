/*
 * Drives the main window by keeping the list of saved endpoint machines, a status message and
 * service-upgrade flags, and it hands itself to a MainWindowModel when constructed.
 * LoadSavedServiceMachines shows a loading message and then awaits
 * LoadwelderiaServiceMachinesAsync. That method builds an endpoint for each saved machine name on
 * a background task, classifies it as local-with-service, local or remote, puts it into the list,
 * sorts the list, and writes the deduplicated names back to settings. DeleteMachine removes one
 * endpoint from both the list and the settings. Both paths finish by raising a change notification
 * for the whole list.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Windows;

using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Models;
using obdaLor.Properties;

namespace obdaLor.ViewModels
{
    public class MainWindowViewModel : DependencyObject, INotifyPropertyChanged
    {
        public obdaLor.Model.Common.Enums.Language eLanguage
        {
            get { return _eLanguage; }
            set { if (_eLanguage != value) { _eLanguage = value; RaisePropertyChanged("eLanguage"); } }
        } private obdaLor.Model.Common.Enums.Language _eLanguage;

        public bool IsMachineDetailVisible
        {
            get
            {
                // In design mode the getter returns true whatever the stored flag holds, so the
                // detail area stays visible in a designer.
                if (App.IsInDesignMode)
                    return true;
                return _IsMachineDetailVisible;
            }
            set
            {
                if (_IsMachineDetailVisible != value)
                {
                    _IsMachineDetailVisible = value;
                    RaisePropertyChanged("IsMachineDetailVisible");
                }
            }
        }
        private bool _IsMachineDetailVisible;

        public string Message
        {
            get { return _Message; }
            set { if (_Message != value) { _Message = value; RaisePropertyChanged("Message"); } }
        }
        private string _Message;

        public welderiaEndpoints welderiaServiceMachines
        {
            get;
            set;
        }

        public MainWindowModel Model
        {
            get;
            set;
        }

        public bool IsNewWindowsServiceUpgradeAvailable
        {
            get { return _IsNewWindowsServiceUpgradeAvailable; }
            set
            {
                if (_IsNewWindowsServiceUpgradeAvailable != value)
                {
                    _IsNewWindowsServiceUpgradeAvailable = value;
                    RaisePropertyChanged("IsNewWindowsServiceUpgradeAvailable");
                }
            }
        }
        private bool _IsNewWindowsServiceUpgradeAvailable;

        public string WindowsServiceUpgradePath
        {
            get { return _WindowsServiceUpgradePath; }
            set
            {
                if (_WindowsServiceUpgradePath != value)
                {
                    _WindowsServiceUpgradePath = value;
                    RaisePropertyChanged("WindowsServiceUpgradePath");
                }
            }
        }
        private string _WindowsServiceUpgradePath;

        public MainWindowViewModel()
        {
            eLanguage = ResourceStrings.eLanguage;

            welderiaServiceMachines = new welderiaEndpoints();
            // Model is created last and receives this instance, after the endpoint list it may use
            // already exists.
            Model = new MainWindowModel(this);
        }

        /// <summary>
        /// Load saved service machines from Settings on background thread.
        /// </summary>
        /// <returns></returns>
        async Task LoadwelderiaServiceMachinesAsync()
        {
            // The whole loop runs inside the task rather than on the caller's thread, including
            // the list changes, the settings rewrite and the notification.
            await TaskEx.Run(() =>
            {
                List<string> savedMachineList = new List<string>();
                foreach (string machineName in obdaLor.Properties.Settings.Default.MachineList)
                {
                    if (string.IsNullOrEmpty(machineName))
                        continue;

                    // savedMachineList keeps the first occurrence of each name in its original
                    // order, so settings holding [A, B, A] are written back below as [A, B]. A
                    // repeated name still builds a new endpoint each time.
                    if (!savedMachineList.Contains(machineName))
                        savedMachineList.Add(machineName);
                    var newMachine = new welderiaEndpoint();
                    newMachine.MachineName = machineName;
                    newMachine.Description = machineName;
                    // Only the local machine's service state can be checked here, so every other
                    // machine is marked RemoteEndpoint. The comparison is an exact, case-sensitive string
                    // match.
                    if (machineName == obdaLor.Model.Common.Helpers.NetworkBrowser.FullComputerName())
                    {
                        if (obdaLor.Model.Common.Helpers.IstelroLorRunning)
                            newMachine.eHostType = welderiaEndpoint.HostType.LocalWindowsServiceEndpoint;
                        else
                            newMachine.eHostType = welderiaEndpoint.HostType.LocalEndpoint;
                    }
                    else
                    {
                        newMachine.eHostType = welderiaEndpoint.HostType.RemoteEndpoint;
                    }

                    // IndexOf relies on the endpoint type's equality. When it finds a match, the
                    // old entry is replaced in place, so a reload refreshes eHostType instead of
                    // adding a second entry.
                    var oldIndex = this.welderiaServiceMachines.IndexOf(newMachine);
                    if (oldIndex < 0)
                    {
                        this.welderiaServiceMachines.Add(newMachine);
                    }
                    else
                    {
                        this.welderiaServiceMachines[oldIndex] = newMachine;
                    }
                }

                // Description was set equal to MachineName above, so this effectively sorts the
                // list by machine name.
                this.welderiaServiceMachines.Sort(p => p.Description, ListSortDirection.Ascending);

                // remove any duplicate machines in the saved machine list.
                obdaLor.Properties.Settings.Default.MachineList.Clear();
                foreach (string machineName in savedMachineList)
                {
                    obdaLor.Properties.Settings.Default.MachineList.Add(machineName);
                }
                // Save runs only after Clear and the re-adding loop, so the persisted list matches
                // savedMachineList.
                Settings.Default.Save();
                // This notification is raised on the background thread, so subscribers receive it
                // on that thread and not on the UI thread.
                RaisePropertyChanged("welderiaServiceMachines");
            });
        }

        /// <summary>
        /// Check the list of saved service machines and invoke the
        /// LoadwelderiaServiceMachines function on a background thread.
        /// </summary>
        public async void LoadSavedServiceMachines()
        {
            // update GUI to display loading message until loading is complete
            this.Message = "Loading saved machines...";
            await LoadwelderiaServiceMachinesAsync();
            // This line runs only after the load completes. Because this method is async void, an
            // exception from the load surfaces here and is never returned to the caller.
            this.Message = "";
        }

        public void DeleteMachine(welderiaEndpoint machine)
        {
            // Removal from the list depends on the endpoint's equality, while removal from
            // settings matches by the MachineName string.
            this.welderiaServiceMachines.Remove(machine);
            Settings.Default.MachineList.Remove(machine.MachineName);
            Settings.Default.Save();

            RaisePropertyChanged("welderiaServiceMachines");
        }

        #region INotifyPropertyChanged private methods

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            var e = this.PropertyChanged;
            if (e != null)
                e(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged private methods
    }
}
