/*
 * Tests for the install and uninstall helpers in cyraRio.Helpers, run in the "host" collection
 * because they change process-wide state. Each test instance records the current directory and
 * PATH when it is created, and Dispose puts both back. Dispose also removes the program folder's
 * parent. One test checks the messages given when the program folder is absent. The other copies
 * the built assemblies and welderiaDocSvc.exe into the folder and checks the installer output.
 */
using System;
using System.IO;
using Xunit;

namespace tests
{
    /// <summary>
    /// The install and uninstall helpers of the console tools. Under Mono the program files folder
    /// is empty, so the tools' program folder is "/ralbevik limited/welderia evranix/".
    /// </summary>
    [Collection("host")]
    public class ToolsTests : IDisposable
    {
        /// <summary>
        /// Dispose deletes the parent of this path, "/ralbevik limited", so nothing the tests
        /// create is left at the file system root.
        /// </summary>
        private static readonly string ProgramFolder = Path.Combine("/", "ralbevik limited", "welderia evranix");
        /// <summary>
        /// xUnit builds a new instance for each test, so these hold the values from just before
        /// that test ran.
        /// </summary>
        private readonly string _directory = Environment.CurrentDirectory;
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");

        public void Dispose()
        {
            Environment.CurrentDirectory = _directory;
            Environment.SetEnvironmentVariable("PATH", _path);
            // The guard is needed because the first test never creates the folder.
            if (Directory.Exists(Path.GetDirectoryName(ProgramFolder)))
                Directory.Delete(Path.GetDirectoryName(ProgramFolder), true);
        }

        [Fact]
        public void ToolsReportAMissingProgramFolder()
        {
            // This relies on earlier tests' Dispose having removed the folder.
            Assert.False(Directory.Exists(ProgramFolder));
            // Install reports failure through its returned text, while Uninstall throws instead.
            Assert.StartsWith("Unable to install evranix. ", cyraRio.Helpers.Install());
            var e = Assert.Throws<Exception>(() => cyraRio.Helpers.Uninstall());
            Assert.StartsWith("Unable to uninstall previous version of evranix. ", e.Message);
        }

        [Fact]
        public void ToolsRunTheServiceInstaller()
        {
            Directory.CreateDirectory(ProgramFolder);
            string built = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(built, "*.dll"))
                File.Copy(file, Path.Combine(ProgramFolder, Path.GetFileName(file)));
            File.Copy(Path.Combine(built, "welderiaDocSvc.exe"), Path.Combine(ProgramFolder, "welderiaDocSvc.exe"));
            // GetFullPath resolves the four ".." steps above the output folder into an absolute
            // stubs/installutil path.
            string stand_in = Path.GetFullPath(Path.Combine(built, "..", "..", "..", "..", "stubs", "installutil"));
            // Prepending puts this folder ahead of every other PATH entry, so the installutil here
            // is found first.
            Environment.SetEnvironmentVariable("PATH", stand_in + Path.PathSeparator + _path);

            string installed = cyraRio.Helpers.Install();
            string uninstalled = cyraRio.Helpers.Uninstall();
            Assert.Contains("OnBeforeInstall", installed);
            Assert.Contains("OnAfterInstall", installed);
            Assert.Contains("OnBeforeUninstall", uninstalled);
        }
    }
}
