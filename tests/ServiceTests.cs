/*
 * Runs the Windows service in process and drives it over its TCP endpoints: the document service,
 * the settings service and the notification channel. RunningService starts and stops the service
 * by invoking ServiceBase's protected OnStart and OnStop through reflection. One instance is
 * shared by every test in the "service" collection and disposed after them. Tests that stop the
 * service start it again before they end, so the next test finds its endpoints open. Data cores a
 * test loads sit in the static DocumentDataCores lists, so each test closes their connections and
 * clears those lists when it is done.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using obdaLor;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess;
using obdaLor.Model.HostService;
using obdaLor.Models;
using telroLor;
using Xunit;

namespace tests
{
    /// <summary>
    /// The Windows service, started as mono-service starts it, with its settings in a folder of
    /// its own.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// Temporary folder that holds the service's user.config for the life of the fixture.
        /// </summary>
        public readonly TempFolder Settings = new TempFolder();
        public readonly welderiaService Service;

        public RunningService()
        {
            // Mono keeps user settings under XDG_DATA_HOME, read when the settings first load.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Settings.Path);
            Service = new welderiaService();
            // The service is started once here; tests may stop and restart the same object.
            Start();
        }

        public void Start()
        {
            // OnStart takes the service's string arguments, passed here as an empty array.
            Call("OnStart", new object[] { new string[0] });
        }

        public void Stop()
        {
            Call("OnStop", null);
        }

        private void Call(string name, object[] arguments)
        {
            // The method is looked up on ServiceBase because OnStart and OnStop are protected
            // there; invoking it through reflection dispatches virtually, so the service's own
            // override runs.
            typeof(ServiceBase).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, arguments);
        }

        public void Dispose()
        {
            Stop();
            // Connections are closed before the lists are cleared, since clearing a list does not
            // close the cores it held.
            foreach (DataCore core in DocumentDataCores.DataCores) core.CloseConnections();
            DocumentDataCores.DataCores.Clear();
            DocumentDataCores.CheckLists.Clear();
            Settings.Dispose();
        }
    }

    /// <summary>
    /// Marks "service" as a collection whose tests share one RunningService and run one after
    /// another.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<RunningService>
    {
    }

    [Collection("service")]
    public class ServiceTests
    {
        private readonly RunningService _running;

        /// <summary>
        /// xUnit passes in the collection's shared RunningService.
        /// </summary>
        public ServiceTests(RunningService running)
        {
            _running = running;
        }

        /// <summary>
        /// A settings client over TCP to this machine on the service's settings port.
        /// </summary>
        internal static IServicesSettingsContract SettingsClient()
        {
            return ServiceSettingsHostCore.TcpClient(DocumentServiceTests.Machine, welderiaEndpoint.WindowsServiceSettingsServicesPort);
        }

        [Fact]
        public void StopClosesTheEndpointsAndStartOpensThem()
        {
            Assert.True(DocumentServiceTests.Client().PingHost());
            Assert.True(SettingsClient().PingHost());
            Assert.Equal(welderiaService.WindowsServiceName, _running.Service.ServiceName);

            _running.Stop();
            // Once stopped, both endpoints refuse calls, so any exception type counts.
            Assert.ThrowsAny<Exception>(() => DocumentServiceTests.Client().PingHost());
            Assert.ThrowsAny<Exception>(() => SettingsClient().PingHost());

            // Restarted so that later tests in the collection find the endpoints open again.
            _running.Start();
            Assert.True(DocumentServiceTests.Client().PingHost());
        }

        [Fact]
        public void SettingsRoundTripAndAreSaved()
        {
            IServicesSettingsContract client = SettingsClient();
            // A fresh GUID as license, so the saved file can only hold it if this run wrote it.
            string license = Guid.NewGuid().ToString();
            try
            {
                Assert.True(client.SetLicense(license));
                Assert.True(client.SetAutoRunUpdate(true));
                // These setters return nothing; the values are checked by reading them back below.
                client.SetProxyAddress("http://proxy.invalid:3128");
                client.SetRemoteClientsCanRunUpdates(true);
                client.SetRemoteClientsNotifiedOfUpdates(true);

                Assert.True(client.PingHost());
                Assert.Equal(license, client.GetLicense());
                Assert.True(client.GetAutoRunUpdate());
                Assert.Equal("http://proxy.invalid:3128", client.GetProxyAddress());
                // The proxy set over the endpoint is also applied to the process-wide
                // Core.GlobalProxyAddress.
                Assert.Equal("http://proxy.invalid:3128", Core.GlobalProxyAddress);
                Assert.True(client.GetRemoteClientsCanRunUpdates());
                Assert.True(client.GetRemoteClientsNotifiedOfUpdates());
                // Settings are saved beneath the XDG_DATA_HOME folder the fixture set, and the
                // first user.config found anywhere below it must contain the license.
                string saved = File.ReadAllText(Directory.GetFiles(_running.Settings.Path, "user.config", SearchOption.AllDirectories)[0]);
                Assert.Contains(license, saved);
            }
            finally
            {
                // Auto run and proxy are reset even when an assertion fails, because the running
                // service and its settings are shared by the whole collection.
                client.SetAutoRunUpdate(false);
                client.SetProxyAddress("");
                DocumentDataCores.DisconnectClient(client);
            }
        }

        [Fact]
        public void DataCoreEventsAndCheckResultsReachSubscribersAndMail()
        {
            using (var root = new TempFolder())
            using (var web = new WebServer())
            using (var smtp = new SmtpServer())
            {
                // Downloads go to this test's server and mail to the local SMTP listener, whose
                // AUTH LOGIN exchange accepts any user name and password.
                Helpers.RalbevikWebAddress = web.Address;
                ServiceSettings.Default.EmailServer = "localhost";
                ServiceSettings.Default.EmailPort = smtp.Port;
                ServiceSettings.Default.EmailUserName = "service";
                ServiceSettings.Default.EmailPassword = "secret";
                ServiceSettings.Default.EmailFromAddress = "service@localhost";
                ServiceSettings.Default.EmailToAddress = "it@localhost";
                // The subscriber is registered before the core loads so the login and check
                // notifications reach it.
                var subscriber = new Subscriber();
                var notifications = new TcpNotificationClient(new InstanceContext(subscriber), DocumentServiceTests.Machine);
                notifications.Subscribe();
                try
                {
                    // Loads a data core for order 301 into the service from this test's folder.
                    DocumentServiceTests.LoadCore(root.Path, Service.EPIS, 301, 1);
                    IDocumentServicesContract client = DocumentServiceTests.Client();
                    // Logging in user ann from pc1 publishes a login notification carrying the
                    // order number and user.
                    client.LoginUser(301, "ann", "pc1");
                    Assert.Equal("login 301 ann", subscriber.WaitFor("login"));

                    // A check list of one page dated today, so the check finds one document to
                    // update.
                    web.Put(Feeds.ChecklistPath(Service.EPIS, PriceRegion.Ont), Feeds.Checklist(Service.EPIS, PriceRegion.Ont,
                        Feeds.Page("512", "A", "Pumps", "M1", DateTime.Today, DateTime.Today)));
                    client.RequestCheckUpdate(301, DocumentServiceTests.Machine);
                    // The check result is published with order 301 and one pending document, and
                    // the same count goes out by mail.
                    Assert.Equal("checked 301 1", subscriber.WaitFor("checked"));
                    string mail;
                    // The mail arrives apart from the notification, so the test waits up to 60
                    // seconds for the listener to queue it.
                    Assert.True(smtp.Messages.TryTake(out mail, TimeSpan.FromSeconds(60)));
                    Assert.Contains("Update available. There are 1 documents that need updating.", mail);
                    DocumentDataCores.DisconnectClient(client);
                }
                finally
                {
                    // ServiceSettings.Default is shared, so the mail server setting is emptied
                    // again for later tests.
                    ServiceSettings.Default.EmailServer = "";
                    notifications.Unsubscribe();
                    // Abort closes the client channel without waiting for the service.
                    notifications.Abort();
                    foreach (DataCore core in DocumentDataCores.DataCores) core.CloseConnections();
                    DocumentDataCores.DataCores.Clear();
                    DocumentDataCores.CheckLists.Clear();
                }
            }
        }

        [Fact]
        public void StartLoadsTheDataCoresOfAMountedDriveAndDeviceChangesArePublished()
        {
            var subscriber = new Subscriber();
            var notifications = new TcpNotificationClient(new InstanceContext(subscriber), DocumentServiceTests.Machine);
            notifications.Subscribe();
            using (var drive = new Drive())
            {
                // Creating the drive publishes a devices notification.
                Assert.Equal("devices", subscriber.WaitFor("devices"));
                // A data core for order 304 with one page is placed on the drive, and its
                // connections are closed before the service is restarted to load it.
                var placed = new DataCore(drive.Path, Service.EPIS, PriceRegion.Ont, Language.English, false);
                placed.OrderNum = 304;
                placed.Database.InsertPageItem(DataAccessTests.Page("512", "Pumps", "Water pumps", "M1", DateTime.Today));
                placed.CloseConnections();

                // The notification channel is aborted because the stop ends it; on restart the
                // service finds and loads the core from the mounted drive.
                _running.Stop();
                notifications.Abort();
                _running.Start();
                // Loading finishes after Start returns, so the test polls up to 60 seconds for
                // exactly one core.
                Assert.True(SpinWait.SpinUntil(() => DocumentDataCores.DataCores.Count == 1, TimeSpan.FromSeconds(60)));
                IDocumentServicesContract client = DocumentServiceTests.Client();
                // The loaded core answers for order 304 with its single stored page.
                Assert.Equal(1, client.PageCount(304));
                DocumentDataCores.DisconnectClient(client);
                foreach (DataCore core in DocumentDataCores.DataCores) core.CloseConnections();
                DocumentDataCores.DataCores.Clear();

                // A new subscription on the restarted service, so the drive's removal is heard.
                subscriber = new Subscriber();
                notifications = new TcpNotificationClient(new InstanceContext(subscriber), DocumentServiceTests.Machine);
                notifications.Subscribe();
            }
            // Disposing the drive at the end of the using block publishes a second devices
            // notification.
            Assert.Equal("devices", subscriber.WaitFor("devices"));
            notifications.Unsubscribe();
            notifications.Abort();
        }

        [Fact]
        public async System.Threading.Tasks.Task UpgradeCheckRaisesOnlyForANewerVersion()
        {
            using (var web = new WebServer())
            {
                var running = new Version(DeploymentManager.AssemblyFileVersion);
                string newer = new Version(running.Major, running.Minor, running.Build + 1, 0).ToString();
                web.Put("/equal.application", Manifest(running.ToString()));
                web.Put("/newer.application", Manifest(newer));

                DeploymentManager.UpdateAvailableEventArgs raised = null;
                // Each manager is given a manifest address and the server address.
                var equal = new DeploymentManager(web.Address + "/equal.application", web.Address);
                equal.OnUpdateAvailable += (s, e) => raised = e;
                await equal.UpdateCheckAsync();
                // A manifest carrying the running version raises no event.
                Assert.Null(raised);

                var update = new DeploymentManager(web.Address + "/newer.application", web.Address);
                update.OnUpdateAvailable += (s, e) => raised = e;
                await update.UpdateCheckAsync();
                // The newer manifest raises OnUpdateAvailable with that version and the manifest's
                // own address.
                Assert.Equal(newer, raised.Version.ToString());
                Assert.Equal(web.Address + "/newer.application", raised.UriString);
            }
        }

        /// <summary>
        /// A minimal deployment manifest whose only content is the assemblyIdentity element
        /// carrying the version.
        /// </summary>
        private static string Manifest(string version)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><asmv1:assembly xmlns:asmv1=\"urn:schemas-microsoft-com:asm.v1\" manifestVersion=\"1.0\">"
                + "<asmv1:assemblyIdentity name=\"documentservice.application\" version=\"" + version + "\" /></asmv1:assembly>";
        }
    }
}
