// Stand-in for the maker's licence and order web service (IwelderiaService), for runs and tests on
// this machine. It refuses every licence and holds no paid order unless a test adds one.
// Usage: mono welderiaWebService.exe http://localhost:8733/obdaLor.004/Service.svc
// It serves until Enter or Ctrl-C; SIGTERM ends the process.
using System;
using System.Threading;

namespace welderiaWebService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: welderiaWebService <http address>");
                return 1;
            }

            var host = WebService.Start(args[0]);
            Console.WriteLine("welderiaWebService stand-in serving at {0}; Enter or Ctrl-C stops it.", args[0]);

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            // With no console input (end of input at once) only Ctrl-C or SIGTERM stop it.
            var reader = new Thread(() =>
            {
                if (Console.In.ReadLine() != null)
                    stop.Set();
            });
            reader.IsBackground = true;
            reader.Start();

            stop.WaitOne();
            WebService.Stop(host);
            return 0;
        }
    }
}
