using System.Management;

namespace telroLor
{
    /// <summary>
    /// Watches WMI for devices being attached to or removed from this machine.
    /// </summary>
    public class DevicesStateChangedDectection
    {
        public ManagementEventWatcher USBManagementEventWatcher { get; private set; }

        public DevicesStateChangedDectection()
        {
            USBManagementEventWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent"));
        }
    }
}
