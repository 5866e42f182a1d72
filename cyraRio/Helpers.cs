/*
 * Runs command-line tools that register, start, stop and remove a Windows service whose executable
 * sits in a fixed folder under the 32-bit Program Files directory, and removes that program's
 * firewall rule. Each service method starts a Process with no shell and no window, switches the
 * whole process's current directory to that folder, runs installutil.exe or sc.exe, waits up to 30
 * seconds and returns the child's standard output and error joined into one log string. Install
 * reports a failure by returning a message; every other method wraps it in a new Exception.
 */
using System;

using System.Diagnostics;
using System.IO;
using obdaLor.Model.Common;

namespace cyraRio
{
    public class Helpers
    {
        /// <summary>
        /// Registers the service executable through installutil, which Start needs before it can
        /// find the service by name. Any failure in setup, launch or reading returns an error
        /// message instead of throwing, so callers must read the text to tell failure from success.
        /// </summary>
        public static string Install()
        {
            using(Process process = new Process())
            {
                // Redirecting output and error requires the shell to be off; with it on,
                // Process.Start would throw.
                process.StartInfo.UseShellExecute = false;
                try
                {
                    string programFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\ralbevik limited\\welderia evranix\\";
                    // This changes the current directory of the entire process, not just the
                    // child, so the relative argument welderiadocsvc.exe resolves inside the
                    // install folder. It stays changed after return, and a missing folder throws
                    // here into the catch.
                    Directory.SetCurrentDirectory(programFolder);
                    process.StartInfo.FileName = "installutil.exe";
                    process.StartInfo.Arguments = "welderiadocsvc.exe";
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.Start();
                    // The wait gives up after 30 seconds without killing the child; the reads
                    // below then block until the child closes its streams.
                    process.WaitForExit(30000);
                    string sOut = process.StandardOutput.ReadToEnd();
                    string sErr = process.StandardError.ReadToEnd();
                    // Output comes first, then errors, each followed by a newline; when both are
                    // empty the result is just two newlines.
                    String sLog = sOut + Environment.NewLine;
                    sLog += sErr + Environment.NewLine;
                    return sLog;
                }
                catch(Exception ex)
                {
                    return string.Format("Unable to install evranix. {0}", ex.Message);
                }
            }
        }
        

        /// <summary>
        /// Same steps as Install, but /u tells installutil to remove the registration. Failures are
        /// rethrown as a new Exception carrying only the original message, so the original stack
        /// trace is not kept.
        /// </summary>
        public static string Uninstall()
        {
            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                try
                {
                    string programFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\ralbevik limited\\welderia evranix\\";
                    Directory.SetCurrentDirectory(programFolder);
                    process.StartInfo.FileName = "installutil.exe";
                    process.StartInfo.Arguments = "/u welderiadocsvc.exe";
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.Start();
                    process.WaitForExit(30000);
                    string sOut = process.StandardOutput.ReadToEnd();
                    string sErr = process.StandardError.ReadToEnd();
                    String sLog = sOut + Environment.NewLine;
                    sLog += sErr + Environment.NewLine;
                    return sLog;
                }
                catch (Exception ex)
                {
                    throw new Exception(String.Format("Unable to uninstall previous version of evranix. {0}", ex.Message));
                }
            }
        }

        

        /// <summary>
        /// Asks sc.exe to start the service by its registered name. The exit code is never checked,
        /// so a refusal reported by sc still returns normally as text; only failures to launch or
        /// read the process throw.
        /// </summary>
        public static string Start()
        {
            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                try
                {
                    string programFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\ralbevik limited\\welderia evranix\\";
                    // sc.exe does not need this folder, but a missing install folder still throws
                    // here before anything runs.
                    Directory.SetCurrentDirectory(programFolder);
                    process.StartInfo.FileName = "sc.exe";
                    process.StartInfo.Arguments = "start welderiadocsvc";
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.Start();
                    process.WaitForExit(30000);
                    string sOut = process.StandardOutput.ReadToEnd();
                    string sErr = process.StandardError.ReadToEnd();
                    String sLog = sOut + Environment.NewLine;
                    sLog += sErr + Environment.NewLine;
                    return sLog;
                }
                catch (Exception ex)
                {
                    throw new Exception(String.Format("Unable to start evranix. {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Sends a stop request through sc; the returned text is sc's report, and the service may
        /// still be stopping when this returns.
        /// </summary>
        public static string Stop()
        {
            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                try
                {
                    string programFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\ralbevik limited\\welderia evranix\\";
                    Directory.SetCurrentDirectory(programFolder);
                    process.StartInfo.FileName = "sc.exe";
                    process.StartInfo.Arguments = "stop welderiadocsvc";
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.Start();
                    process.WaitForExit(30000);
                    string sOut = process.StandardOutput.ReadToEnd();
                    string sErr = process.StandardError.ReadToEnd();
                    String sLog = sOut + Environment.NewLine;
                    sLog += sErr + Environment.NewLine;
                    return sLog;
                }
                catch (Exception ex)
                {
                    throw new Exception(String.Format("Unable to stop evranix. {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Removes the service entry through sc rather than installutil, with failures wrapped like
        /// Stop.
        /// </summary>
        public static string Delete()
        {
            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                try
                {
                    string programFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\ralbevik limited\\welderia evranix\\";
                    Directory.SetCurrentDirectory(programFolder);
                    process.StartInfo.FileName = "sc.exe";
                    process.StartInfo.Arguments = "delete welderiadocsvc";
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.Start();
                    process.WaitForExit(30000);
                    string sOut = process.StandardOutput.ReadToEnd();
                    string sErr = process.StandardError.ReadToEnd();
                    String sLog = sOut + Environment.NewLine;
                    sLog += sErr + Environment.NewLine;
                    return sLog;
                }
                catch (Exception ex)
                {
                    throw new Exception(String.Format("Unable to delete evranix. {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Deletes the rule named welderia EvraNix for as long as the firewall still reports the
        /// executable as allowed, then returns true; it never returns false, since every failure
        /// throws.
        /// </summary>
        public static bool DeleteFirewall()
        {
            string servicePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\ralbevik limited\\welderia evranix\\epriserdocsvc.exe";
            try
            {
                FirewallXP Fw = new FirewallXP();
                // A switched-off firewall is treated as an error rather than as nothing to delete.
                if (!Fw.IsFirewallOn)
                    throw new Exception("Windows Firewall is not on.");
                // Repeats until the check passes, so duplicate rules are removed one pass at a
                // time, each pass using a fresh Firewall object.
                while (Fw.IsApplicationAllowed(servicePath))
                {
                    Firewall firewall = new Firewall();
                    firewall.DeleteRule("welderia EvraNix");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Formats the whole exception rather than its message, so the text includes its
                // type and stack trace.
                throw new Exception(String.Format("Failed to delete firewall rule for {0}. {1}", servicePath, ex));
            }
        }
    }
}
