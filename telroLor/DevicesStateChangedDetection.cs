using System.Management;

namespace telroLor
{
    /// <summary>
    /// Watches WMI for devices being attached to or removed from this machine.
    /// </summary>
    public class DevicesStateChangedDetection
    {
        public ManagementEventWatcher USBManagementEventWatcher { get; private set; }

        public DevicesStateChangedDetection()
        {
            USBManagementEventWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent"));
        }
    }
}
