/*
 * Exercises the manager's endpoint, main window and subscription view-model classes against a live
 * document service, within the service test collection. One test registers a DataCore directly and
 * reads it back through a welderiaEndpoint. The others feed saved machine settings and price
 * update states into view models and check the resulting lists and button flags.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.HostService;
using obdaLor.Models;
using obdaLor.ViewModels;
using Xunit;

namespace tests
{
    /// <summary>
    /// The classes the manager's windows drive, against the running service.
    /// </summary>
    [Collection("service")]
    public class ManagerTests
    {
        [Fact]
        public async Task EndpointReadsSubscriptionsAndDrives()
        {
            using (var root = new TempFolder())
            {
                DocumentServiceTests.LoadCore(root.Path, Service.EPIS, 501, 3);
                try
                {
                    // Only a process named as the manager runs; the service does not.
                    File.Copy("/bin/sleep", Path.Combine(root.Path, "welderiaDocSvcsMgr"));
                    welderiaEndpoint endpoint;
                    // The copied sleep runs for 30 seconds, long enough for the endpoint to be
                    // constructed while the manager process exists; it is killed right after.
                    using (Process manager = Process.Start(Path.Combine(root.Path, "welderiaDocSvcsMgr"), "30"))
                    {
                        endpoint = new welderiaEndpoint(DocumentServiceTests.Machine);
                        manager.Kill();
                    }
                    Assert.Equal(welderiaEndpoint.HostType.LocalEndpoint, endpoint.eHostType);
                    Assert.True(await endpoint.PingMachine());

                    IDocumentServicesContract client = DocumentServiceTests.Client();
                    // Subscriptions are loaded on the service through a direct client before the
                    // endpoint asks for them.
                    client.LoadSubscriptions();
                    DocumentDataCores.DisconnectClient(client);
                    welderiaSubscriptions subscriptions = await endpoint.welderiaSubscriptionsAsync();
                    Assert.Equal(501, subscriptions.Single().OrderNumber);
                    Assert.Equal(3, subscriptions.Single().MaxUsers);

                    Assert.True(await endpoint.GetLocalDrives());
                    Assert.NotEmpty(endpoint.ServiceHostedLocalDrives);

                    // RefreshSubscriptionServiceOrder is called for an unreachable host name with
                    // ErrorRecorder as the current context, and no exception is expected to reach
                    // it. The context is reset to null afterwards, so later code on this thread
                    // does not use it.
                    var context = new ErrorRecorder();
                    SynchronizationContext.SetSynchronizationContext(context);
                    try { new welderiaEndpoint("no such host").RefreshSubscriptionServiceOrder(501); }
                    finally { SynchronizationContext.SetSynchronizationContext(null); }
                    Assert.Null(context.Error);
                }
                finally
                {
                    // Removes the core registered above even when an assertion fails.
                    foreach (var core in DocumentDataCores.DataCores) core.CloseConnections();
                    DocumentDataCores.DataCores.Clear();
                }
            }
        }

        /// <summary>
        /// Runs what an async void method posts, keeping the exception it throws.
        /// </summary>
        private sealed class ErrorRecorder : SynchronizationContext
        {
            public Exception Error;

            /// <summary>
            /// Runs each posted callback inline on the caller's thread, so any exception is
            /// recorded before Post returns; a later exception overwrites an earlier one.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                try { d(state); }
                catch (Exception e) { Error = e; }
            }
        }

        [Fact]
        public void SavedMachinesLoadOnceEachAndAreRemoved()
        {
            // The settings hold a duplicate and an empty name. The view model is expected to show
            // hosta then hostb, sorted and distinct, while the saved list keeps first-seen order,
            // hostb then hosta, with the duplicate and the empty entry dropped.
            obdaLor.Properties.Settings.Default.MachineList = new StringCollection { "hostb", "hosta", "hostb", "" };
            var viewModel = new MainWindowViewModel();
            viewModel.LoadSavedServiceMachines();
            // Waits up to 30 seconds for the view model's message to become empty.
            SpinWait.SpinUntil(() => viewModel.Message == "", TimeSpan.FromSeconds(30));

            Assert.Equal(new[] { "hosta", "hostb" }, viewModel.welderiaServiceMachines.Select(m => m.MachineName));
            Assert.Equal(new[] { "hostb", "hosta" }, obdaLor.Properties.Settings.Default.MachineList.Cast<string>());
            Assert.Equal(welderiaEndpoint.HostType.RemoteEndpoint, viewModel.welderiaServiceMachines[0].eHostType);

            // Deleting hosta removes it from both the shown list and the saved settings.
            viewModel.DeleteMachine(viewModel.welderiaServiceMachines[0]);
            Assert.Equal(new[] { "hostb" }, viewModel.welderiaServiceMachines.Select(m => m.MachineName));
            Assert.Equal(new[] { "hostb" }, obdaLor.Properties.Settings.Default.MachineList.Cast<string>());
        }

        [Fact]
        public void UpdateButtonsFollowThePriceUpdateState()
        {
            var subscriptions = new welderiaSubscriptions(new welderiaEndpoint(DocumentServiceTests.Machine));
            // The subscription started yesterday and expires tomorrow, so only the update state
            // decides the buttons until the expiry is moved.
            var sub = new welderiaSubscription { OrderNumber = 502, StartDate = DateTime.Now.AddDays(-1), ExpiryDate = DateTime.Now.AddDays(1), MaxUsers = 1 };

            sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Checking;
            subscriptions.RefreshSubscriptionViewModel(sub);
            Assert.False(sub.IsCheckUpdateButtonVisible);
            Assert.False(sub.IsRunUpdateButtonVisible);

            sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.CheckedAvailable;
            subscriptions.RefreshSubscriptionViewModel(sub);
            Assert.True(sub.IsRunUpdateButtonVisible);
            Assert.False(sub.IsResetOrderPanelVisible);

            sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Running;
            subscriptions.RefreshSubscriptionViewModel(sub);
            Assert.True(sub.IsUpdateRunning);
            Assert.True(sub.IsAbortButtonVisible);
            Assert.False(sub.IsRunUpdateButtonVisible);

            sub.PriceUpdateState = welderiaSubscription.ePriceUpdateState.Idle;
            subscriptions.RefreshSubscriptionViewModel(sub);
            Assert.True(sub.IsCheckUpdateButtonVisible);
            Assert.False(sub.IsAbortButtonVisible);

            // Once the subscription has expired, the check button stays hidden even in the Idle
            // state.
            sub.ExpiryDate = DateTime.Now.AddDays(-1);
            subscriptions.RefreshSubscriptionViewModel(sub);
            Assert.False(sub.IsCheckUpdateButtonVisible);
        }
    }
}
