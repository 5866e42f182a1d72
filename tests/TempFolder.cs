using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The endpoints listen on fixed ports and the model keeps static state, so the classes run one
// after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// A folder of its own under the system temp folder, removed when disposed.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "obdaLor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }

    /// <summary>
    /// A drive as Mono lists them: a folder of two characters, in capitals, at the file system
    /// root, bind-mounted on a folder of its own; unmounted (at once, even while a database on it
    /// is still open) and removed when disposed.
    /// </summary>
    public sealed class Drive : IDisposable
    {
        private readonly TempFolder _folder = new TempFolder();

        public Drive()
        {
            Path = "/" + "ZYXWVUTSRQ".First(c => !Directory.Exists("/" + c));
            Directory.CreateDirectory(Path);
            Run("mount", "--bind " + _folder.Path + " " + Path);
        }

        public string Path { get; private set; }

        public void Dispose()
        {
            Run("umount", "--lazy " + Path);
            Directory.Delete(Path);
            _folder.Dispose();
        }

        private static void Run(string command, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
