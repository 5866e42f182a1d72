/*
 * Holds purchased service orders in an observable collection, each item wrapping one ServiceOrder
 * and a language that notifies bindings when it changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.welderiaWCFService;

namespace obdaLor.Models
{
    public class PurchasedOrdersCollection : ExObservableCollection<PurchasedOrdersCollectionItem> 
{
    public PurchasedOrdersCollection()
    {
    }     
}

public class PurchasedOrdersCollectionItem : NotificationEntity, System.IEquatable<PurchasedOrdersCollectionItem>
{
    public PurchasedOrdersCollectionItem()
    {
    }
    public PurchasedOrdersCollectionItem(ServiceOrder order)
    {
        Order = order;
    }
    private Language _eLanguage;
    public Language eLanguage {
        get { return _eLanguage; }
        set
        {
            // Notification is raised only when the language actually changes, so setting the same
            // value again fires nothing.
            if (_eLanguage != value)
            {
                _eLanguage = value;
                RaisePropertyChanged("eLanguage");
            }
        }
    }
    public ServiceOrder Order { get; set; }

    public bool Equals(PurchasedOrdersCollectionItem other)
    {
        // Two items are equal when their orders have the same iNumber; a null other or a null
        // Order on either side throws NullReferenceException.
        return object.Equals(this.Order.iNumber, other.Order.iNumber);
    }
}
}
