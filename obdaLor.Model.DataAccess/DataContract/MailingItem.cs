/*
 * Carries one page record across the service boundary as a data contract, and every property is a
 * data member. Comparison looks only at PageNumber and ignores dates, mailing and source.
 */
using System;
using System.Runtime.Serialization;

namespace obdaLor.Model.DataContract
{
    /// <summary>
    /// A page of a mailing, from the current pages or the archive; items sort by page number.
    /// </summary>
    [DataContract]
    public class MailingItem : IComparable<MailingItem>
    {
        /// <summary>
        /// Online marks current pages and Archive marks archived ones.
        /// </summary>
        public enum eContentSource
        {
            Online,
            Archive
        }

        [DataMember]
        public string PageNumber { get; set; }

        [DataMember]
        public string Section { get; set; }

        [DataMember]
        public string PageTitle { get; set; }

        [DataMember]
        public string PageDate { get; set; }

        [DataMember]
        public DateTime FileDate { get; set; }

        [DataMember]
        public string ReplacementDate { get; set; }

        [DataMember]
        public string PageComment { get; set; }

        [DataMember]
        public string MailingNumber { get; set; }

        [DataMember]
        public DateTime MailingDate { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public eContentSource ContentSource { get; set; }

        public int CompareTo(MailingItem other)
        {
            // Ordinal comparison by character code, so "10" sorts before "9" and "A1" after "99";
            // a null page number sorts before any other.
            return string.CompareOrdinal(PageNumber, other.PageNumber);
        }
    }
}
