using System.Runtime.Serialization;

namespace obdaLor.Model.DataContract
{
    /// <summary>
    /// A page found by a keyword search. Hits counts the keywords of the phrase that the page
    /// matched, starting at one for the first; results for the same page are equal.
    /// </summary>
    [DataContract]
    public class KeywordSearchResult
    {
        public KeywordSearchResult()
        {
            Hits = 1;
        }

        [DataMember]
        public string Section { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Page { get; set; }

        [DataMember]
        public int Hits { get; set; }

        public override bool Equals(object obj)
        {
            KeywordSearchResult other = obj as KeywordSearchResult;
            return other != null && other.Page == Page;
        }

        public override int GetHashCode()
        {
            return Page == null ? 0 : Page.GetHashCode();
        }
    }
}
