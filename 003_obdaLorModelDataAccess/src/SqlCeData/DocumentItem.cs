using System;
using obdaLor.Model.DataAccess.Contracts;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database
    {
        public partial class Documents
        {
            /// <summary>
            /// This describes one row of the content or archive table, without its PDF data.
            /// </summary>
            public class DocumentItem : IDatabaseDocumentItem
            {
                public int ID { get; set; }
                public Guid PageID { get; set; }
                public string PageNumber { get; set; }
                public string Section { get; set; }
                public string Title { get; set; }
                /// <summary>
                /// Page and replacement dates are held as text, as stored in NVarChar columns of
                /// length 20.
                /// </summary>
                public string PageDate { get; set; }
                public DateTime FileDate { get; set; }
                public string Replacementdate { get; set; }
                public string PageComment { get; set; }
                public string MailingNumber { get; set; }
                public DateTime MailingDate { get; set; }
                public string DocVersion { get; set; }
            }
        }
    }
}
