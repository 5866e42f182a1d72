using System;
using NetFwTypeLib;

namespace obdaLor.Model.Common
{
    /// <summary>
    /// The Windows Firewall settings of the current profile as Windows XP SP2 exposes them (the
    /// authorized-applications list), reached through the COM object HNetCfg.FwMgr. Only the
    /// members the installer tools call are here.
    /// </summary>
    public class FirewallXP
    {
        private readonly INetFwMgr manager;

        /// <summary>
        /// Creates the firewall manager object. This throws where the COM object cannot be created
        /// (no firewall service, or no COM at all as under Mono); callers handle that.
        /// </summary>
        public FirewallXP()
        {
            manager = (INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr", true));
        }

        /// <summary>
        /// Whether the firewall is enabled for the profile currently in use. Read afresh on every call.
        /// </summary>
        public bool IsFirewallOn
        {
            get { return manager.LocalPolicy.CurrentProfile.FirewallEnabled; }
        }

        /// <summary>
        /// Whether the executable at the given full path is in the current profile's list of
        /// authorized applications with its entry enabled. Paths are compared without regard to
        /// case, as Windows compares file names. The list is read afresh on every call, so a rule
        /// removed in between is seen.
        /// </summary>
        public bool IsApplicationAllowed(string imageFileName)
        {
            foreach (INetFwAuthorizedApplication application in manager.LocalPolicy.CurrentProfile.AuthorizedApplications)
            {
                if (string.Equals(application.ProcessImageFileName, imageFileName, StringComparison.OrdinalIgnoreCase))
                    return application.Enabled;
            }
            return false;
        }
    }
}
