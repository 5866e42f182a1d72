/*
 * Event data reporting whether a remote connections test on a machine passed, with an explanatory
 * message.
 */
namespace obdaLor.Model.HostService
{
    using System;

    public class RemoteConnectionsTestCompletedEventArgs : EventArgs
    {
        public string MachineName { get; set; }
        public bool Passed { get; set; }
        public string Message { get; set; }

        public RemoteConnectionsTestCompletedEventArgs()
        {

        }
    }
}
