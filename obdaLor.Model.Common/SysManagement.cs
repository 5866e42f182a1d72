/*
 * Reads WMI class metadata through System.Management. ClassProperties builds a name-to-value
 * dictionary from one class's system properties. The string constants hold WMI class names that
 * callers pass as the class argument.
 */
using System.Management;

namespace obdaLor.Model.Common
{
    public class SysManagement
    {

        public const string WIN32PROCESSOR = "Win32_Processor";
        public const string WIN32LOGICALDISK = "Win32_LogicalDisk";
        public const string WIN32LOGICALDISKTOPARTITION ="Win32_LogicalDiskToPartition";
        public const string WIN32WINDOWSACTIVATION = "Win32_SystemSlot";

        public static System.Collections.Generic.Dictionary<string, object> ClassProperties(string sClass) 
        {
            System.Collections.Generic.Dictionary<string, object> dict = new System.Collections.Generic.Dictionary<string, object>();
            // Binding is lazy, so an unknown class name throws ManagementException when
            // SystemProperties is first read, not at construction.
            ManagementClass managementClass = new ManagementClass(sClass);

            if (managementClass == null)
            {
                return dict;
            }

            // SystemProperties lists the WMI system properties, whose names begin with a double
            // underscore such as __CLASS, rather than the properties the class declares.
            PropertyDataCollection properties = managementClass.SystemProperties;

            foreach (PropertyData property in properties)
            {
                if (property != null)
                {
                    // Add throws ArgumentException if a name occurs twice, and a stored value may
                    // be null.
                    dict.Add(property.Name, property.Value);
                }
            }

            return dict;
        }

        public static void ClassInterface(string mClass)
        {
            ManagementClass managementClass = new ManagementClass(mClass);
            MethodDataCollection methods = managementClass.Methods;
            foreach (MethodData method in methods)
            {
              
            }
            PropertyDataCollection properties = managementClass.Properties;
            foreach (PropertyData property in properties)
            {
              
            }
            QualifierDataCollection qualifiers = managementClass.Qualifiers;
            foreach (QualifierData qualifierData in qualifiers)
            {
            
            }

        }

        public static void DeviceInformation(string driveLetter)
        {
            
        }

    }
}
