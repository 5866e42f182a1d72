using System.Collections.Generic;
using System.Data.SqlServerCe;
using System;
using obdaLor.Model.DataContract;
using obdaLor.Model.Common;


namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database
    {
        public partial class Documents : NotificationEntity
        {
            /// <summary>
            /// Database Engine
            /// </summary>
            Engine _databaseEngine;

            /// <summary>
            /// Commands object that has logic for Database calls
            /// </summary>
            Commands _commands;

            /// <summary>
            /// Context of the current documents handler
            /// </summary>
            TableContext _tableContext;

            /// <summary>
            /// Constructor takes the table context as the context and selects the appropirate connection
            /// </summary>
            /// <param name="databaseEngine">Reference to the connection engine</param>
            /// <param name="context">Context of database operations</param>
            public Documents(Engine databaseEngine, TableContext context)
            {
                _databaseEngine = databaseEngine;
                _commands = new Commands(_databaseEngine, context);
                // Property changes from Commands are forwarded so that binders of Documents see
                // them.
                _commands.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(_commands_PropertyChanged);
                _tableContext = context;
            }

            void _commands_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                // The name is passed through unchanged, so listeners see Commands' property names.
                this.RaisePropertyChanged(e.PropertyName);
            }

            /// <summary>
            /// Inserts a new valid page into the database.  If a page with the same pagenumber exists,
            /// existing page is removed.
            /// </summary>
            /// <param name="pageItem"></param>
            /// <returns></returns>
            public bool Insert(PageItem pageItem)
            {
                // The removal of a page with the same number, described above, is carried out by
                // Commands, not here.
                return _commands.Insert(pageItem);
            }

            /// <summary>
            /// Insert a new page together with its PDF content.
            /// </summary>
            /// <param name="pageItem">Page Description</param>
            /// <param name="docData">PDF Content for Page</param>
            /// <returns>True if insert successful</returns>
            public bool Insert(PageItem pageItem, byte[] docData)
            {
                return _commands.Insert(pageItem, docData);
            }

            /// <summary>
            /// Updates a the page description for a particular page
            /// </summary>
            /// <param name="pageItem">Page Description</param>
            /// <returns>True if update successful</returns>
            public bool Update(PageItem pageItem)
            {
                return _commands.Update(pageItem);
            }

            /// <summary>
            /// Updates a the page description (including the PDF content) for a particular page
            /// </summary>
            /// <param name="pageItem">Page Description</param>
            /// <param name="docData"></param>
            /// <returns>True if update successful</returns>
            public bool Update(PageItem pageItem, byte[] docData)
            {
                return _commands.Update(pageItem, docData);
            }

            /// <summary>
            /// Gets the PDF content for a particular page number
            /// </summary>
            /// <param name="pageNumber"></param>
            /// <returns>byte[] object</returns>
            public byte[] GetPageDocumentDataBytes(string pageNumber)
            {
                // The caller selects content or archive data only through the context chosen at
                // construction.
                return _commands.GetPageDocumentDataBytes(pageNumber);
            }

            /// <summary>
            /// Gets the PDF content for a particular page number of the given mailing number.
            /// </summary>
            /// <param name="pageNumber">The number of the page to load.</param>
            /// <param name="mailingNumber">The number of the mailing to load.</param>
            /// <returns>byte[] object</returns>
            public byte[] GetMailingPageDocumentDataBytes(string pageNumber, string mailingNumber)
            {
                // A page number can exist in several mailings, so both keys are needed to choose
                // the content.
                return _commands.GetMailingPageDocumentDataBytes(pageNumber, mailingNumber);
            }

            /// <summary>
            /// Update a page's PDF page content
            /// </summary>
            /// <param name="dataBytes">PDF data content</param>
            /// <param name="pageNumber">Page Number</param>
            /// <returns></returns>
            public bool SetPageDocumentDataBytes(byte[] dataBytes, string pageNumber)
            {
                return _commands.SetPageDocumentDataBytes(dataBytes, pageNumber);
            }

            /// <summary>
            /// Returns a pageitem based on the page number
            /// </summary>
            /// <param name="pageNumber">Page NUmber as Query Filter</param>
            /// <returns>Page Item where there is none found, an empty item is returned</returns>
            public PageItem GetPageItem(string pageNumber)
            {
                return _commands.GetPageItem(pageNumber);
            }

            /// <summary>
            /// Returns a list of unique page IDs for this page number
            /// </summary>
            /// <param name="pageNumber"></param>
            /// <returns></returns>
            public List<Guid> GetPageIDs(string pageNumber)
            {
                // One page number can map to several rows, each with its own PageID.
                return _commands.GetPageIDs(pageNumber);
            }

            /// <summary>
            /// Returns a list of mailing numbers that correlate to the page number
            /// </summary>
            /// <param name="pageNumber">page number to query on</param>
            /// <returns>list of mailing numbers</returns>
            public List<Mailing> GetPageMailings(string pageNumber)
            {
                return _commands.GetPageMailings(pageNumber);
            }

            /// <summary>
            /// Returns the pageID from the current list.
            /// </summary>
            /// <param name="pageNumber">The number of the page that we need.</param>
            /// <param name="mailingNumber">The number of the mailing that we need it for.</param>
            /// <returns>A unique pageID.</returns>
            public Guid GetPageMailingPageID(string pageNumber, string mailingNumber)
            {
                return _commands.GetPageMailingPageID(pageNumber, mailingNumber);
            }

            /// <summary>
            /// Retrieves a list of all mailings in the table.
            /// </summary>
            /// <returns>List of Mailings</returns>
            public List<Mailing> GetMailings()
            {
                return _commands.GetMailings();
            }

            /// <summary>
            /// Truncates the current documents table
            /// </summary>
            /// <returns>True if the table is now empty.</returns>
            public bool DeleteAll()
            {
                // This affects only the table of this instance's context.
                return _commands.DeleteAll();
            }

            /// <summary>
            /// Deletes all pages with a specific page number from the table.
            /// </summary>
            /// <param name="pageNumber">Page number to delete.</param>
            /// <returns>True if all pages are deleted, false otherwise.</returns>
            public bool DeletePage(string pageNumber)
            {
                // Every row with this page number is removed, across all mailings.
                return _commands.DeletePage(pageNumber);
            }

            /// <summary>
            /// Gets all pages.
            /// </summary>
            /// <returns>A list of documents with no docdata included.</returns>
            public List<DocumentItem> Pages()
            {
                // Document data is left out to keep this list light.
                return _commands.Pages();
            }

            /// <summary>
            /// Returns all pages with docdata
            /// </summary>
            /// <returns>Dictionary containing a string key (pagenumber) with the document bytes associated.</returns>
            public System.Collections.Generic.Dictionary<string, byte[]> PagesDocData()
            {
                // Keys are page numbers. Duplicate page numbers across mailings cannot both be
                // held as keys.
                return _commands.PagesDocData();
            }

            /// <summary>
            /// Retrieves list of all empty pages in the table.
            /// </summary>
            /// <returns>List of page numbers which are empty.</returns>
            public List<string> EmptyPagesDocData()
            {
                // Lists only page numbers, not the pages themselves.
                return _commands.EmptyPagesDocData();
            }

            /// <summary>
            /// Retrieves a list of all the pages in a given mailing.
            /// </summary>
            /// <param name="mailingNumber">The number of the mailing to load.</param>
            /// <returns>A List of MailingItems whose Mailing Number is the specified number.</returns>
            public List<MailingItem> MailingItems(string mailingNumber)
            {
                return _commands.GetMailingItems(mailingNumber);
            }

            /// <summary>
            /// Returns a list of MailingItems of a given page number.
            /// </summary>
            /// <param name="pageNumber">The page number we need MailingItems for.</param>
            /// <returns>All mailing items with a matching page number.</returns>
            public  List<MailingItem> PageMailingItems(String pageNumber)
            {
                return _commands.GetPageMailingItems(pageNumber);
            }

        }
    }
}
