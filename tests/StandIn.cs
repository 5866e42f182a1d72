using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.welderiaWCFService;
using obdaLor.Model.welderiaWCFService.Client;
using welderiaWebService;

namespace tests
{
    /// <summary>
    /// The web-service stand-in, hosted on a free port of this machine with no orders, and the
    /// client pointed at it while the test runs.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly string _previousAddress = welderiaWCFServiceClient.EndpointAddress;
        private readonly ServiceHost _host;

        public StandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            WebService.Clear();
            _host = WebService.Start("http://localhost:" + port + "/obdaLor.004/Service.svc");
            welderiaWCFServiceClient.EndpointAddress = "http://localhost:" + port + "/obdaLor.004/Service.svc";
        }

        /// <summary>
        /// A current Redbook, Ontario order of the licence, with no machine registered.
        /// </summary>
        public static ServiceOrder Order(string license, int number)
        {
            return new ServiceOrder
            {
                iNumber = number, sLicense = license, sMachineID = "", iMaxUsers = 2, iStatus = (int)WinSub.Status.Active,
                iService = (int)Service.Redbook, iPriceRegion = (int)PriceRegion.Ont,
                dStartDate = DateTime.Today.AddDays(-1), dExpiryDate = DateTime.Today.AddDays(30)
            };
        }

        public void Dispose()
        {
            WebService.Stop(_host);
            welderiaWCFServiceClient.EndpointAddress = _previousAddress;
        }
    }
}
