namespace obdaLor.Model.welderiaWCFService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ServiceOrder", Namespace="http://schemas.datacontract.org/2004/07/welderiaWCFService")]
    [System.SerializableAttribute()]
    public class ServiceOrder : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool bActivatedField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime dCancelledDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime dDueDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime dExpiryDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime dStartDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int iMaxUsersField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int iNumberField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int iPriceRegionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int iServiceField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int iStatusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string sLicenseField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string sMachineIDField;
        
        private System.ComponentModel.PropertyChangedEventHandler propertyChangedField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool bActivated {
            get {
                return this.bActivatedField;
            }
            set {
                if ((this.bActivatedField.Equals(value) != true)) {
                    this.bActivatedField = value;
                    this.RaisePropertyChanged("bActivated");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime dCancelledDate {
            get {
                return this.dCancelledDateField;
            }
            set {
                if ((this.dCancelledDateField.Equals(value) != true)) {
                    this.dCancelledDateField = value;
                    this.RaisePropertyChanged("dCancelledDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime dDueDate {
            get {
                return this.dDueDateField;
            }
            set {
                if ((this.dDueDateField.Equals(value) != true)) {
                    this.dDueDateField = value;
                    this.RaisePropertyChanged("dDueDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime dExpiryDate {
            get {
                return this.dExpiryDateField;
            }
            set {
                if ((this.dExpiryDateField.Equals(value) != true)) {
                    this.dExpiryDateField = value;
                    this.RaisePropertyChanged("dExpiryDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime dStartDate {
            get {
                return this.dStartDateField;
            }
            set {
                if ((this.dStartDateField.Equals(value) != true)) {
                    this.dStartDateField = value;
                    this.RaisePropertyChanged("dStartDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int iMaxUsers {
            get {
                return this.iMaxUsersField;
            }
            set {
                if ((this.iMaxUsersField.Equals(value) != true)) {
                    this.iMaxUsersField = value;
                    this.RaisePropertyChanged("iMaxUsers");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int iNumber {
            get {
                return this.iNumberField;
            }
            set {
                if ((this.iNumberField.Equals(value) != true)) {
                    this.iNumberField = value;
                    this.RaisePropertyChanged("iNumber");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int iPriceRegion {
            get {
                return this.iPriceRegionField;
            }
            set {
                if ((this.iPriceRegionField.Equals(value) != true)) {
                    this.iPriceRegionField = value;
                    this.RaisePropertyChanged("iPriceRegion");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int iService {
            get {
                return this.iServiceField;
            }
            set {
                if ((this.iServiceField.Equals(value) != true)) {
                    this.iServiceField = value;
                    this.RaisePropertyChanged("iService");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int iStatus {
            get {
                return this.iStatusField;
            }
            set {
                if ((this.iStatusField.Equals(value) != true)) {
                    this.iStatusField = value;
                    this.RaisePropertyChanged("iStatus");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string sLicense {
            get {
                return this.sLicenseField;
            }
            set {
                if ((object.ReferenceEquals(this.sLicenseField, value) != true)) {
                    this.sLicenseField = value;
                    this.RaisePropertyChanged("sLicense");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string sMachineID {
            get {
                return this.sMachineIDField;
            }
            set {
                if ((object.ReferenceEquals(this.sMachineIDField, value) != true)) {
                    this.sMachineIDField = value;
                    this.RaisePropertyChanged("sMachineID");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add {
                System.ComponentModel.PropertyChangedEventHandler inEventHandler;
                System.ComponentModel.PropertyChangedEventHandler newEventHandler;
                inEventHandler = this.propertyChangedField;
                System.ComponentModel.PropertyChangedEventHandler comparandEventHandler;
                do  {
                    comparandEventHandler = inEventHandler;
                    newEventHandler = ((System.ComponentModel.PropertyChangedEventHandler)(System.Delegate.Combine(comparandEventHandler, value)));
                    inEventHandler = System.Threading.Interlocked.CompareExchange(ref this.propertyChangedField, newEventHandler, comparandEventHandler);
                }
                while ((inEventHandler != comparandEventHandler));
            }
            remove {
                System.ComponentModel.PropertyChangedEventHandler inEventHandler;
                System.ComponentModel.PropertyChangedEventHandler newEventHandler;
                inEventHandler = this.propertyChangedField;
                System.ComponentModel.PropertyChangedEventHandler comparandEventHandler;
                do  {
                    comparandEventHandler = inEventHandler;
                    newEventHandler = ((System.ComponentModel.PropertyChangedEventHandler)(System.Delegate.Remove(comparandEventHandler, value)));
                    inEventHandler = System.Threading.Interlocked.CompareExchange(ref this.propertyChangedField, newEventHandler, comparandEventHandler);
                }
                while ((inEventHandler != comparandEventHandler));
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler inEventHandler;
            inEventHandler = this.propertyChangedField;
            if ((inEventHandler != null)) {
                inEventHandler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class IwelderiaServiceClient : System.ServiceModel.ClientBase<IwelderiaService>, IwelderiaService {
        
        public IwelderiaServiceClient() {
        }
        
        public IwelderiaServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public IwelderiaServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public IwelderiaServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public IwelderiaServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public bool IsDemoOrder(string license, int orderNumber) {
            return base.Channel.IsDemoOrder(license, orderNumber);
        }
        
        public bool AccountIsValid(string account) {
            return base.Channel.AccountIsValid(account);
        }
        
        public string GetRegisteredMachineID(string license, int ordernum) {
            return base.Channel.GetRegisteredMachineID(license, ordernum);
        }
        
        public bool SetRegisteredMachineID(string license, int ordernum, string machineID) {
            return base.Channel.SetRegisteredMachineID(license, ordernum, machineID);
        }
        
        public bool ResetRegisteredMachineID(string license, int ordernum) {
            return base.Channel.ResetRegisteredMachineID(license, ordernum);
        }
        
        public bool SetSoftwareVersion(string license, int ordernum, string version) {
            return base.Channel.SetSoftwareVersion(license, ordernum, version);
        }
        
        public ServiceOrder GetOrder(string license, string machineID, int iService, int iPriceRegion) {
            return base.Channel.GetOrder(license, machineID, iService, iPriceRegion);
        }
        
        public ServiceOrder GetOrderInfo(string license, int orderNumber) {
            return base.Channel.GetOrderInfo(license, orderNumber);
        }
        
        public ServiceOrder GetOrderChild(string license, int orderNumber) {
            return base.Channel.GetOrderChild(license, orderNumber);
        }
        
        public ServiceOrder GetOrderParent(string license, int orderNumber) {
            return base.Channel.GetOrderParent(license, orderNumber);
        }
        
        public ServiceOrder[] GetAllOrders(string license) {
            return base.Channel.GetAllOrders(license);
        }
        
        public ServiceOrder[] GetAllActiveOrders(string license) {
            return base.Channel.GetAllActiveOrders(license);
        }
        
        public ServiceOrder[] GetActiveOrders(string license, string machineID, bool onlyActive) {
            return base.Channel.GetActiveOrders(license, machineID, onlyActive);
        }
        
        public ServiceOrder[] GetInactiveOrders(string license) {
            return base.Channel.GetInactiveOrders(license);
        }
        
        public bool Ping() {
            return base.Channel.Ping();
        }
        
        public System.Guid GetDeviceSerialNumber(string machineID) {
            return base.Channel.GetDeviceSerialNumber(machineID);
        }
        
        public bool PingLogin(string license, int addressNum, int orderNum, string machineID, string userName, string machineName, string osVersion, string userDomainName) {
            return base.Channel.PingLogin(license, addressNum, orderNum, machineID, userName, machineName, osVersion, userDomainName);
        }
        
        public int LicenseToAddressNum(string license) {
            return base.Channel.LicenseToAddressNum(license);
        }
        
        public bool SetDateLastUpdateRun(string license, int orderNumber, System.DateTime date) {
            return base.Channel.SetDateLastUpdateRun(license, orderNumber, date);
        }
    }
}
