// Run-time stand-in for WMI (System.Management) under Mono, whose System.Management throws
// NotImplementedException. It holds only the types and members the project calls and answers from
// this machine: Win32_LogicalDisk, Win32_LogicalDiskToPartition and Win32_DiskDrive from the drives
// that DriveInfo.GetDrives() lists (the volume serial is the file system id from statvfs), and
// Win32_DeviceChangeEvent when that list of drives changes. A query for any other class throws, as
// WMI does for an unknown class. It is put on MONO_PATH for the service's runs, and the tests copy
// it beside themselves; nothing references it at build time.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Mono.Unix.Native;

namespace System.Management
{
    /// <summary>
    /// The instances of the classes served, made anew from this machine's drives at each query.
    /// Each drive is a logical disk on partition 0 of a physical disk of its own, numbered by the
    /// drive's place in DriveInfo.GetDrives().
    /// </summary>
    internal static class Win32Classes
    {
        internal static string ClassName(string query)
        {
            int from = query.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
            return query.Substring(from + 6).Trim().Split(' ')[0];
        }

        internal static string DriveNames()
        {
            return string.Join("|", DriveInfo.GetDrives().Select(drive => drive.Name));
        }

        internal static List<ManagementObject> Instances(string className)
        {
            if (className != "Win32_LogicalDisk" && className != "Win32_LogicalDiskToPartition" && className != "Win32_DiskDrive")
                throw new InvalidOperationException(string.Format("Invalid class \"{0}\".", className));
            var instances = new List<ManagementObject>();
            DriveInfo[] drives = DriveInfo.GetDrives();
            for (int n = 0; n < drives.Length; n++)
            {
                string name = drives[n].Name.TrimEnd('\\');
                var values = new Dictionary<string, object>();
                switch (className)
                {
                    case "Win32_LogicalDisk":
                        values["DeviceID"] = name;
                        values["Name"] = name;
                        values["DriveType"] = (uint)drives[n].DriveType;
                        Statvfs stat;
                        values["VolumeSerialNumber"] = Syscall.statvfs(drives[n].Name, out stat) == 0 ? ((uint)stat.f_fsid).ToString("X8") : null;
                        break;
                    case "Win32_LogicalDiskToPartition":
                        values["Antecedent"] = string.Format("Win32_DiskPartition.DeviceID=\"Disk #{0}, Partition #0\"", n);
                        values["Dependent"] = string.Format("Win32_LogicalDisk.DeviceID=\"{0}\"", name);
                        break;
                    case "Win32_DiskDrive":
                        values["DeviceID"] = @"\\.\PHYSICALDRIVE" + n;
                        values["Name"] = @"\\.\PHYSICALDRIVE" + n;
                        values["InterfaceType"] = "SCSI";
                        values["PNPDeviceID"] = @"SCSI\DISK\" + n;
                        break;
                }
                instances.Add(new ManagementObject(className, values));
            }
            return instances;
        }
    }

    public class ManagementPath
    {
        private readonly string _path;

        internal ManagementPath(string path)
        {
            _path = path;
        }

        public override string ToString()
        {
            return _path;
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            _values = values;
        }

        public virtual PropertyData this[string propertyName]
        {
            get { return new PropertyData(_values[propertyName]); }
        }
    }

    public class ManagementBaseObject
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>();
        internal string Class;

        public object this[string propertyName]
        {
            get { return Values[propertyName]; }
        }

        public virtual PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(Values); }
        }

        public virtual ManagementPath ClassPath
        {
            get { return new ManagementPath(Class); }
        }
    }

    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        private readonly string _path;

        internal ManagementObject(string className, Dictionary<string, object> values)
        {
            Class = className;
            Values = values;
            _path = string.Format("{0}.{1}=\"{2}\"", className, values.First().Key, values.First().Value);
        }

        /// <summary>
        /// An instance named by its class and key, for example Win32_LogicalDisk.DeviceID='/Q'; Get
        /// reads it.
        /// </summary>
        public ManagementObject(string path)
        {
            _path = path.Replace('\'', '"');
            Class = path.Split('.')[0];
        }

        public virtual ManagementPath Path
        {
            get { return new ManagementPath(_path); }
        }

        public void Get()
        {
            Values = Win32Classes.Instances(Class).First(instance => instance._path == _path).Values;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
            : base(path)
        {
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Win32Classes.Instances(Class));
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _className;

        public ManagementObjectSearcher(string queryString)
        {
            _className = Win32Classes.ClassName(queryString);
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Win32Classes.Instances(_className));
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementObject> _instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            _instances = instances;
        }

        public int Count
        {
            get { return _instances.Count; }
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_instances.GetEnumerator());
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private List<ManagementObject>.Enumerator _enumerator;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator enumerator)
            {
                _enumerator = enumerator;
            }

            public ManagementBaseObject Current
            {
                get { return _enumerator.Current; }
            }

            public bool MoveNext()
            {
                return _enumerator.MoveNext();
            }

            public void Dispose()
            {
            }
        }
    }

    public class EventQuery
    {
        internal string QueryString;
    }

    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Serves Win32_DeviceChangeEvent: once started, it reads the drives that DriveInfo.GetDrives()
    /// lists every second and raises EventArrived when they differ from the last reading.
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly EventQuery _query;
        private Timer _timer;
        private string _drives;

        public ManagementEventWatcher(EventQuery query)
        {
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            string className = Win32Classes.ClassName(_query.QueryString);
            if (className != "Win32_DeviceChangeEvent")
                throw new InvalidOperationException(string.Format("Invalid class \"{0}\".", className));
            _drives = Win32Classes.DriveNames();
            _timer = new Timer(Poll, null, 1000, 1000);
        }

        public void Stop()
        {
            _timer.Dispose();
        }

        private void Poll(object state)
        {
            string drives = Win32Classes.DriveNames();
            if (Interlocked.Exchange(ref _drives, drives) != drives)
                EventArrived?.Invoke(this, new EventArrivedEventArgs());
        }
    }
}
