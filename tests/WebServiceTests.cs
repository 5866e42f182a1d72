/*
 * Tests the licence check, loading of purchased orders, machine-ID reset, order installation and
 * order validation against the web service that StandIn hosts. Each test gets its own StandIn,
 * temporary folder and new licence GUID, and uses its own order number from 401 to 404. Orders
 * become known to the service only after WebService.AddPaidOrder, so each test can check behaviour
 * both before and after a purchase. Dispose closes and clears every DataCore that
 * DocumentDataCores registered, so cores loaded by one test do not carry over to the next.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess;
using obdaLor.Model.HostService;
using obdaLor.Model.welderiaWCFService;
using obdaLor.Model.welderiaWCFService.Client;
using obdaLor.Models;
using welderiaWebService;
using Xunit;

namespace tests
{
    /// <summary>
    /// The licence, order and machine-registration jobs, against the web-service stand-in hosted
    /// here.
    /// </summary>
    [Collection("service")]
    public class WebServiceTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();
        private readonly TempFolder _root = new TempFolder();
        private readonly string _license = Guid.NewGuid().ToString();

        public void Dispose()
        {
            _standIn.Dispose();
            // Connections are closed before _root is disposed, since a test's core can be loaded
            // under _root.Path.
            foreach (DataCore core in DocumentDataCores.DataCores) core.CloseConnections();
            DocumentDataCores.DataCores.Clear();
            _root.Dispose();
        }

        private ServiceOrder Order(int number)
        {
            return StandIn.Order(_license, number);
        }

        [Fact]
        public async Task LicencesAreRefusedAndPurchasedOrdersComeFromTheService()
        {
            // A newly generated GUID is not a licence the service knows.
            Assert.False(welderiaWCFServiceClient.ValidateLicence(_license));
            var endpoint = new welderiaEndpoint("remote-host") { License = _license };
            Assert.False(await endpoint.LicenseExists());

            // Loading succeeds with an empty list before any purchase; after AddPaidOrder(401),
            // the same call returns exactly that order.
            Assert.True(await endpoint.LoadPurchasedPriceGuidesAsync());
            Assert.Empty(endpoint.PurchasedServiceOrders);
            WebService.AddPaidOrder(Order(401));
            Assert.True(await endpoint.LoadPurchasedPriceGuidesAsync());
            Assert.Equal(401, endpoint.PurchasedServiceOrders.Single().Order.iNumber);
        }

        [Fact]
        public void RegisteredMachineIdsAreFoundAndReset()
        {
            ServiceOrder registered = Order(402);
            registered.sMachineID = "MID-1";
            WebService.AddPaidOrder(registered);
            // An order that carries a machine ID is not counted as unactivated.
            Assert.Equal(_license, welderiaWCFServiceClient.GetLicenseFromMachineID("MID-1"));
            Assert.Empty(welderiaWCFServiceClient.UnactivatedOrders(_license));

            // Resetting sets the machine ID to "", which makes order 402 the single unactivated
            // order.
            Assert.True(welderiaWCFServiceClient.ResetMachineID(_license, 402));
            Assert.Equal("", welderiaWCFServiceClient.OrderInfo(_license, 402).sMachineID);
            Assert.Single(welderiaWCFServiceClient.UnactivatedOrders(_license));
        }

        [Fact]
        public void InstallingAnOrderRunsBehindThePurchaseCheck()
        {
            // The data core goes under the first two characters of the root path (a drive letter
            // on Windows); here a folder of the file system root that does not exist yet.
            string drive = "/" + "zyxwvutsrq".First(c => !Directory.Exists("/" + c));
            var subscriber = new Subscriber();
            var notifications = new TcpNotificationClient(new InstanceContext(subscriber), DocumentServiceTests.Machine);
            notifications.Subscribe();
            try
            {
                IDocumentServicesContract client = DocumentServiceTests.Client();
                client.RequestInstallOrder(drive + @"\welderia", 403, DocumentServiceTests.Machine, "MID-7", _license);
                // Before the purchase, registration reports False and no data core is created for
                // 403.
                Assert.StartsWith("registered 403 MID-7 False", subscriber.WaitFor("registered"));
                Assert.Null(DocumentDataCores.GetDataCore(403));

                WebService.AddPaidOrder(Order(403));
                // The same request is repeated after the order is paid; this time both the
                // registered and the installed callbacks report True.
                client.RequestInstallOrder(drive + @"\welderia", 403, DocumentServiceTests.Machine, "MID-7", _license);
                Assert.Equal("registered 403 MID-7 True", subscriber.WaitFor("registered"));
                Assert.Equal("installed 403 True", subscriber.WaitFor("installed"));
                Assert.True(File.Exists(Path.Combine(drive, "welderia", "Redbook", "Ont", "Database", "system.sdf")));
                DataCore core = DocumentDataCores.GetDataCore(403);
                Assert.True(core.IsOrderValid);
                Assert.Equal(_license, core.License);
                DocumentDataCores.DisconnectClient(client);
            }
            finally
            {
                // Cleanup unsubscribes, aborts the channel and closes the cores before deleting
                // the folder the install created.
                notifications.Unsubscribe();
                notifications.Abort();
                foreach (DataCore core in DocumentDataCores.DataCores) core.CloseConnections();
                if (Directory.Exists(drive)) Directory.Delete(drive, true);
            }
        }

        [Fact]
        public void OrdersAreValidatedAgainstTheirDatesUsersAndStatus()
        {
            DataCore core = DocumentServiceTests.LoadCore(_root.Path, Service.Redbook, 404, 1);
            // Each call starts from a fresh, valid order 404 and changes one field. It then writes
            // the order and revalidates it, so each false result comes from that single change.
            Func<Action<ServiceOrder>, bool> validate = change =>
            {
                ServiceOrder order = Order(404);
                change(order);
                Assert.True(DocumentDataCores.WriteServiceOrderToDatabaseAndValidate(404, order));
                return core.IsOrderValid;
            };
            // With no change the order is valid; yesterday's expiry, tomorrow's start, zero users,
            // Expired status or a different licence each make it invalid.
            Assert.True(validate(o => { }));
            Assert.False(validate(o => o.dExpiryDate = DateTime.Today.AddDays(-1)));
            Assert.False(validate(o => o.dStartDate = DateTime.Today.AddDays(1)));
            Assert.False(validate(o => o.iMaxUsers = 0));
            Assert.False(validate(o => o.iStatus = (int)WinSub.Status.Expired));
            Assert.False(validate(o => o.sLicense = "not a licence"));

            WebService.AddPaidOrder(Order(404));
            // Refreshing fetches the paid order, marks the core as refreshed, and leaves the
            // service holding the core's DeviceID as the order's machine ID.
            Assert.True(DocumentDataCores.RefreshServiceOrderUsingWebService(_license, 404));
            Assert.True(core.IsWebServiceRefreshed);
            Assert.True(core.IsOrderValid);
            Assert.Equal(core.DeviceID, welderiaWCFServiceClient.OrderInfo(_license, 404).sMachineID);

            // With the client aimed at port 1 on localhost, refresh still returns true. The core
            // is then not marked as refreshed, but the stored order stays valid.
            welderiaWCFServiceClient.EndpointAddress = "http://localhost:1/obdaLor.004/Service.svc";
            Assert.True(DocumentDataCores.RefreshServiceOrderUsingWebService(_license, 404));
            Assert.False(core.IsWebServiceRefreshed);
            Assert.True(core.IsOrderValid);
        }
    }
}
