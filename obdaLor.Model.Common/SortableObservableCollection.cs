using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace obdaLor.Model.Common
{
    /// <summary>
    /// An observable collection that can be sorted in place by a key.
    /// </summary>
    public class SortableObservableCollection<T> : ObservableCollection<T>
    {
        public SortableObservableCollection()
        {
        }

        public SortableObservableCollection(IEnumerable<T> collection)
            : base(collection)
        {
        }

        /// <summary>
        /// Orders the items by the key; binders are told the whole list changed.
        /// </summary>
        public void Sort<TKey>(Func<T, TKey> keySelector, ListSortDirection direction = ListSortDirection.Ascending)
        {
            List<T> sorted = direction == ListSortDirection.Ascending
                ? this.OrderBy(keySelector).ToList()
                : this.OrderByDescending(keySelector).ToList();

            Items.Clear();
            foreach (T item in sorted)
            {
                Items.Add(item);
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
