using System;
using System.Runtime.Serialization;

namespace obdaLor.Model.DataContract
{
    /// <summary>
    /// A mailing (a price update issue) with the number of pages it holds. Mailings with the same
    /// number are equal; they sort by date.
    /// </summary>
    [DataContract]
    public class Mailing : IComparable<Mailing>
    {
        [DataMember]
        public string Number { get; set; }

        [DataMember]
        public DateTime Date { get; set; }

        [DataMember]
        public int PageCount { get; set; }

        public int CompareTo(Mailing other)
        {
            return Date.CompareTo(other.Date);
        }

        /// <summary>
        /// Newest mailing first.
        /// </summary>
        public static int DescendingSort(Mailing x, Mailing y)
        {
            return y.CompareTo(x);
        }

        public override bool Equals(object obj)
        {
            Mailing other = obj as Mailing;
            return other != null && other.Number == Number;
        }

        public override int GetHashCode()
        {
            return Number == null ? 0 : Number.GetHashCode();
        }
    }
}
