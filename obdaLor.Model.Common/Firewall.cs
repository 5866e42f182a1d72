using System;
using NetFwTypeLib;

namespace obdaLor.Model.Common
{
    /// <summary>
    /// The rule list of Windows Firewall with Advanced Security (Vista and later), reached through
    /// the COM object HNetCfg.FwPolicy2. Only the member the installer tools call is here.
    /// </summary>
    public class Firewall
    {
        private readonly INetFwPolicy2 policy;

        /// <summary>
        /// Creates the firewall policy object. This throws where the COM object cannot be created
        /// (no firewall service, or no COM at all as under Mono); callers handle that.
        /// </summary>
        public Firewall()
        {
            policy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
        }

        /// <summary>
        /// Removes the firewall rule with the given name.
        /// </summary>
        public void DeleteRule(string name)
        {
            policy.Rules.Remove(name);
        }
    }
}
