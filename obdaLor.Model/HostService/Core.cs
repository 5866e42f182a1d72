/*
 * Keeps one proxy address string in a static auto-property that any code can read or replace, with
 * no checks on the value.
 */
using obdaLor.Model.Common;
using System.ServiceModel;
using obdaLor.Model.Common.Enums;
using System.ServiceModel.Discovery;
using System.Windows;
using obdaLor.Model.RemoteFileManager;
using obdaLor.Documents;
using System.Security.Cryptography.X509Certificates;

namespace obdaLor.Model.HostService
{
    public class Core
    {
        /// <summary>
        /// Being static, it starts null until something assigns it.
        /// </summary>
        public static string GlobalProxyAddress
        {
            get;
            set;
        }
    }
}
