/*
 * Describes one checklist page as a serializable data contract tagged with order, language, region
 * and service, and identifies pages for equality and ordering by Number alone.
 */
namespace obdaLor.Model.HostService
{
    using obdaLor.Model.Common;
    using obdaLor.Model.Common.Enums;
    using System;
    using System.Runtime.Serialization;

#pragma warning disable 1591

    [DataContract]
    public class ChecklistPage : IEquatable<ChecklistPage>, IComparable<ChecklistPage>
    {
        [DataMember]
        public int OrderNum { get; set; }
        [DataMember]
        public Language eLanguage { get; set; }
        [DataMember]
        public PriceRegion eRegion { get; set; }
        [DataMember]
        public Service eService { get; set; }
        [DataMember]
        public string Number { get; set; }
        [DataMember]
        public string Section { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Date { get; set; }
        [DataMember]
        public string Comment { get; set; }

        /// <summary>
        /// Explicit implementation, so it applies only through IEquatable&lt;ChecklistPage&gt;;
        /// pages with the same Number are equal even when every other field differs, and a null
        /// other throws.
        /// </summary>
        bool IEquatable<ChecklistPage>.Equals(ChecklistPage other)
        {
            return Number == other.Number;
        }

        int IComparable<ChecklistPage>.CompareTo(ChecklistPage other)
        {
            // Numbers compare as text with culture-sensitive rules, so "10" sorts before "9".
            return string.Compare(Number, other.Number);
        }

    }
}
