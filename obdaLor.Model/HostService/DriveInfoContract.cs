/*
 * Serializable snapshot of a drive's identity, capacity, format, type, readiness and serial number
 * for exchange between processes, with equality decided by drive name only.
 */
namespace obdaLor.Model.HostService
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using obdaLor.Model.Common;
    using obdaLor.Model.Common.Enums;

#pragma warning disable 1591

    [DataContract]
    public class DriveInfoContract : IEquatable<DriveInfoContract>
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string VolumeLabel { get; set; }

        /// <summary>
        /// The size fields are 64-bit so that large capacities fit without overflow.
        /// </summary>
        [DataMember]
        public Int64 AvailableFreeSpace { get; set; }

        [DataMember]
        public Int64 TotalFreeSpace { get; set; }

        [DataMember]
        public Int64 TotalSize { get; set; }

        [DataMember]
        public string DriveFormat { get; set; }

        [DataMember]
        public string DriveType { get; set; }

        [DataMember]
        public bool IsReady { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        public bool Equals(DriveInfoContract other)
        {
            // A null other is unequal; names are compared ordinally and case-sensitively, so "C:\"
            // and "c:\" differ, while two null names count as equal.
            return other != null && string.Equals(this.Name, other.Name);
        }
    }
}
