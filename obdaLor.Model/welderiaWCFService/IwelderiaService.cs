namespace obdaLor.Model.welderiaWCFService {
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="welderiaWCFService.IwelderiaService")]
    public interface IwelderiaService {

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/IsDemoOrder", ReplyAction="http://tempuri.org/IwelderiaService/IsDemoOrderResponse")]
        bool IsDemoOrder(string license, int orderNumber);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/AccountIsValid", ReplyAction="http://tempuri.org/IwelderiaService/AccountIsValidResponse")]
        bool AccountIsValid(string account);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/GetRegisteredMachineID", ReplyAction="http://tempuri.org/IwelderiaService/GetRegisteredMachineIDResponse")]
        string GetRegisteredMachineID(string license, int ordernum);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/SetRegisteredMachineID", ReplyAction="http://tempuri.org/IwelderiaService/SetRegisteredMachineIDResponse")]
        bool SetRegisteredMachineID(string license, int ordernum, string machineID);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/ResetRegisteredMachineID", ReplyAction="http://tempuri.org/IwelderiaService/ResetRegisteredMachineIDResponse")]
        bool ResetRegisteredMachineID(string license, int ordernum);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/SetSoftwareVersion", ReplyAction="http://tempuri.org/IwelderiaService/SetSoftwareVersionResponse")]
        bool SetSoftwareVersion(string license, int ordernum, string version);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/GetOrder", ReplyAction="http://tempuri.org/IwelderiaService/GetOrderResponse")]
        ServiceOrder GetOrder(string license, string machineID, int iService, int iPriceRegion);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/GetOrderInfo", ReplyAction="http://tempuri.org/IwelderiaService/GetOrderInfoResponse")]
        ServiceOrder GetOrderInfo(string license, int orderNumber);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/GetOrderChild", ReplyAction="http://tempuri.org/IwelderiaService/GetOrderChildResponse")]
        ServiceOrder GetOrderChild(string license, int orderNumber);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/GetOrderParent", ReplyAction="http://tempuri.org/IwelderiaService/GetOrderParentResponse")]
        ServiceOrder GetOrderParent(string license, int orderNumber);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/GetAllOrders", ReplyAction="http://tempuri.org/IwelderiaService/GetAllOrdersResponse")]
        ServiceOrder[] GetAllOrders(string license);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/GetAllActiveOrders", ReplyAction="http://tempuri.org/IwelderiaService/GetAllActiveOrdersResponse")]
        ServiceOrder[] GetAllActiveOrders(string license);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/GetActiveOrders", ReplyAction="http://tempuri.org/IwelderiaService/GetActiveOrdersResponse")]
        ServiceOrder[] GetActiveOrders(string license, string machineID, bool onlyActive);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/GetInactiveOrders", ReplyAction="http://tempuri.org/IwelderiaService/GetInactiveOrdersResponse")]
        ServiceOrder[] GetInactiveOrders(string license);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/Ping", ReplyAction="http://tempuri.org/IwelderiaService/PingResponse")]
        bool Ping();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/GetDeviceSerialNumber", ReplyAction="http://tempuri.org/IwelderiaService/GetDeviceSerialNumberResponse")]
        System.Guid GetDeviceSerialNumber(string machineID);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/PingLogin", ReplyAction="http://tempuri.org/IwelderiaService/PingLoginResponse")]
        bool PingLogin(string license, int addressNum, int orderNum, string machineID, string userName, string machineName, string osVersion, string userDomainName);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/LicenseToAddressNum", ReplyAction="http://tempuri.org/IwelderiaService/LicenseToAddressNumResponse")]
        int LicenseToAddressNum(string license);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwelderiaService/SetDateLastUpdateRun", ReplyAction="http://tempuri.org/IwelderiaService/SetDateLastUpdateRunResponse")]
        bool SetDateLastUpdateRun(string license, int orderNumber, System.DateTime date);
    }
}
