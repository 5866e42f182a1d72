using System.ComponentModel;

namespace obdaLor.Model.Common
{
    /// <summary>
    /// Base of the model classes that tell binders when a property changes.
    /// </summary>
    public class NotificationEntity : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
