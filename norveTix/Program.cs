/*
 * Runs an uninstall through cyraRio.Helpers.Uninstall, prints a banner before it and its result
 * after it, and waits for input before closing; any exception is reported by message alone.
 */
using System;
namespace norveTix {
    class Program {
        static void Main(string[] args) {
            try {
                // The year comes from the local clock at run time.
                Console.WriteLine(string.Format("Copyright {0} Ralbevik Limited. All rights reserved.", DateTime.Now.Year));
                Console.WriteLine("welderia Document Windows Service [welderiaDocSvc.exe]");
                Console.WriteLine("Software Support: 1.800.555.0100");
                Console.WriteLine();
                Console.WriteLine("Uninstalling...");
                Console.WriteLine();
                var res = cyraRio.Helpers.Uninstall();
                Console.WriteLine();
                Console.WriteLine(res);
                Console.WriteLine("Press <RETURN> key to exit.");
                // The console buffers input by line, so this returns once RETURN is pressed.
                Console.Read();
            }
            catch (Exception ex) {
                Console.WriteLine("Error encountered:");
                Console.WriteLine(ex.Message);
                Console.WriteLine("Press <RETURN> key to exit.");
                Console.Read();
            }
        }
    }
}
