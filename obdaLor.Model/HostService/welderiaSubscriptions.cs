/*
 * Keeps an observable, sortable list of subscriptions for one endpoint and works out each entry's
 * validity, status texts and button visibility. AddSubscription copies an incoming contract into a
 * new item and passes it to RefreshSubscriptionViewModel. That method sets the item's flags and
 * then either adds it or replaces the stored entry found by IndexOf. Every constructor starts a
 * background ping of the subscription web service and stores the result in one static flag shared
 * by all instances. The refresh logic reads that flag and the Endpoint, so Endpoint must be set
 * before items are added.
 */
using System.Threading.Tasks;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.welderiaWCFService.Client;
using obdaLor.Models;
using WinSub = obdaLor.Model.Common.Enums.WinSub;

namespace obdaLor.Model.HostService
{
    using System;
    using System.Resources;

    public class welderiaSubscriptions : SortableObservableCollection<welderiaSubscription> 
    {


        /// <summary>
        /// Shared by all instances and only written by the background ping, so it stays false until
        /// some instance's ping completes and returns true.
        /// </summary>
        public static bool CanPingSubscriptionWebService;

        /// <summary>
        /// Read for host type, machine name and remote-update permission during add and refresh, so
        /// a null value makes those calls throw.
        /// </summary>
        public welderiaEndpoint Endpoint { get; set; }


        private object lockObject = new object();


        /// <summary>
        /// Starts the ping without awaiting it, so construction returns before the flag is known.
        /// </summary>
        public welderiaSubscriptions()
        {
            OnInitialLoad();
        }


        /// <summary>
        /// Chains to the parameterless constructor, so the ping starts before Endpoint is assigned.
        /// </summary>
        public welderiaSubscriptions(welderiaEndpoint endpoint)
            : this()
        {
            Endpoint = endpoint;
        }


        /// <summary>
        /// Runs the blocking Ping call on a pool thread and writes its result straight into the
        /// static flag.
        /// </summary>
        private static async Task TestCanPingSubscriptionWebServiceAsync()
        {
            await TaskEx.Run(() => { CanPingSubscriptionWebService = welderiaWCFServiceClient.Ping(); });
        }


        /// <summary>
        /// Builds a fresh item with idle price-update state and a 0 to 100 progress range, then
        /// hands it to the refresh logic. Any exception inside, such as a null Endpoint or Uri, is
        /// swallowed, and the contract is then simply not added.
        /// </summary>
        public void AddSubscription(SubscriptionContract subContract)
        {
            try
            {
                // Contracts without an order number are ignored and never reach the list.
                if (subContract.OrderNumber == 0) return;

                var sub = new welderiaSubscription
                              {
                                  eService = subContract.eService,
                                  iService = (int) subContract.eService,
                                  eRegion = subContract.eRegion,
                                  DriveLetter = subContract.DriveLetter,
                                  ExpiryDate = subContract.ExpiryDate,
                                  LastUpdate = subContract.LastUpdate,
                                  LastUpdateCheck = subContract.LastUpdateCheck,
                                  License = subContract.License,
                                  MaxUsers = subContract.MaxUsers,
                                  OrderNumber = subContract.OrderNumber,
                                  PageCount = subContract.PageCount,
                                  StartDate = subContract.StartDate,
                                  Status = subContract.Status,
                                  Term = subContract.Term,
                                  UserCount = subContract.UserCount,
                                  Uri = subContract.Uri,
                                  ServiceOrder = subContract.ServiceOrder,

                                  PriceUpdateState = welderiaSubscription.ePriceUpdateState.Idle,
                                  ProgressBarValue = 0,
                                  ProgressBarMaxValue = 100,
                                  LastException = subContract.LastException,
                                  IsOrderValid = subContract.IsOrderValid,
                                  IsServiceOrderRefreshed = subContract.IsServiceOrderRefreshed,
                                  eHostType = Endpoint.eHostType
                              };

                string message;

                if (sub.LastException != null && sub.OrderNumber == 0)
                {
                    message = Utils.GetResourceString(374);  //"License not registered"
                    sub.LastException = new Exception(message);
                }

                // Combines the local path and the endpoint machine, e.g. a Uri for C:\data\db on
                // machine HOST1 gives "C:\data\db @ HOST1".
                sub.DatabasePath = $"{sub.Uri.LocalPath} @ {Endpoint.MachineName}";

                // Gives the item its own new collection and copies the user names into it, rather
                // than sharing the contract's collection.
                sub.Users = new ExObservableCollection<string>();
                if (subContract.Users != null)
                    foreach (var user in subContract.Users)
                    {
                        sub.Users.Add(user);
                    }

               
                // Either adds the item or replaces an existing entry with the same identity under
                // IndexOf.
                RefreshSubscriptionViewModel(sub);
            }
            catch
            {
            }
        }




        public welderiaSubscription FindSubscription(int orderNum)
        {
            // IndexOf finds this probe, which has only OrderNumber set, only if
            // welderiaSubscription equality matches on OrderNumber.
            var sub = new welderiaSubscription { OrderNumber = orderNum };

            var i = IndexOf(sub);
            if (i > -1)
            {
                return this[i];
            }
            return null;
        }


        /// <summary>
        /// Scans in list order and returns the first item matching both service and region, or null
        /// when none matches.
        /// </summary>
        public welderiaSubscription FindSubscription(Service service, PriceRegion priceRegion)
        {
            welderiaSubscription result = null;

            foreach (var sub in Items)
            {
                if (sub.eService == service && sub.eRegion == priceRegion)
                {
                    result = sub;
                    break;
                }
            }
            return result;
        }


        public int FindSubscriptionIndex(Service service, PriceRegion priceRegion)
        {
            var sub = FindSubscription(service, priceRegion);
            // Returns the position of the matched object, or -1 when no item has that service and
            // region.
            return sub != null ? IndexOf(sub) : -1;
        }


        public int FindSubscriptionIndex(int orderNum)
        {
            // Uses the same OrderNumber-only probe as FindSubscription, so the result is -1 when
            // no entry is equal to it.
            var sub = new welderiaSubscription { OrderNumber = orderNum };
            return IndexOf(sub);
        }


        public void RefreshSubscriptionViewModel(int orderNum)
        {
            // A missing order number yields null, and the overload below then returns without
            // doing anything.
            var sub = FindSubscription(orderNum);
            RefreshSubscriptionViewModel(sub);
        }


        /// <summary>
        /// Sets validity first, then button visibility, then the reset-order panel and open button,
        /// and finally stores the item and raises its change notifications. The later steps read
        /// flags set by earlier ones, so their order matters.
        /// </summary>
        public void RefreshSubscriptionViewModel(welderiaSubscription sub)
        {
            try
            {
                if (sub == null) return;

                // A service order numbered 0 is treated as no service order at all, so the
                // date-based checks below apply.
                if (sub.ServiceOrder != null && sub.ServiceOrder.iNumber == 0)
                {
                    sub.ServiceOrder = null;
                }

                if (sub.ServiceOrder == null)
                {
                    // Without a service order, validity comes from the order number and the local
                    // clock. With StartDate tomorrow the item is "not valid yet", and with
                    // ExpiryDate yesterday it is expired. At exactly StartDate or ExpiryDate the
                    // strict comparisons leave it valid.
                    if (sub.OrderNumber == 0)
                    {
                        sub.IsOrderValid = false;
                        sub.Message = Utils.GetResourceString(386);  //"Unable to detect order number!"
                        sub.StatusMessage = Utils.GetResourceString(191);  //"Invalid";
                        sub.LastException = new Exception(Utils.GetResourceString(446)); //"Missing order number";
                    }
                    else if (DateTime.Now < sub.StartDate)
                    {
                        sub.IsOrderValid = false;
                        sub.Message = Utils.GetResourceString(384);   //"Service is not valid yet!";
                        sub.StatusMessage = Utils.GetResourceString(8);  //"Expired";
                        sub.LastException = new Exception(Utils.GetResourceString(384) + Environment.NewLine + Utils.GetResourceString(132));  //"Service is not valid yet! License expired"
                    }
                    else if (DateTime.Now > sub.ExpiryDate)
                    {
                        sub.IsOrderValid = false;
                        sub.Message = Utils.GetResourceString(385);   //"Service expired!";
                        sub.StatusMessage = Utils.GetResourceString(8);  // "Expired";
                        sub.LastException = new Exception(Utils.GetResourceString(385) + Environment.NewLine + Utils.GetResourceString(132));  //"Service expired! License expired
                    }
                    else
                    {
                        sub.IsOrderValid = true;
                        // A message already announcing an available update is kept, and any other
                        // message is cleared.
                        if (!sub.IsUpdateAvailable) sub.Message = string.Empty;
                        sub.StatusMessage = Utils.GetResourceString(35);   //"Valid";
                        sub.LastException = null;
                    }

                }

                else if (sub.ServiceOrder.iStatus > 0)
                {
                    // Only a positive iStatus is read. With zero or a negative value,
                    // IsOrderValid, messages and LastException keep whatever values they had
                    // before.
                    var status = (WinSub.Status)sub.ServiceOrder.iStatus;
                    switch (status)
                    {
                        case WinSub.Status.Active:
                            if (!sub.IsUpdateAvailable) sub.Message = string.Empty;
                            sub.StatusMessage = Utils.GetResourceString(35);   //"Valid";
                            sub.LastException = null;
                            sub.IsOrderValid = true;
                            break;

                        default:
                            sub.Message = Utils.GetResourceString(391);   //"Order is not valid! ";
                            // Every status other than Active makes the order invalid. Suspended
                            // shows the "Invalid" text, and all other statuses show "Out of date".
                            if (status == WinSub.Status.welderiaSuspended)
                            {
                                sub.StatusMessage = Utils.GetResourceString(191);  //"Invalid";
                            }
                            else
                            {
                                sub.StatusMessage = Utils.GetResourceString(120); //"Out of date";
                            }
                            sub.LastException = new Exception(Utils.GetResourceString(374));  //"License not registered"
                            sub.IsOrderValid = false;
                            break;
                    }
                }
                

                // An invalid order only hides the check button. The run, abort and running flags
                // keep their earlier values.
                if (!sub.IsOrderValid)
                {
                    sub.IsCheckUpdateButtonVisible = false;
                }


                
                else if (sub.IsOrderValid)
                {
                    // Each price-update state sets all four update controls together, so only the
                    // controls that fit that state remain visible.
                    if (sub.PriceUpdateState == welderiaSubscription.ePriceUpdateState.Checking)
                    {
                        sub.Message = Utils.GetResourceString(143);
                        sub.IsCheckUpdateButtonVisible = false;
                        sub.IsRunUpdateButtonVisible = false;
                        sub.IsUpdateRunning = false;
                        sub.IsAbortButtonVisible = false;
                    }
                    else if (sub.PriceUpdateState == welderiaSubscription.ePriceUpdateState.CheckedAvailable)
                    {
                        sub.Message = Utils.GetResourceString(421);  //"A Price Update is Available";
                        sub.IsCheckUpdateButtonVisible = false;
                        sub.IsRunUpdateButtonVisible = true;
                        sub.IsUpdateRunning = false;
                        sub.IsAbortButtonVisible = false;
                    }
                    else if (sub.PriceUpdateState == welderiaSubscription.ePriceUpdateState.CheckedNotAvailable)
                    {
                        sub.Message = Utils.GetResourceString(148);
                        sub.IsCheckUpdateButtonVisible = true;
                        sub.IsRunUpdateButtonVisible = false;
                        sub.IsUpdateRunning = false;
                        sub.IsAbortButtonVisible = false;
                    }
                    else if (sub.PriceUpdateState == welderiaSubscription.ePriceUpdateState.Running)
                    {
                        sub.Message = Utils.GetResourceString(255); //Price Update Running
                        sub.IsCheckUpdateButtonVisible = false;
                        sub.IsRunUpdateButtonVisible = false;
                        sub.IsUpdateRunning = true;
                        sub.IsAbortButtonVisible = true;
                    }
                    else
                    {
                        // In the idle state, local and Windows-service hosts always offer the
                        // check button. Remote hosts offer it only when remote clients may run
                        // updates.
                        if (Endpoint.eHostType == welderiaEndpoint.HostType.LocalEndpoint)
                        {
                            sub.IsCheckUpdateButtonVisible = true;
                        }
                        else if (Endpoint.eHostType == welderiaEndpoint.HostType.LocalWindowsServiceEndpoint)
                        {
                            sub.IsCheckUpdateButtonVisible = true;
                        }
                        else if (Endpoint.eHostType == welderiaEndpoint.HostType.RemoteEndpoint)
                        {
                            if (Endpoint.RemoteClientsCanRunUpdate)
                            {
                                sub.IsCheckUpdateButtonVisible = true;
                            }
                            else
                            {
                                sub.IsCheckUpdateButtonVisible = false;
                            }
                        }
                        else
                        {
                            // For any other host type the check button keeps its earlier value,
                            // and only the run button is hidden.
                            sub.IsRunUpdateButtonVisible = false;
                        }
                        sub.IsUpdateRunning = false;
                        sub.IsAbortButtonVisible = false;
                    }
                }


                // For every host except a plain local endpoint, the reset-order panel follows the
                // remote-update permission.
                if (Endpoint.eHostType != welderiaEndpoint.HostType.LocalEndpoint)
                {
                    if (Endpoint.RemoteClientsCanRunUpdate)
                    {
                        sub.IsResetOrderPanelVisible = true;
                        sub.IsResetOrderButtonEnabled = true;
                    }
                    else
                    {
                        sub.IsResetOrderPanelVisible = false;
                        sub.IsResetOrderButtonEnabled = false;
                    }
                }

                else
                {
                    // A local endpoint depends on the static ping flag, which may still be false
                    // if the background ping has not finished.
                    if (CanPingSubscriptionWebService)
                    {
                        sub.IsResetOrderPanelVisible = true;
                        sub.IsResetOrderButtonEnabled = true;
                        // Only the "web service unavailable" text is cleared, so any other
                        // reset-order message stays.
                        if (sub.ResetOrderMessageContent == Utils.GetResourceString(321))  //"Priser Subscriptions WS is not available."
                            sub.ResetOrderMessageContent = string.Empty;
                    }
                    else
                    {
                        sub.IsResetOrderPanelVisible = true;
                        sub.IsResetOrderButtonEnabled = false;
                        sub.ResetOrderMessageContent = Utils.GetResourceString(321);  //"Priser Subscriptions WS is not available."
                    }
                }

                // Runs after the host checks and overrides them: the reset-order panel is hidden
                // while an update is available, ready to run or running.
                if (sub.IsUpdateAvailable || sub.IsRunUpdateButtonVisible || sub.IsUpdateRunning)
                {
                    sub.IsResetOrderPanelVisible = false;
                    sub.IsResetOrderButtonEnabled = false;
                }

                // Only a difference of exactly zero hides the open button. MaxUsers 5 with
                // UserCount 5 hides it, while UserCount 6 gives -1 and the button stays visible.
                var usersAvailable = sub.MaxUsers - sub.UserCount;
                if (usersAvailable == 0)
                {
                    sub.IsOpenButtonVisible = false;
                }
                else
                {
                    sub.IsOpenButtonVisible = true;
                }

  
                // IndexOf uses welderiaSubscription equality, so a new object equal to a stored
                // one replaces it in place instead of being added a second time.
                var i = IndexOf(sub);
                if (i < 0)
                {
                    Add(sub);
                    i = IndexOf(sub);
                }
                else
                {
                    this[i] = sub;
                }

                // Notifications are raised on the stored item after the add or replace, so bound
                // views pick up all the flags set above.
                this[i].RaiseNotifyPropertiesChangedEvents();
            }
            catch (Exception)
            {
                // Rethrows to the caller. AddSubscription swallows it, but direct callers of
                // either overload receive the exception.
                throw;
            }
        }



        /// <summary>
        /// Fire-and-forget: the caller cannot await it. Once some ping has set the flag to true,
        /// later instances skip the ping entirely.
        /// </summary>
        static async void OnInitialLoad()
        {
            if (!CanPingSubscriptionWebService)
            {
                await TestCanPingSubscriptionWebServiceAsync();
            }


        }
    }
}
