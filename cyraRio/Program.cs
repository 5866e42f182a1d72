/*
 * Console entry point: prints a banner, runs Helpers.Install and prints the string it returns. Any
 * exception is caught and only its message is shown. Both paths end by blocking on Console.Read,
 * so the window stays open until RETURN is pressed.
 */
using System;

using cyraRio;

namespace cyraRio
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // The year comes from the local clock at run time, not a fixed value.
                Console.WriteLine(string.Format("Copyright {0} Ralbevik Limited. All rights reserved.",
                    DateTime.Now.Year));
                Console.WriteLine("welderia Document Windows Service [welderiaDocSvc.exe]");
                Console.WriteLine("Software Support: 1.800.555.0100");
                Console.WriteLine();
                Console.WriteLine("Installing...");
                Console.WriteLine();
                string result = Helpers.Install();

                Console.WriteLine();
                Console.WriteLine(result);
                Console.WriteLine("Press <RETURN> key to exit.");
                Console.Read();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error encountered:");
                Console.WriteLine(ex.Message);
                Console.WriteLine("Press <RETURN> key to exit.");
                Console.Read();
            }
        }

    }
}
