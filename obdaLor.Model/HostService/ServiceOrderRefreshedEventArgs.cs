/*
 * Event data signalling that the service order for an order number was refreshed on a machine.
 */
namespace obdaLor.Model.HostService
{
    using System;

    public class ServiceOrderRefreshedEventArgs : EventArgs
    {
        public string MachineName { get; set; }
        public string OrderNumber { get; set; }
        
        public ServiceOrderRefreshedEventArgs()
        {

        }
    }
}
