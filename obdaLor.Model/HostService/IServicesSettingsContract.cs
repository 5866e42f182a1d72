/*
 * Declares the WCF contract that the settings endpoint serves. It has a ping and five get/set
 * pairs: the license, auto-run of updates, the proxy address, and two flags about remote clients.
 * Every operation is request-reply, so each caller waits for the host's answer.
 */
using System;
using System.ServiceModel;

namespace obdaLor.Model.HostService
{
    /// <summary>
    /// The Windows service's settings, read and written by the manager over the settings endpoint.
    /// </summary>
    [ServiceContract(Namespace = "http://welderia.DocumentService.HostService.Settings")]
    public interface IServicesSettingsContract
    {
        /// <summary>
        /// IsOneWay = false makes even the void setters wait for the host's reply, so a failure on
        /// the host reaches the caller as a fault instead of being lost.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool PingHost();

        [OperationContract(IsOneWay = false)]
        string GetLicense();

        [OperationContract(IsOneWay = false)]
        bool SetLicense(string _value);

        [OperationContract(IsOneWay = false)]
        bool GetAutoRunUpdate();

        [OperationContract(IsOneWay = false)]
        bool SetAutoRunUpdate(bool _value);

        [OperationContract(IsOneWay = false)]
        string GetProxyAddress();

        [OperationContract(IsOneWay = false)]
        void SetProxyAddress(string _value);

        [OperationContract(IsOneWay = false)]
        bool GetRemoteClientsCanRunUpdates();

        [OperationContract(IsOneWay = false)]
        void SetRemoteClientsCanRunUpdates(bool _value);

        [OperationContract(IsOneWay = false)]
        bool GetRemoteClientsNotifiedOfUpdates();

        [OperationContract(IsOneWay = false)]
        void SetRemoteClientsNotifiedOfUpdates(bool _value);
    }
}
