namespace obdaLor.Model.HostService
{
    using System;

    /// <summary>
    /// Both members stay null unless set, so handlers cannot assume a Uri is present.
    /// </summary>
    public class EndpointShutdownEventArgs : EventArgs
    {
        public Uri EndpointUri { get; set; }
        public string EndpointName { get; set; }

        public EndpointShutdownEventArgs()
        {

        }
    }
}
