/*
 * Event data reporting whether installing the data core for an order on a machine succeeded, with
 * its root path and any error.
 */
namespace obdaLor.Model.HostService
{
    using System;

    public class DataCoreInstalledEventArgs : EventArgs
    {
        public string MachineName { get; set; }
        public string OrderNumber { get; set; }
        public string RootPath { get; set; }
        public bool Result { get; set; }
        public Exception Error { get; set; }

        public DataCoreInstalledEventArgs()
        {

        }
    }
}
