using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace obdaLor.Model.Common
{
    /// <summary>
    /// The sortable observable collection the model classes hand around. Items may be changed
    /// from any thread; its change notices are raised on the thread that made it (the UI thread
    /// of the views that bind to it).
    /// </summary>
    public class ExObservableCollection<T> : SortableObservableCollection<T>
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public ExObservableCollection()
        {
        }

        public ExObservableCollection(IEnumerable<T> collection)
            : base(collection)
        {
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_context == null || _context == SynchronizationContext.Current)
                base.OnCollectionChanged(e);
            else
                _context.Send(state => base.OnCollectionChanged(e), null);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_context == null || _context == SynchronizationContext.Current)
                base.OnPropertyChanged(e);
            else
                _context.Send(state => base.OnPropertyChanged(e), null);
        }
    }
}
