/*
 * Observable list of network machines filled by browsing the network and kept ordered by name. The
 * port constructor loads at once; the parameterless one leaves the list empty until Load or
 * LoadAsync is called.
 */
namespace obdaLor.Model.HostService
{
    using obdaLor.Model.Common;
    using static obdaLor.Model.Common.Helpers;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public class NetworkMachineList : ExObservableCollection<NetworkMachine>
    {
        public NetworkMachineList()
        {
        }

        public NetworkMachineList(int port)
            : this()
        {
            this.Load(port);
        }

        public void Load()
        {
            this.Load(0);
        }

        /// <summary>
        /// Runs the portless Load on a background task, so the items are added from that task's
        /// thread rather than the caller's.
        /// </summary>
        public async Task LoadAsync()
        {
            await TaskEx.Run(() => this.Load());
        }

        /// <summary>
        /// Appends to what is already in the list, so a second Load adds the same machines again;
        /// names are upper-cased and a service path is set only when port is positive.
        /// </summary>
        public void Load(int port)
        {
            List<string> machines = NetworkBrowser.NetworkMachines();
            foreach (string machine in machines)
            {
                if (port > 0)
                {
                    this.Add(new NetworkMachine
                    {
                        Name = machine.ToUpper(),
                        ServicePath = HostServiceFactory.NetTcpServiceAddress(machine, port)
                    });
                }
                else
                {
                    this.Add(new NetworkMachine
                    {
                        Name = machine.ToUpper()
                    });
                }
            }
            // Reorders the whole list, earlier entries included, by the upper-cased Name.
            Sort(element => element.Name);
        }
    }
}
