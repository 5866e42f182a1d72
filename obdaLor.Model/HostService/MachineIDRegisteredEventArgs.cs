namespace obdaLor.Model.HostService
{
    using System;

    /// <summary>
    /// Raised after a machine ID registration attempt; Error stays null unless the raiser assigns
    /// one.
    /// </summary>
    public class MachineIDRegisteredEventArgs : EventArgs
    {
        public string MachineName { get; set; }
        public string OrderNumber { get; set; }
        public string MachineID { get; set; }
        public bool Result { get; set; }
        public Exception Error { get; set; }

        public MachineIDRegisteredEventArgs()
        {

        }
    }
}
