/*
 * Static helpers that report local drive descriptions and serial numbers, list machines found by
 * browsing the network, and resolve a machine name to its IP addresses. Machines wraps each
 * discovered name in a NetworkMachine whose service path is a net.tcp address built from that name
 * and a port. The serial-number dictionary and machine collections are built fresh on every call,
 * so each read repeats the underlying queries.
 */
namespace obdaLor.Model.HostService
{
    using obdaLor.Model.Common;
    using static obdaLor.Model.Common.Helpers;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Net;
    using System.Net.NetworkInformation;

    public class Network
    {
        public static DriveMetrics.DriveDescriptionList DriveDescriptions => DriveMetrics.GetDriveDescriptions;

        /// <summary>
        /// Maps each drive letter to its serial number, skipping drives whose serial comes back
        /// null or empty; a repeated drive letter would make Add throw.
        /// </summary>
        public static Dictionary<string, string> DriveSerialNumbers
        {
            get
            {
                var result = new Dictionary<string, string>();
                var drives = DriveMetrics.GetDriveDescriptions;
                foreach (var drive in drives)
                {
                    string driveLetter = drive.DriveLetter;
                    string serial = DriveMetrics.DriveSerialNumber(driveLetter);
                    if (!string.IsNullOrEmpty(serial))
                    {
                        result.Add(driveLetter, serial);
                    }
                }

                return result;
            }
        }

        public static List<string> MachinesList => NetworkBrowser.NetworkMachines();

        /// <summary>
        /// Port 0 is passed to the address builder as is, whereas NetworkMachineList leaves the
        /// service path unset when the port is 0.
        /// </summary>
        public static ObservableCollection<NetworkMachine> Machines() => Machines(0);

        public static ObservableCollection<NetworkMachine> Machines(int port)
        {
            ObservableCollection<NetworkMachine> result = new ObservableCollection<NetworkMachine>();
            {
                List<string> machines = MachinesList;
                foreach (string machine in machines)
                {
                    result.Add(new NetworkMachine
                    {
                        Name = machine,
                        ServicePath = HostServiceFactory.NetTcpServiceAddress(machine, port)
                    });
                }
            }
            return result;
        }

        public static List<string> IPAddresses(string machineName)
        {
            List<string> result = new List<string>();
            // Resolves the name through DNS and returns every address as text, IPv4 and IPv6
            // alike; a failed lookup surfaces as an exception from Dns.GetHostEntry.
            var addresses = Dns.GetHostEntry(machineName);
            foreach (var address in addresses.AddressList)
            {
                result.Add(address.ToString());
            }

            return result;
        }

    }
}
