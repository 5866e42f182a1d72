/*
 * Event data for a connectivity ping, recording which machine it concerns and when.
 */
namespace obdaLor.Model.HostService
{
    using System;

    public class ConnectionPingEventArgs : EventArgs
    {
        public string MachineName { get; set; }
        public DateTime Time { get; set; }

        public ConnectionPingEventArgs()
        {
        }
    }
}
