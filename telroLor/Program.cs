/*
 * Runs one welderiaService under the Windows service control manager; ServiceBase.Run blocks until
 * the service stops.
 */
using System.ServiceProcess;

namespace telroLor
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new welderiaService() 
            };
            ServiceBase.Run(ServicesToRun);
        }

    }
}
