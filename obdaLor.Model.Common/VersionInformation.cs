/*
 * Reports identity and version details of the running program. Assembly members read the entry
 * assembly's name, version and attributes afresh on each call. ClickOnce members read the
 * ApplicationDeployment held in CurrentDeployment, which callers must assign. While it is null
 * they fall back to "Unpublished", an empty string or DateTime.MinValue. Version reformats
 * ClickOnceCurrentVersion for display and IsAcademicDemo inspects ClickOnceUpdateLocation, so both
 * also depend on that assignment.
 */
using System;
using System.Deployment;
using System.Deployment.Application;
using System.Reflection;

namespace obdaLor.Model.Common
{
    /// <summary>
    /// Returns assembly and Click Once version information
    /// </summary>
    public class VersionInformation
    {

        /// <summary>
        /// Returns assembly name
        /// </summary>
        public static string AssemblyName
        {
            get {
                // GetEntryAssembly returns null when the process was started from unmanaged code.
                // GetName then throws NullReferenceException, and the attribute getters below fail
                // the same way.
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
                System.Reflection.AssemblyName assemblyName = assembly.GetName();

                return assemblyName.Name;
            }
        }


        /// <summary>
        /// Returns assembly title
        /// </summary>
        public static string AssemblyTitle
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
                // GetCustomAttributes(false) returns every attribute on the assembly. The loop
                // returns the first whose exact type is AssemblyTitleAttribute, so a subclass
                // would not match, and it returns an empty string when none is present.
                object[] attributes = assembly.GetCustomAttributes(false);
                foreach (Attribute attribute in attributes)
                {
                    if (attribute.GetType() == typeof(AssemblyTitleAttribute))
                    {
                        return ((AssemblyTitleAttribute)attribute).Title;
                    }
                }

                return "";
            }
        }


        /// <summary>
        /// Returns assembly description
        /// </summary>
        public static string AssemblyDescription
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
                // Same first-match scan as AssemblyTitle, giving an empty string when the assembly
                // declares no description.
                object[] attributes = assembly.GetCustomAttributes(false);
                foreach (Attribute attribute in attributes)
                {
                    if (attribute.GetType() == typeof(AssemblyDescriptionAttribute))
                    {
                        return ((AssemblyDescriptionAttribute)attribute).Description;
                    }
                }

                return "";
            }
        }


        /// <summary>
        /// Returns assembly company
        /// </summary>
        public static string AssemblyCompany
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
                object[] attributes = assembly.GetCustomAttributes(false);
                foreach (Attribute attribute in attributes)
                {
                    if (attribute.GetType() == typeof(AssemblyCompanyAttribute))
                    {
                        return ((AssemblyCompanyAttribute)attribute).Company;
                    }
                }

                return "";
            }
        }


        /// <summary>
        /// Returns assembly product
        /// </summary>
        public static string AssemblyProduct
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
                object[] attributes = assembly.GetCustomAttributes(false);
                foreach (Attribute attribute in attributes)
                {
                    if (attribute.GetType() == typeof(AssemblyProductAttribute))
                    {
                        return ((AssemblyProductAttribute)attribute).Product;
                    }
                }

                return "";
            }
        }


        /// <summary>
        /// Returns assembly copyright
        /// </summary>
        public static string AssemblyCopyright
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
                object[] attributes = assembly.GetCustomAttributes(false);
                foreach (Attribute attribute in attributes)
                {
                    if (attribute.GetType() == typeof(AssemblyCopyrightAttribute))
                    {
                        return ((AssemblyCopyrightAttribute)attribute).Copyright;
                    }
                }

                return "";
            }
        }



        /// <summary>
        /// Returns the formatted version of the ClickOnce deployed app.
        /// </summary>
        public static string Version
        {
            get
            {
                string ver = ClickOnceCurrentVersion;

                // While CurrentDeployment is null the version is "Unpublished", which has no dot
                // and is returned unchanged.
                if (ver.IndexOf(".") == -1)
                    return ver;

                // A dot guarantees at least two parts, so vSplit[1] exists. A deployed version has
                // four parts, as in 1.2.3.4.
                string[] vSplit = ver.Split('.');

                string output = "";

                for (int i = 0; i < 2; i++){
                    output += vSplit[i];
                    if (i == 0) output += ".";
                }
                output += "  ( Rev. ";
                for (int i = 2; i < vSplit.Length; i++){
                    output += vSplit[i];
                    if (i == 2) output += ".";
                }
                
                output += " )"; 

               return output;  

            }
        }


        public static bool IsAcademicDemo
        {
            get
            {
                // An empty location means no deployment is assigned, so the program is not treated
                // as the demo.
                if (ClickOnceUpdateLocation == "")
                    return false;

                // ToUpper makes the match ignore letter case against the upper-case marker, so any
                // update location containing it marks the demo build.
                if (ClickOnceUpdateLocation.ToUpper().Contains("INSTALL.READER.V2.0.DEMO.ACADEMIC"))
                    return true;

                return false;
            }

        }


        /// <summary>
        /// Returns build and revision number of the entry assembly.
        /// </summary>
        public static string Build
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
                System.Reflection.AssemblyName assemblyName = assembly.GetName();
                Version ver = assemblyName.Version;
                return ver.Build.ToString() + "." + ver.Revision.ToString();  
            }
        }

        /// <summary>
        /// Returns current version of the ClickOnce deployed app.
        /// </summary>
        public static string ClickOnceCurrentVersion
        {
            get{
                ApplicationDeployment ad = CurrentDeployment;
                // CurrentVersion is a System.Version, so a deployed app yields the dotted numbers
                // that Version splits.
                return ad == null ? "Unpublished" : ad.CurrentVersion.ToString();
            }
        }


        /// <summary>
        /// Returns the activation URI of the ClickOnce deployed app.
        /// </summary>
        public static string ClickOnceActivationUri
        {
            get
            {
                ApplicationDeployment ad = CurrentDeployment;
                // ActivationUri can be null even for a deployed app, so it is checked before
                // ToString. A missing deployment and a missing URI both yield an empty string.
                return ad != null && ad.ActivationUri != null ? ad.ActivationUri.ToString() : "";
            }
        }


        /// <summary>
        /// Returns ClickOnce data directory.
        /// </summary>
        public static string ClickOnceDataDirectory
        {
            get
            {
                ApplicationDeployment ad = CurrentDeployment;
                return ad != null ? ad.DataDirectory : "";
            }
        }

        public static DateTime ClickOnceTimeOfLastUpdateCheck
        {
            get
            {
                ApplicationDeployment ad = CurrentDeployment;
                // DateTime cannot be null, so DateTime.MinValue is returned when no deployment is
                // assigned.
                return ad != null ? ad.TimeOfLastUpdateCheck : DateTime.MinValue;
            }
        }

        public static string ClickOnceUpdatedVersion{
            get
            {
                ApplicationDeployment ad = CurrentDeployment;
                return ad != null ? ad.UpdatedVersion.ToString() : "";
            }
        }


        public static string ClickOnceUpdateLocation
        {
            get
            {
                ApplicationDeployment ad = CurrentDeployment;
                // UpdateLocation is a Uri, and its text is what IsAcademicDemo searches.
                return ad != null ? ad.UpdateLocation.ToString() : "";
            }
        }

        /// <summary>
        /// Shared by every ClickOnce member, and null until a caller sets CurrentDeployment. Each
        /// ClickOnce getter reads it afresh, so a later assignment takes effect at once.
        /// </summary>
        private static ApplicationDeployment _applicationDeployment;

        public static ApplicationDeployment CurrentDeployment
        {
            get{return _applicationDeployment;}
            set {_applicationDeployment = value;}
        }
    }
}
