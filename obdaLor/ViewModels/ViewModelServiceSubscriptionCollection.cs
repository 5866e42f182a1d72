/*
 * Holds subscription view models in an observable collection and looks one up by order number or
 * drive letter. Find scans the items in order under a lock and returns the first item whose
 * renewal parent order, service order or embedded database order equals the number, or whose drive
 * matches the given letter. It returns null when no item matches.
 */
using System;
using obdaLor.ViewModels;
using obdaLor.Model.Common;


namespace obdaLor.ViewModels
{
    public class ViewModelServiceSubscriptionCollection : ExObservableCollection<SubscriptionViewModel>
    {
        /// <summary>
        /// Used to block simultaneous access to the object.
        /// </summary>
        private object _criticalSectionLock = new object();

        public ViewModelServiceSubscriptionCollection()
        {

        }

        /// <summary>
        /// Finds Subscription View Model by Order Number.
        /// </summary>
        public SubscriptionViewModel Find(int orderNum)
        {
            // An empty drive letter switches the drive comparison off, so this overload matches by
            // order numbers only.
            return Find(orderNum, string.Empty);
        }

        /// <summary>
        /// Finds Subscription View Model by Order Number.
        /// </summary>
        public SubscriptionViewModel Find(int orderNum, string driveLetter)
        {
            lock (_criticalSectionLock)
            {
                try
                {
                    SubscriptionViewModel vm = null;

                    // Zero and negative numbers are rejected before the scan, and the catch below
                    // rethrows the exception to the caller.
                    if (orderNum < 1)
                    {
                        throw new InvalidOperationException("Cannot locate \"Subscription View Model\" in collection. Order number is not valid.");
                    }

                    // All four checks run for each item before moving on, so an earlier item that
                    // matches only by drive letter wins over a later item with the exact order
                    // number. For example, Find(7, "E:") returns item 0 if it sits on E:, even
                    // when item 1 holds order 7.
                    for (int i = 0; i < Items.Count; i++)
                    {
                        var item = this[i];

                        if (item.Model.RenewalParentOrderNum == orderNum) //Check against RenewalParentOrder
                        {
                            return item;
                        }

                        if (item.Order != null && item.Order.iNumber == orderNum) //Check against Service Order
                        {
                            return item;
                        }

                        if (item.Model.ServiceDatabase != null && item.Model.ServiceDatabase.Database.OrderNum == orderNum) //Check against embedded service database
                        {
                            return item;
                        }

                        if (driveLetter != string.Empty && item.Drive != null)
                        {
                            if (item.Drive.DriveLetter == driveLetter)
                            {
                                return item;
                            }
                        }
                    }

                    return vm;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
