/*
 * Holds a machine's name and service path, plus flags and a message for testing and saving it, and
 * notifies bindings of changes through INotifyPropertyChanged. Each backed setter raises
 * PropertyChanged only when the value differs from the stored one. While running in the WPF
 * designer, both button flags report true. Machines sort case-insensitively by Name through the
 * explicit IComparable implementation.
 */
using System;
using System.ComponentModel;
using System.Windows;
using obdaLor.Model.Common.Enums;

namespace obdaLor.Model.HostService
{
    public class NetworkMachine : IComparable<NetworkMachine>, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            // Copying the handler to a local first means a subscriber removed between the null
            // check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// These auto-properties raise no PropertyChanged, so bindings do not see changes made
        /// after they first read them.
        /// </summary>
        public string Name { get; set; }
        public string ServicePath { get; set; }

        private bool _IsTestConnectionButtonActive;
        private bool _IsSaveMachineButtonActive;
        private string _TestResultMessage;
        private bool _IsTestResultMessageActive;
        private Language _eLanguage;

        public bool IsTestConnectionButtonActive
        {
            get
            {
                // In the designer this returns true whatever the field holds, so the button shows
                // as active there.
                if (IsInDesignMode) return true;
                return _IsTestConnectionButtonActive;
            }
            set
            {
                // Assigning the current value again raises no event.
                if (_IsTestConnectionButtonActive != value)
                {
                    _IsTestConnectionButtonActive = value;
                    RaisePropertyChanged("IsTestConnectionButtonActive");
                }
            }
        }
        public bool IsSaveMachineButtonActive
        {
            get
            {
                if (IsInDesignMode) return true;
                return _IsSaveMachineButtonActive;
            }
            set
            {
                if (_IsSaveMachineButtonActive != value)
                {
                    _IsSaveMachineButtonActive = value;
                    RaisePropertyChanged("IsSaveMachineButtonActive");
                }
            }
        }
        public string TestResultMessage
        {
            get
            {
                return _TestResultMessage;
            }
            set
            {
                // String inequality compares contents, so assigning equal text, or null over null,
                // raises nothing.
                if (_TestResultMessage != value)
                {
                    _TestResultMessage = value;
                    RaisePropertyChanged("TestResultMessage");
                }
            }
        }
        public bool IsTestResultMessageActive
        {
            get
            {
                return _IsTestResultMessageActive;
            }
            set
            {
                if (_IsTestResultMessageActive != value)
                {
                    _IsTestResultMessageActive = value;
                    RaisePropertyChanged("IsTestResultMessageActive");
                }
            }
        }
        public Language eLanguage
        {
            get
            {
                return _eLanguage;
            }
            set
            {
                if (_eLanguage != value)
                {
                    _eLanguage = value;
                    RaisePropertyChanged("eLanguage");
                }
            }
        }

        public NetworkMachine()
        {
        }


        /// <summary>
        /// Both names are uppercased and then compared ordinally, so "alpha" and "ALPHA" give 0,
        /// and "b" against "A" is positive. A null Name or a null other throws.
        /// </summary>
        int IComparable<NetworkMachine>.CompareTo(NetworkMachine other)
        {
            return string.CompareOrdinal(this.Name.ToUpper(), other.Name.ToUpper());
        }

        public static bool IsInDesignMode
        {
            get
            {
                try
                {
                    var prop = System.ComponentModel.DesignerProperties.IsInDesignModeProperty;
                    // Reads the default metadata value of the designer's IsInDesignMode property
                    // for FrameworkElement, which the designer sets to true.
                    return (bool)DependencyPropertyDescriptor.FromProperty(prop, typeof(FrameworkElement)).Metadata.DefaultValue;
                }
                catch
                {
                    // Any failure counts as not in design mode; nothing is cached, so every read
                    // repeats the lookup.
                    return false;
                }
            }
        }

    }
}
