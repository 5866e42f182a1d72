/*
 * Gives the rest of the program static calls to the welderia WCF service for pings, licence and
 * machine-ID checks, order lookups and update dates. Every public call goes through Open, which
 * gets a client from GetInterface on the binding from GetBasicBinding, tries to open it up to
 * three times, and then either returns true or throws the last error. The binding reads its
 * timeouts from HostServiceFactory.DefaultTimeout and its proxy from Core.GlobalProxyAddress each
 * time it is built. Version is sent to the service by PingLogin, RegisterMachineID and OrderInfo.
 * A missing licence, machine ID or order number gives false, an empty value, -1 or null before any
 * client is built, and some methods turn every error into such a value while others let errors
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using System.Net.Security;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.Common;
using obdaLor.Model.HostService;

namespace obdaLor.Model.welderiaWCFService.Client
{
/// <summary>
/// Static wrapper. Each call opens a new service client, makes one or a few calls, and closes the
/// client in finally if it is still open.
/// </summary>
public class welderiaWCFServiceClient
{
    #region Static Fields

    /// <summary>
    /// Sent to the service through SetSoftwareVersion by PingLogin, RegisterMachineID and
    /// OrderInfo. It is read at each of those calls, and it is null until something assigns it.
    /// </summary>
    public static string Version { get; set; }
    public static string ProxyAddress { get; set; }
    public static int ProxyPort { get; set; }
    public static Uri ProxyUri { get
        {
            if (welderiaWCFServiceClient.ProxyPort > 0)
                return new Uri(string.Format("{0}:{1}", welderiaWCFServiceClient.ProxyAddress, welderiaWCFServiceClient.ProxyPort));
            return new Uri(string.Format("{0}", welderiaWCFServiceClient.ProxyAddress));
        }
    }
    public static string ProxyUserName { get; set; }
    public static string ProxyPassword { get; set; }

    // Service Endpoint
    private static string _endPointAddress = @"http://documents.example/obdaLor.004/Service.svc";
    /// <summary>
    /// GetInterface reads this on every call, so a new value applies to the next client that is
    /// opened.
    /// </summary>
    public static string EndpointAddress {get { return _endPointAddress; } set { _endPointAddress = value; }}

    // Service Timeout
    public static double DefaultTimeout{get { return HostServiceFactory.DefaultTimeout.TotalSeconds; }}


    // Default Client Network Binding

    public static BasicHttpBinding GetBasicBinding
    {
        get
        {
            // A new binding is built on every get, so a changed global proxy or default timeout
            // applies to the next client that GetInterface creates.
            BasicHttpBinding binding = new BasicHttpBinding();
            // Both timeouts come from HostServiceFactory.DefaultTimeout.
            binding.ReceiveTimeout = TimeSpan.FromSeconds(welderiaWCFServiceClient.DefaultTimeout);
            binding.OpenTimeout = TimeSpan.FromSeconds(welderiaWCFServiceClient.DefaultTimeout);

            // Messages are limited to 512000 bytes. The array quota is set to the same size so
            // that an array filling the whole message is not rejected by the reader quotas.
            binding.MaxReceivedMessageSize = 512000;
            binding.ReaderQuotas.MaxArrayLength = (int)binding.MaxReceivedMessageSize;

            // With no global proxy, ProxyAddress is cleared and the system's default web proxy is
            // used instead.
            if (string.IsNullOrEmpty(Core.GlobalProxyAddress))
            {
                binding.ProxyAddress = null;
                binding.UseDefaultWebProxy = true;
            }
            else
            {
                var proxyAddress = Core.GlobalProxyAddress;
                if (!proxyAddress.Contains("://"))
                    proxyAddress = "http://" + proxyAddress;
                // UseDefaultWebProxy is turned off so that the explicit address is the proxy that
                // gets used.
                binding.ProxyAddress = new Uri(proxyAddress);
                binding.UseDefaultWebProxy = false;
            }

            return binding;
        }
    }

    /// <summary>
    /// Built like GetBasicBinding, except that only the open timeout is set and
    /// Core.GlobalProxyAddress goes to new Uri as it is, with no scheme added.
    /// </summary>
    public static WSHttpBinding GetWSBinding
    {
        get
        {
            WSHttpBinding binding = new WSHttpBinding();
            binding.OpenTimeout = TimeSpan.FromSeconds(welderiaWCFServiceClient.DefaultTimeout);

            binding.MaxReceivedMessageSize = 512000;
            binding.ReaderQuotas.MaxArrayLength = (int)binding.MaxReceivedMessageSize;

            if (string.IsNullOrEmpty(Core.GlobalProxyAddress))
            {
                binding.ProxyAddress = null;
                binding.UseDefaultWebProxy = true;
            }
            else
            {
                binding.ProxyAddress = new Uri(Core.GlobalProxyAddress);
                binding.UseDefaultWebProxy = false;
            }

            return binding;
        }
    }
    #endregion

    #region Public static methods

    /// <summary>
    /// Each call returns a new client that has not been opened. Open calls it first and again
    /// whenever a disposed or faulted client has to be replaced.
    /// </summary>
    private static IwelderiaServiceClient GetInterface()
    {
        // Clients are always built on the basic HTTP binding and the current EndpointAddress.
        return new IwelderiaServiceClient(welderiaWCFServiceClient.GetBasicBinding, new EndpointAddress(EndpointAddress));
    }

    /// <summary>
    /// If building the first client throws, the out parameter is never assigned and the caller's
    /// variable stays null. Once GetInterface has returned, _client holds a client whether Open
    /// then returns or throws.
    /// </summary>
    private static bool Open(out IwelderiaServiceClient _client)
    {
        // Turns off the Expect: 100-continue handshake so request bodies are sent at once. This
        // setting applies to the whole process.
        ServicePointManager.Expect100Continue = false;

        Exception exception = null;
        _client = welderiaWCFServiceClient.GetInterface();
        // Up to three open attempts. Timeout and communication errors stop at once. A disposed or
        // faulted client is rebuilt and retried; any other error is simply retried. After the loop
        // the last exception is thrown, so callers get either true or an exception.
        for (int i = 1; i <= 3; i++)
        {
            try
            {
                _client.Open();
                return true;
            }
            catch (TimeoutException exp)
            {
                exception = exp;
                break;
            }
            catch (CommunicationException exp)
            {
                // The inner exception, when there is one, carries the network error that caused
                // the failure. Its message is added to the fixed text so that callers see why the
                // connection failed.
                if (exp.InnerException != null)
                {
                    var msg = "Could not connect to the welderia WCF service. ";
                    msg += exp.InnerException.Message;
                    // Only the inner message is kept; the original exception and its stack are
                    // dropped.
                    exception = new Exception(msg);                   
                } 
                else
                    exception = exp;
                break;
            }
            catch (ObjectDisposedException exp)
            {
                exception = exp;

                // A disposed client cannot be opened again, so the next pass works on a fresh one.
                _client = welderiaWCFServiceClient.GetInterface();
                continue;
            }
            catch (System.InvalidOperationException exp)
            {
                exception = exp;
                // An opened client is closed and a faulted one is replaced. A client in any other
                // state is simply retried on the next pass.
                if (_client.State == CommunicationState.Opened)
                    _client.Close();
                else if (_client.State == CommunicationState.Faulted)
                {
                    _client = welderiaWCFServiceClient.GetInterface();
                }
                continue;
            }
            catch (Exception exp)
            {
                exception = exp;
                continue;
            }
        }

        // Every pass that does not return stores its exception, so after a failed attempt the most
        // recent error is thrown here.
        if (exception != null)
            throw exception;
          

        return false;
    }

    /// <summary>
    /// Returns true only when Ping answers true and a data call also succeeds. Any error, including
    /// one thrown by Open, gives false.
    /// </summary>
    public static bool Ping()
    {
        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
            {
                var result = _client.Ping();
                if (result)
                {
                    try
                    {
                        // A real data call with a random GUID as licence follows Ping. A service
                        // that answers Ping but fails on this call therefore counts as
                        // unavailable. The returned orders are discarded.
                        _client.GetInactiveOrders(Guid.NewGuid().ToString());
                        return true;
                    }
                    catch (Exception exp)
                    {
                        return false;
                    }
                }
                else
                    return false;
            }
            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            // _client is still null here when Open threw before assigning it.
            if (_client != null)
            {
                if (_client.State == CommunicationState.Opened)
                    _client.Close();
            }
        }
    }

    /// <summary>
    /// Returns an empty string when the service is reachable. Otherwise it returns the localized
    /// not-available message, followed by each expanded exception message on its own line.
    /// </summary>
    public static string PingWithExceptionMessage()
    {
        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
            {
                var result = _client.Ping();
                if (result)
                {
                    // This is the same data check that Ping makes. If it throws, the catch below
                    // builds the message from that exception.
                    _client.GetInactiveOrders(Guid.NewGuid().ToString());
                }
                // When Ping answers false, only the plain not-available message is returned, with
                // no exception lines.
                if (result)
                    return string.Empty;

                return Common.Utils.GetResourceString("MsgWCFServiceClientServiceNotAvailable_MsgBody");
            }
            return Common.Utils.GetResourceString("MsgWCFServiceClientServiceNotAvailable_MsgBody");
        }
        catch (Exception exp)
        {
            var exceptions = new List<string>();

            Common.Utils.ExpandExceptionMsg(ref exceptions, exp);

            // Example: if the list holds messages A and B, the result is the not-available text, a
            // line break, A, a line break, B and a final line break.
            var strMsg = Common.Utils.GetResourceString("MsgWCFServiceClientServiceNotAvailable_MsgBody") + Environment.NewLine;
            foreach (var msg in exceptions)
                strMsg += msg + Environment.NewLine;
            return strMsg;
        }
        finally
        {
            if (_client != null && _client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static bool PingLogin(string license, int orderNum, string machineID)
    {
        // Both the licence and the machine ID are required. orderNum is not checked here, so 0 is
        // passed on to the service.
        if (string.IsNullOrEmpty(license) || string.IsNullOrEmpty(machineID))
            return false;

        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
            {
                // Only a positive address number counts as a known licence. The software version
                // is recorded before the login ping. Any error gives false.
                var addressNum = _client.LicenseToAddressNum(license);
                if (addressNum > 0)
                {
                    _client.SetSoftwareVersion(license, orderNum, welderiaWCFServiceClient.Version);
                    // Along with the licence data, this sends the Windows user name, the full
                    // computer name, the OS version and the user domain of this machine.
                    return (_client.PingLogin(license, addressNum, orderNum, machineID, Environment.UserName, Helpers.NetworkBrowser.FullComputerName(), Environment.OSVersion.ToString(), Environment.UserDomainName));
                }
                else
                    return false;

            }
            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (_client != null && _client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    /// <summary>
    /// Returns true only when both service calls return true. Missing input, a false answer or any
    /// error gives false.
    /// </summary>
    public static bool RegisterMachineID(string license, int orderNum, string machineID)
    {
        if (string.IsNullOrEmpty(license))
            return false;

        if (string.IsNullOrEmpty(machineID))
            return false;

        // Order number 0 means no order; other values, including negatives, are passed on.
        if (orderNum == 0)
            return false;

        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
            {
                // The machine ID is registered only if recording the version succeeded.
                var result = _client.SetSoftwareVersion(license, orderNum, welderiaWCFServiceClient.Version);
                if (result)
                    result = _client.SetRegisteredMachineID(license, orderNum, machineID);
                return result;
            }
            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            if ( _client != null &&
                 _client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static bool ResetMachineID(string license, int orderNum)
    {
        if (string.IsNullOrEmpty(license))
            return false;

        // These guards give false before any client is built. Errors after that are not caught.
        if (orderNum == 0)
            return false;

        // There is no catch here, so errors from Open or the service call reach the caller.
        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
                return _client.ResetRegisteredMachineID(license, orderNum);
            return false;
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static string RegisteredMachineID(string license, int orderNum)
    {
        if (string.IsNullOrEmpty(license))
            return string.Empty;

        // An empty string is returned both for missing input and when no client was opened, so
        // callers cannot tell these cases apart from an empty ID sent back by the service.
        if (orderNum == 0)
            return string.Empty;

        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
                return _client.GetRegisteredMachineID(license, orderNum);
            return string.Empty;
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static string GetLicenseFromMachineID(string machineID)
    {
        if (string.IsNullOrEmpty(machineID))
            return string.Empty;

        IwelderiaServiceClient _client = null;
        try
        {
            // The value from GetDeviceSerialNumber is returned in its ToString form. Errors from
            // Open or the call reach the caller.
            if (welderiaWCFServiceClient.Open(out _client))
                return _client.GetDeviceSerialNumber(machineID).ToString();
            return string.Empty;
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static bool ValidateLicence(string license)
    {
        if (string.IsNullOrEmpty(license))
            return false;

        IwelderiaServiceClient _client = null;
        try
        {
            // The licence is trimmed and lower-cased before it is sent, so " ABC " is checked as
            // "abc". A licence of only spaces passes the guard and is sent as an empty string.
            if (welderiaWCFServiceClient.Open(out _client))
                return _client.AccountIsValid(license.Trim().ToLower());
            return false;
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static List<ServiceOrder> AllOrders(string license)
    {
        if (string.IsNullOrEmpty(license))
        {
            return new List<ServiceOrder>();
        }

        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
            {
                // Only failures of GetAllOrders give an empty list. Errors thrown by Open still
                // reach the caller.
                try
                {
                    var orders = _client.GetAllOrders(license);
                    // If GetAllOrders returns null, the List constructor throws
                    // ArgumentNullException, and the catch below turns that into an empty list.
                    return new List<ServiceOrder>(orders);
                }
                catch (Exception exp)
                {
                    return new List<ServiceOrder>();
                }
                
            }
            return new List<ServiceOrder>();
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

        /// <summary>
        /// Runs the same steps as AllOrders on a pool thread. Unlike AllOrders, service errors are
        /// not caught and surface when the task is awaited.
        /// </summary>
        public async Task<List<ServiceOrder>> AllOrdersAsync(string license)
        {
            // Unlike the other members, this is an instance method, so calling it needs an object
            // of this class. The empty-licence guard also runs inside the delegate, so even that
            // case finishes through the task.
            return await TaskEx.Run(
                () =>
                {
                    if (string.IsNullOrEmpty(license))
            {
                return new List<ServiceOrder>();
            }

            IwelderiaServiceClient _client = null;
            try
            {
                if (welderiaWCFServiceClient.Open(out _client))
                {
                    // Here a null result from GetAllOrders makes the List constructor throw, and
                    // that exception surfaces when the task is awaited.
                    var orders = _client.GetAllOrders(license);
                    return new List<ServiceOrder>(orders);
                }
                return new List<ServiceOrder>();
            }
            finally
            {
                if (_client.State == CommunicationState.Opened)
                    _client.Close();
            }
                });
        }

    /// <summary>
    /// Returns the active orders for the licence as a new list. Errors from Open or
    /// GetAllActiveOrders are not caught.
    /// </summary>
    public static List<ServiceOrder> AllActivatedOrders(string license)
    {
        if (string.IsNullOrEmpty(license))
            return new List<ServiceOrder>();

        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
            {
                var orders = _client.GetAllActiveOrders(license);
                return new List<ServiceOrder>(orders);
            }
            return new List<ServiceOrder>();
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static List<ServiceOrder> ActivatedOrders(string license, string deviceID)
    {
        if (string.IsNullOrEmpty(license))
            return new List<ServiceOrder>();

        // Both the licence and the device ID are required. Either one missing gives an empty list
        // without contacting the service.
        if (string.IsNullOrEmpty(deviceID))
            return new List<ServiceOrder>();

        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
            {
                // The active orders are requested for this licence and device, always with true as
                // the third argument.
                var orders = _client.GetActiveOrders(license, deviceID, true);
                return new List<ServiceOrder>(orders);
            }
            return new List<ServiceOrder>();
        }
        finally
        {
            if (_client != null && _client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static List<ServiceOrder> UnactivatedOrders(string license)
    {
        if (string.IsNullOrEmpty(license))
            return new List<ServiceOrder>();

        IwelderiaServiceClient _client = null;
        try
        {
            if ( welderiaWCFServiceClient.Open(out _client) )
            {
                // This is the call that Ping and PingWithExceptionMessage make with a random GUID
                // as the licence.
                var orders = _client.GetInactiveOrders(license);
                return new List<ServiceOrder>(orders);
            }
            return new List<ServiceOrder>();
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static ServiceOrder OrderInfo(string license, int orderNum)
    {
        // An empty licence or order number 0 gives null without contacting the service.
        if (string.IsNullOrEmpty(license) || orderNum == 0)
            return null;

        IwelderiaServiceClient _client = null;
        try
        {
            if ( welderiaWCFServiceClient.Open(out _client) )
            {
                // When the order exists, the version is also recorded and a login ping is sent
                // with the order's stored machine ID. Their results are ignored. Any error gives
                // null.
                var order = _client.GetOrderInfo(license, orderNum);
                if (order != null)
                {
                    _client.SetSoftwareVersion(license, orderNum, welderiaWCFServiceClient.Version);

                    var addressNum = _client.LicenseToAddressNum(license);
                    if (addressNum > 0)
                    {
                        _client.PingLogin(license, addressNum, orderNum, order.sMachineID, Environment.UserName, Helpers.NetworkBrowser.FullComputerName(), Environment.OSVersion.ToString(), Environment.UserDomainName);
                    }
                }
                // If SetSoftwareVersion, LicenseToAddressNum or PingLogin throws, the catch
                // returns null, even though the order was found.
                return order;
            }
            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (_client != null && _client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static bool IsDemoOrder(string license, int orderNum)
    {
        if (string.IsNullOrEmpty(license) || orderNum == 0)
            return false;

        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
            {
                // The service's answer is returned as it is. Unlike OrderInfo, errors from Open or
                // this call reach the caller.
                var isDemo = _client.IsDemoOrder(license, orderNum);
                return isDemo;
            }
            return false;
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static ServiceOrder GetChildOrderInfo(string license, int orderNum)
    {
        if (string.IsNullOrEmpty(license) || orderNum == 0)
            return null;

        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
            {
                // Whatever GetOrderChild returns, including null, is passed straight back to the
                // caller.
                var child = _client.GetOrderChild(license, orderNum);
                return child;
            }
            return null;
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static ServiceOrder GetParentOrderInfo(string license, int orderNum)
    {
        if (string.IsNullOrEmpty(license) || orderNum == 0)
            return null;

        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
            {
                // Whatever GetOrderParent returns, including null, is passed straight back. Errors
                // are not caught.
                var parent = _client.GetOrderParent(license, orderNum);
                return parent;
            }
            return null;
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }
    #endregion

    /// <summary>
    /// The date goes to SetDateLastUpdateRun unchanged, with no conversion between local time and
    /// UTC. The service's answer is returned.
    /// </summary>
    public static bool SetLastUpdateRunDate(string license, int orderNum, DateTime date)
    {
        if (string.IsNullOrEmpty(license) || orderNum == 0)
            return false;

        IwelderiaServiceClient _client = null;
        try
        {
            if (welderiaWCFServiceClient.Open(out _client))
                return _client.SetDateLastUpdateRun(license, orderNum, date);
            return false;
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }

    public static int GetAddressFromLicense(string license)
    {
        // Returns -1 for an empty licence or when no client is opened; otherwise it returns the
        // service's value. PingLogin treats only positive values as valid.
        if (string.IsNullOrEmpty(license))
            return -1;

        IwelderiaServiceClient _client = null;
        try
        {
            // Errors from Open or LicenseToAddressNum are not caught and reach the caller.
            if (welderiaWCFServiceClient.Open(out _client))
                return _client.LicenseToAddressNum(license);
            return -1;
        }
        finally
        {
            if (_client.State == CommunicationState.Opened)
                _client.Close();
        }
    }
}
}
