/*
 * Holds bindable state for an add-machine-endpoint dialog: a language, a machine name, a message,
 * a network-machines label, a workgroup name and a domain name. Each setter compares the new value
 * with the stored one and raises PropertyChanged only when they differ, so assigning the same
 * value twice notifies once. The constructor takes the language from ResourceStrings.eLanguage,
 * and the string properties start as null.
 */
using System.Windows;
using System.ComponentModel;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.Common;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace obdaLor
{
    public class AddMachineEndpointViewModel : DependencyObject, INotifyPropertyChanged
    {
        public obdaLor.Model.Common.Enums.Language eLanguage
        {
            get { return _eLanguage; }
            set { if (_eLanguage != value) { _eLanguage = value; RaisePropertyChanged("eLanguage"); } }
        } private obdaLor.Model.Common.Enums.Language _eLanguage;

        public string MachineName
        {
            get { return _MachineName; }
            // String inequality compares by value and is case-sensitive, so changing only the
            // letter case still raises a notification.
            set { if (_MachineName != value) { _MachineName = value; RaisePropertyChanged("MachineName"); } }
        }
        private string _MachineName;

        public string Message
        {
            get { return _Message; }
            set { if (_Message != value) { _Message = value; RaisePropertyChanged("Message"); } }
        }
        private string _Message;

        public string NetworkMachinesLabel
        {
            get { return _NetworkMachinesLabel; }
            set { if (_NetworkMachinesLabel != value) { _NetworkMachinesLabel = value; RaisePropertyChanged("NetworkMachinesLabel"); } }
        }
        private string _NetworkMachinesLabel;

        public string WorkgroupName
        {
            get { return _WorkgroupName; }
            set { if (_WorkgroupName != value) { _WorkgroupName = value; RaisePropertyChanged("WorkgroupName"); } }
        }
        private string _WorkgroupName;

        public string DomainName
        {
            get { return _DomainName; }
            set { if (_DomainName != value) { _DomainName = value; RaisePropertyChanged("DomainName"); } }
        }
        private string _DomainName;

        public AddMachineEndpointViewModel()
        {
            // This goes through the property setter, but no handler can be attached during
            // construction, so no listener sees this change.
            this.eLanguage = ResourceStrings.eLanguage;
        }

        #region INotifyPropertyChanged private methods
        
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            // The delegate is copied to a local first, so a handler removed on another thread
            // between the null check and the call cannot cause a null invocation.
            var e = this.PropertyChanged;
            if (e != null)
                e(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged private methods
    }
}
