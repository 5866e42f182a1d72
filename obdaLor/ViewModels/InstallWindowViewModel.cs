/*
 * Holds the bindable state of an installation window: the UI language, an install state, the
 * available drives and the chosen one, the target machine, a service order with its readable term,
 * a status message and progress-bar settings. Each setter stores a new value and raises
 * PropertyChanged with the property's name, so bound controls refresh. Assigning Order also
 * recomputes OrderTerm. The constructor copies the language from ResourceStrings.
 */
using System.ComponentModel;
using System.Windows;
using obdaLor.Model.welderiaWCFService;
using obdaLor.Models;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;

namespace obdaLor.ViewModels
{
    public class InstallWindowViewModel : DependencyObject, INotifyPropertyChanged
    {
        private Language _eLanguage;
        public Language eLanguage
        {
            get { return _eLanguage; }
            set
            {
                // Assigning the value already held raises no notification, so repeated or echoed
                // assignments from bindings cause no extra refresh.
                if (_eLanguage != value)
                {
                    _eLanguage = value;
                    RaisePropertyChanged("eLanguage");
                }
            }
        }

        /// <summary>
        /// The setter accepts any of these values in any order; no transition between states is
        /// enforced here.
        /// </summary>
        public enum eState { Empty, Installing, Aborting, Completed };
        private eState _State;
        public eState State
        {
            get { return _State; }
            set
            {
                if (_State != value)
                {
                    _State = value;
                    RaisePropertyChanged("State");
                }
            }
        }

        /// <summary>
        /// The field starts as an ExObservableCollection, so Drives is non-null from construction;
        /// that type must derive from SortableObservableCollection for this to compile.
        /// </summary>
        private SortableObservableCollection<obdaLor.Model.HostService.DriveInfoContract> _Drives = new ExObservableCollection<obdaLor.Model.HostService.DriveInfoContract>();
        public SortableObservableCollection<obdaLor.Model.HostService.DriveInfoContract> Drives
        {
            get { return _Drives; }
            set
            {
                if (_Drives != value)
                {
                    _Drives = value;
                    RaisePropertyChanged("Drives");
                }
            }
        }

        private welderiaEndpoint _Machine;
        public welderiaEndpoint Machine
        {
            get { return _Machine; }
            set
            {
                if (_Machine != value)
                {
                    _Machine = value;
                    RaisePropertyChanged("Machine");
                }
            }
        }

        private ServiceOrder _Order;
        public ServiceOrder Order
        {
            get { return _Order; }
            set
            {
                if (_Order != value)
                {
                    _Order = value;
                    RaisePropertyChanged("Order");
                    // Runs after the Order notification, so listeners see the new Order before
                    // OrderTerm changes. The format gives an abbreviated month name, a two-digit
                    // day and a four-digit year in the current culture, joined by " to ".
                    OrderTerm = string.Format("{0} to {1}", Order.dStartDate.ToString("MMM dd yyyy"), Order.dExpiryDate.ToString("MMM dd yyyy"));
                }
            }
        }

        private string _OrderTerm;
        public string OrderTerm
        {
            get { return _OrderTerm; }
            set
            {
                if (_OrderTerm != value)
                {
                    _OrderTerm = value;
                    RaisePropertyChanged("OrderTerm");
                }
            }
        }

        /// <summary>
        /// Nothing here checks that the selected drive is a member of Drives.
        /// </summary>
        private obdaLor.Model.HostService.DriveInfoContract _SelectedInstallationDrive;
        public obdaLor.Model.HostService.DriveInfoContract SelectedInstallationDrive
        {
            get { return _SelectedInstallationDrive; }
            set
            {
                if (_SelectedInstallationDrive != value)
                {
                    _SelectedInstallationDrive = value;
                    RaisePropertyChanged("SelectedInstallationDrive");
                }
            }
        }

        private string _Message;
        public string Message
        {
            get { return _Message; }
            set
            {
                if (_Message != value)
                {
                    _Message = value;
                    RaisePropertyChanged("Message");
                }
            }
        }

        private Visibility _ProgressBarVisibility;
        public Visibility ProgressBarVisibility
        {
            get { return _ProgressBarVisibility; }
            set
            {
                if (_ProgressBarVisibility != value)
                {
                    _ProgressBarVisibility = value;
                    RaisePropertyChanged("ProgressBarVisibility");
                }
            }
        }

        /// <summary>
        /// Value and maximum are separate properties; nothing here relates one to the other.
        /// </summary>
        private int _ProgressBarValue;
        public int ProgressBarValue
        {
            get { return _ProgressBarValue; }
            set
            {
                if (_ProgressBarValue != value)
                {
                    _ProgressBarValue = value;
                    RaisePropertyChanged("ProgressBarValue");                    
                }
            }
        }

        private int _ProgressBarMaximum;
        public int ProgressBarMaximum
        {
            get { return _ProgressBarMaximum; }
            set
            {
                if (_ProgressBarMaximum != value)
                {
                    _ProgressBarMaximum = value;
                    RaisePropertyChanged("ProgressBarMaximum");
                }
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            // The delegate is copied to a local first, so an unsubscribe between the null check
            // and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion INotifyPropertyChanged Members

        public InstallWindowViewModel()
        {
            // Takes whatever language ResourceStrings holds when the window model is created;
            // later changes there are not picked up.
            this.eLanguage = ResourceStrings.eLanguage;
        }
    }
}
