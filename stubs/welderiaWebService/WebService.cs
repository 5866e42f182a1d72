// Stand-in for the maker's licence and order web service (IwelderiaService), for runs and tests on
// this machine. It refuses every licence and holds no paid order unless a test adds one.
// Orders and their machine-ID registrations are kept in memory, and only the operations the project
// calls are served; the others throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using obdaLor.Model.welderiaWCFService;

namespace welderiaWebService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class WebService : IwelderiaService
    {
        #region In-memory state

        // Everything below is guarded by Sync. Orders are kept in the order they were added.
        private static readonly object Sync = new object();
        private static readonly List<ServiceOrder> Orders = new List<ServiceOrder>();
        private static readonly Dictionary<string, int> AddressNums = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private static string Key(string license)
        {
            return (license ?? string.Empty).Trim();
        }

        private static bool SameLicense(ServiceOrder order, string license)
        {
            return string.Equals(Key(order.sLicense), Key(license), StringComparison.OrdinalIgnoreCase);
        }

        // Caller holds Sync.
        private static ServiceOrder Find(string license, int orderNumber)
        {
            return Orders.FirstOrDefault(o => SameLicense(o, license) && o.iNumber == orderNumber);
        }

        // Answers are copies, so an order is never read while another call changes it.
        private static ServiceOrder Copy(ServiceOrder order)
        {
            if (order == null)
                return null;
            return new ServiceOrder
            {
                bActivated = order.bActivated,
                dCancelledDate = order.dCancelledDate,
                dDueDate = order.dDueDate,
                dExpiryDate = order.dExpiryDate,
                dStartDate = order.dStartDate,
                iMaxUsers = order.iMaxUsers,
                iNumber = order.iNumber,
                iPriceRegion = order.iPriceRegion,
                iService = order.iService,
                iStatus = order.iStatus,
                sLicense = order.sLicense,
                sMachineID = order.sMachineID
            };
        }

        #endregion

        #region In-process use (tests)

        /// <summary>
        /// Opens the service at the given http address (e.g. http://localhost:8733/obdaLor.004/Service.svc).
        /// </summary>
        public static ServiceHost Start(string address)
        {
            var host = new ServiceHost(typeof(WebService));
            host.AddServiceEndpoint(typeof(IwelderiaService), new BasicHttpBinding(), new Uri(address));
            host.Open();
            return host;
        }

        public static void Stop(ServiceHost host)
        {
            if (host == null)
                return;
            try
            {
                host.Close();
            }
            catch
            {
                host.Abort();
            }
        }

        /// <summary>
        /// Adds a paid order (a copy of it), or replaces the one with the same licence and number.
        /// The first order of a licence gives that licence the next address number.
        /// </summary>
        public static void AddPaidOrder(ServiceOrder order)
        {
            lock (Sync)
            {
                var existing = Find(order.sLicense, order.iNumber);
                if (existing != null)
                    Orders[Orders.IndexOf(existing)] = Copy(order);
                else
                    Orders.Add(Copy(order));

                if (!AddressNums.ContainsKey(Key(order.sLicense)))
                    AddressNums[Key(order.sLicense)] = AddressNums.Count + 1;
            }
        }

        /// <summary>
        /// Forgets every order and address number.
        /// </summary>
        public static void Clear()
        {
            lock (Sync)
            {
                Orders.Clear();
                AddressNums.Clear();
            }
        }

        #endregion

        #region IwelderiaService: operations the project calls

        public bool Ping()
        {
            return true;
        }

        public bool AccountIsValid(string account)
        {
            // A billing server stand-in: no licence is ever valid.
            return false;
        }

        public int LicenseToAddressNum(string license)
        {
            lock (Sync)
            {
                int addressNum;
                return AddressNums.TryGetValue(Key(license), out addressNum) ? addressNum : 0;
            }
        }

        /// <summary>
        /// Answers whether the order is known; the version is not kept.
        /// </summary>
        public bool SetSoftwareVersion(string license, int ordernum, string version)
        {
            lock (Sync)
            {
                return Find(license, ordernum) != null;
            }
        }

        public bool SetRegisteredMachineID(string license, int ordernum, string machineID)
        {
            if (string.IsNullOrEmpty(machineID))
                return false;
            lock (Sync)
            {
                var order = Find(license, ordernum);
                if (order == null)
                    return false;
                order.sMachineID = machineID;
                order.bActivated = true;
                return true;
            }
        }

        public bool ResetRegisteredMachineID(string license, int ordernum)
        {
            lock (Sync)
            {
                var order = Find(license, ordernum);
                if (order == null)
                    return false;
                order.sMachineID = string.Empty;
                order.bActivated = false;
                return true;
            }
        }

        public ServiceOrder GetOrderInfo(string license, int orderNumber)
        {
            lock (Sync)
            {
                return Copy(Find(license, orderNumber));
            }
        }

        /// <summary>
        /// The renewal of an order: the order of the same licence, service and price region that
        /// starts after it (the earliest such start, then the lowest number), or null.
        /// </summary>
        public ServiceOrder GetOrderChild(string license, int orderNumber)
        {
            lock (Sync)
            {
                var parent = Find(license, orderNumber);
                if (parent == null)
                    return null;
                var child = Orders
                    .Where(o => SameLicense(o, license) && o.iService == parent.iService &&
                                o.iPriceRegion == parent.iPriceRegion && o.dStartDate > parent.dStartDate)
                    .OrderBy(o => o.dStartDate).ThenBy(o => o.iNumber)
                    .FirstOrDefault();
                return Copy(child);
            }
        }

        public ServiceOrder[] GetAllOrders(string license)
        {
            lock (Sync)
            {
                return Orders.Where(o => SameLicense(o, license)).Select(Copy).ToArray();
            }
        }

        /// <summary>
        /// Purchased orders of the licence that are not yet activated on a machine.
        /// </summary>
        public ServiceOrder[] GetInactiveOrders(string license)
        {
            lock (Sync)
            {
                return Orders.Where(o => SameLicense(o, license) && !o.bActivated && string.IsNullOrEmpty(o.sMachineID))
                             .Select(Copy).ToArray();
            }
        }

        /// <summary>
        /// The licence of the order registered to the machine ID, or Guid.Empty.
        /// </summary>
        public Guid GetDeviceSerialNumber(string machineID)
        {
            if (string.IsNullOrEmpty(machineID))
                return Guid.Empty;
            lock (Sync)
            {
                var order = Orders.FirstOrDefault(o => o.sMachineID == machineID);
                Guid license;
                if (order != null && Guid.TryParse(Key(order.sLicense), out license))
                    return license;
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Answers true when the login names a machine, the licence has that address number and the
        /// order is one of its orders; the login is not kept.
        /// </summary>
        public bool PingLogin(string license, int addressNum, int orderNum, string machineID, string userName, string machineName, string osVersion, string userDomainName)
        {
            if (string.IsNullOrEmpty(machineID))
                return false;
            lock (Sync)
            {
                int known;
                return AddressNums.TryGetValue(Key(license), out known) && known == addressNum && Find(license, orderNum) != null;
            }
        }

        #endregion

        #region IwelderiaService: operations nothing calls

        public bool IsDemoOrder(string license, int orderNumber)
        {
            throw new NotSupportedException();
        }

        public string GetRegisteredMachineID(string license, int ordernum)
        {
            throw new NotSupportedException();
        }

        public ServiceOrder GetOrder(string license, string machineID, int iService, int iPriceRegion)
        {
            throw new NotSupportedException();
        }

        public ServiceOrder GetOrderParent(string license, int orderNumber)
        {
            throw new NotSupportedException();
        }

        public ServiceOrder[] GetAllActiveOrders(string license)
        {
            throw new NotSupportedException();
        }

        public ServiceOrder[] GetActiveOrders(string license, string machineID, bool onlyActive)
        {
            throw new NotSupportedException();
        }

        public bool SetDateLastUpdateRun(string license, int orderNumber, DateTime date)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
