/*
 * Holds the bindable state of a license window: the entered license text, a validation state and
 * the UI language. Each setter stores a changed value and raises PropertyChanged with that
 * property's name; the constructor copies the language from ResourceStrings.
 */
using System.ComponentModel;
using System.Windows;
using obdaLor.Models;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;

namespace obdaLor.ViewModels
{
    public class LicenseWindowViewModel : DependencyObject, INotifyPropertyChanged
    {
        private string _License;
        public string License
        {
            get { return _License; }
            set { if (_License != value) { _License = value; RaisePropertyChanged("License");  } }
        }

        /// <summary>
        /// These states only describe the license check's progress and outcome; nothing in this
        /// class performs the validation or enforces an order between them.
        /// </summary>
        public enum eState { Empty, ValidatingLicenseNumber, ValidLicenseNumber, InvalidLicenseNumber, CannotValidateLicenseNumber };
        private eState _State;
        public eState State
        {
            get { return _State; }
            set { if (_State != value) { _State = value; RaisePropertyChanged("State"); } }
        }

        private Language _eLanguage;
        public Language eLanguage
        {
            get { return _eLanguage; }
            set { if (_eLanguage != value) { _eLanguage = value; RaisePropertyChanged("eLanguage"); } }
        }

        public LicenseWindowViewModel()
        {
            this.eLanguage = ResourceStrings.eLanguage;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
