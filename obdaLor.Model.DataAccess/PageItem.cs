/*
 * Holds one page record: document and image bytes, descriptive text, dates and a Page key that
 * identifies it. Equality and ordering both use only the normalized Page value. ShortDate
 * reformats the Date string under the default culture. Dispose empties the byte arrays and
 * disposes an internal Component once.
 */
using System;
using System.Globalization;
using System.Threading;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;

namespace obdaLor.Model.DataAccess
{
    public class PageItem : IEquatable<PageItem>, IComparable<PageItem>, IDisposable
    {
        #region Constructors
        public PageItem()
        { }
        #endregion

        #region Methods
        public bool Equals(PageItem other)
        {
            return Page == other.Page;
        }

        public int CompareTo(PageItem other)
        {
            // Culture-sensitive comparison of the normalized keys; a null Page sorts before any
            // non-null one.
            return String.Compare(Page, other.Page);
        }
        #endregion

        #region Properties
        public Guid ID{ get; set; }
        public byte[] DocData{ get; set; }
        public byte[] ImageData{ get; set; }
        public String Mailing{ get; set; }
        public DateTime MailingDate{ get; set; }
        /// <summary>
        /// Trimming and upper-casing on set, for example " a12 " becomes "A12", makes Equals and
        /// CompareTo ignore case and surrounding spaces; a null value throws here because Trim is
        /// called on it.
        /// </summary>
        public string Page{ get { return _page; } set { _page = value.Trim().ToUpper(); } }
        public String Section{ get; set; }
        public Uri Uri{ get; set; }
        public String Title{ get; set; }
        public Service Service { get; set; }
        public PriceRegion PriceRegion { get; set; }
        public String Date{ get; set; }
        public String EffectiveDate { get; set; }
        public DateTime FileDate { get; set; }
        public String ReplacementDate { get; set; }
        public String ShortDate
        {
            get
            {
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // The thread culture is swapped so ToShortDateString uses the default culture's
                // pattern; the finally block restores the caller's culture on success and failure
                // alike.
                Thread.CurrentThread.CurrentCulture = CultureManagement.DefaultCultureInfo;
                try
                {
                    DateTime date = Convert.ToDateTime(Date, CultureManagement.DefaultCultureInfo);
                    return date.ToShortDateString();
                }
                catch
                {
                    // An unparseable Date yields the minimum date formatted the same way, instead
                    // of an exception.
                    return DateTime.MinValue.ToShortDateString();
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }
        public String Comment{ get; set; }
        public String Version{ get; set; }
        #endregion

        #region IDisposable Implementation

        private bool disposed = false;
        private System.ComponentModel.Component component = new System.ComponentModel.Component();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops.
            if(!disposed)
            {
                if(disposing)
                {
                    // Empty arrays rather than null, so readers after disposal see zero length.
                    DocData = new byte[0];
                    ImageData = new byte[0];
                    component.Dispose();
                }
                disposed = true;
            }
        }
        #endregion
        string _page;
    }
}
