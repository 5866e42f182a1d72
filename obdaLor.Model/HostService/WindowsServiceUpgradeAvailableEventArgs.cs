/*
 * Event data announcing that a Windows service upgrade is available to a machine, giving its
 * version and path.
 */
using System;

namespace obdaLor.Model.HostService
{
    public class WindowsServiceUpgradeAvailableEventArgs : EventArgs
    {
        public string MachineName { get; set; }

        public string Version { get; set; }
        public string Path { get; set; }


        public WindowsServiceUpgradeAvailableEventArgs()
        {
        }
    }
}
