using System.Collections.Generic;

namespace obdaLor.Model.Common
{
    /// <summary>
    /// The sortable observable collection the model classes hand around.
    /// </summary>
    public class ExObservableCollection<T> : SortableObservableCollection<T>
    {
        public ExObservableCollection()
        {
        }

        public ExObservableCollection(IEnumerable<T> collection)
            : base(collection)
        {
        }
    }
}
