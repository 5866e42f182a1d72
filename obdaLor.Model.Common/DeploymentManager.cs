/*
 * Decides whether a newer build of the running program is published. UpdateCheckAsync downloads
 * the manifest at the address kept from the constructor and reads the version attribute of its
 * asm.v1 assemblyIdentity element. It raises OnUpdateAvailable, with that version and the address,
 * only when that version exceeds the entry assembly's file version. The static properties read the
 * product and file version attributes from the entry assembly.
 */
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace obdaLor
{
    /// <summary>
    /// Tells whether the deployment manifest at the given address offers a newer version of the
    /// running program.
    /// </summary>
    public class DeploymentManager
    {
        private readonly string _deploymentUri;

        public DeploymentManager(string deploymentUri, string baseUri)
        {
            _deploymentUri = deploymentUri;
        }

        public static string AssemblyProduct
        {
            get
            {
                AssemblyProductAttribute attribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(
                    EntryAssembly, typeof(AssemblyProductAttribute));
                return attribute == null ? string.Empty : attribute.Product;
            }
        }

        public static string AssemblyFileVersion
        {
            get
            {
                AssemblyFileVersionAttribute attribute = (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(
                    EntryAssembly, typeof(AssemblyFileVersionAttribute));
                // Without a file version attribute, the assembly version is used instead, so the
                // comparison in UpdateCheckAsync still has a string to parse.
                return attribute == null ? EntryAssembly.GetName().Version.ToString() : attribute.Version;
            }
        }

        private static Assembly EntryAssembly
        {
            // GetEntryAssembly returns null when the process was not started from a managed
            // executable, so the assembly holding this class is used then.
            get { return Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly(); }
        }

        public delegate void UpdateAvailableEventHandler(object sender, UpdateAvailableEventArgs e);

        public event UpdateAvailableEventHandler OnUpdateAvailable;

        /// <summary>
        /// Reads the version of the manifest's assembly identity and raises OnUpdateAvailable when
        /// it is newer than the running program's file version.
        /// </summary>
        public async Task UpdateCheckAsync()
        {
            string manifest;
            // Download, XML parse and version parse failures all leave this method as exceptions;
            // none is caught here.
            using (WebClient client = new WebClient())
            {
                manifest = await client.DownloadStringTaskAsync(_deploymentUri);
            }
            XNamespace asmv1 = "urn:schemas-microsoft-com:asm.v1";
            XElement identity = XDocument.Parse(manifest).Root.Element(asmv1 + "assemblyIdentity");
            Version version = new Version(identity.Attribute("version").Value);

            UpdateAvailableEventHandler handler = OnUpdateAvailable;
            if (version > new Version(AssemblyFileVersion) && handler != null)
            {
                handler(this, new UpdateAvailableEventArgs { UriString = _deploymentUri, Version = version });
            }
        }

        public class UpdateAvailableEventArgs : EventArgs
        {
            public string UriString { get; set; }
            public Version Version { get; set; }
        }
    }
}
