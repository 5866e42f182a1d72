/*
 * Serializable description of one subscription: license, service and region, order number, user
 * limit and current users, update and validity dates, status, term, drive letter, the related
 * service order, the last exception seen and flags for refresh and validity. Equality looks only
 * at OrderNumber.
 */
namespace obdaLor.Model.HostService
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Description;

    using obdaLor.Model.Common;
    using static obdaLor.Model.Common.Helpers;
    using obdaLor.Model.Common.Enums;
    using obdaLor.Model.welderiaWCFService;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Cryptography;

#pragma warning disable 1591

    [DataContract]
    public class SubscriptionContract: System.IEquatable<SubscriptionContract>
    {
        [DataMember]
        public string License { get; set; }
        [DataMember]
        public Service eService { get; set; }
        [DataMember]
        public PriceRegion eRegion { get; set; }
        [DataMember]
        public int OrderNumber { get; set; }
        [DataMember]
        public int MaxUsers { get; set; }
        [DataMember]
        public Uri  Uri { get; set; }
        [DataMember]
        public int UserCount { get; set; }
        [DataMember]
        public DateTime LastUpdate { get; set; }
        [DataMember]
        public DateTime LastUpdateCheck { get; set; }
        [DataMember]
        public int PageCount { get; set; }
        [DataMember]
        public DateTime StartDate { get; set; }
        [DataMember]
        public DateTime ExpiryDate { get; set; }
        [DataMember]
        public string Status { get; set; }
        /// <summary>
        /// Not initialized here, so it stays null until assigned or filled by deserialization.
        /// </summary>
        [DataMember]
        public List<string> Users { get; set; }
        [DataMember]
        public ServiceOrder ServiceOrder { get; set; }
        [DataMember]
        public string Term { get; set; }
        [DataMember]
        public string DriveLetter { get; set; }
        [DataMember]
        public Exception LastException { get; set; }

        [DataMember]
        public bool IsServiceOrderRefreshed { get; set; }
        [DataMember]
        public bool IsOrderValid { get; set; }

        /// <summary>
        /// Contracts with the same OrderNumber are equal whatever else differs; Object.Equals boxes
        /// both ints and compares their values, and a null other throws.
        /// </summary>
        public bool Equals(SubscriptionContract other)
        {
            return Object.Equals(this.OrderNumber, other.OrderNumber);
        }
    }
}
