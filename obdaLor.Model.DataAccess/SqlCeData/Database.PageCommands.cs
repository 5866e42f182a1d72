/*
 * Builds parameterised SQL CE commands for the page table and runs them to insert, update and read
 * page rows. Every command property creates a new command on the shared connection _conn and takes
 * the table name from _context. Each public method reads one command into a local, fills its
 * parameters, opens the connection if needed and executes. It then turns the outcome into a bool,
 * a PageItem, a byte array or a list of IDs. Without pooling, a method opens the connection and
 * its finally block closes it again; with pooling, the connection stays open for later calls. Most
 * failures are caught and returned as false, null or empty results rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Data.SqlServerCe;


using SqlCeDB = obdaLor.Model.DataAccess.SqlCeData;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess.SqlCeData;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database : NotificationEntity
    {
        #region Methods
        #region Connection and Query Execution Methods

        public partial class Documents : NotificationEntity
        {
            #region Delegates & Events




            #endregion

            #region Command Members
            #region Database Management

            private partial class Commands : NotificationEntity
            {
                #region Command Member Properties

                #region Database Management

                #region Insert Update
                /// <summary>
                /// Builds a fresh command on every access, so a caller must read this property once
                /// into a local and set all parameters on that same instance.
                /// </summary>
                private SqlCeCommand UpdateCommand
                {
                    get
                    {
                        // The command gets only the shared connection here; the caller opens and
                        // closes that connection, not this getter.
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();

                        // The table name comes from the string form of _context through
                        // string.Format, because SQL parameters can stand only for values, not
                        // table names. Every getter below builds its statement the same way.
                        sql.Append(string.Format("UPDATE {0} SET ", _context));

                        // The SET list covers every column, including PageID and DocData, so an
                        // update replaces the whole row with the values of the PageItem passed in.
                        sql.Append(@"PageID=@pageid,");
                        sql.Append(@"PageNumber=@pagenumber,");
                        sql.Append(@"DocData=@docdata,");
                        sql.Append(@"Section=@section,");
                        sql.Append(@"Title=@title,");
                        sql.Append(@"PageDate=@pagedate,");
                        sql.Append(@"FileDate=@filedate,");
                        sql.Append(@"ReplacementDate=@replacementdate,");
                        sql.Append(@"PageComment=@pagecomment,");
                        sql.Append(@"DocVersion=@docversion,");
                        sql.Append(@"MailingNumber=@mailingnumber,");
                        // This last assignment has no comma and ends in a space, so the WHERE
                        // clause appended next joins it into valid SQL.
                        sql.Append(@"MailingDate=@mailingdate ");
                        // Documents holds a page once; the archive holds it once per mailing, so
                        // there the row is picked by its PageID too.
                        sql.Append(@"WHERE pagenumber=@pagenumber");
                        if (_context == TableContext.Archive) sql.Append(@" AND PageID=@pageid");

                        command.CommandText = sql.ToString();

                        // Parameters are looked up by name when values are set, so their order
                        // here doesn't need to match the SET list.
                        command.Parameters.Add(new SqlCeParameter(@"@pageid", SqlDbType.UniqueIdentifier));
                        // Page numbers are bound as fixed-length NChar of size 4. This is why the
                        // readers below match them with either the exact stored form or an LTRIM.
                        command.Parameters.Add(new SqlCeParameter(@"@pagenumber", SqlDbType.NChar, 4));
                        command.Parameters.Add(new SqlCeParameter(@"@docdata", SqlDbType.Image));
                        command.Parameters.Add(new SqlCeParameter(@"@section", SqlDbType.NVarChar, 100));
                        command.Parameters.Add(new SqlCeParameter(@"@title", SqlDbType.NVarChar, 100));
                        command.Parameters.Add(new SqlCeParameter(@"@pagedate", SqlDbType.NVarChar, 20));
                        command.Parameters.Add(new SqlCeParameter(@"@filedate", SqlDbType.DateTime));
                        command.Parameters.Add(new SqlCeParameter(@"@replacementdate", SqlDbType.NVarChar, 20));
                        command.Parameters.Add(new SqlCeParameter(@"@pagecomment", SqlDbType.NVarChar, 100));
                        command.Parameters.Add(new SqlCeParameter(@"@docversion", SqlDbType.NVarChar, 10));
                        command.Parameters.Add(new SqlCeParameter(@"@mailingnumber", SqlDbType.NVarChar, 20));
                        // This parameter is named with a capital D, and both Update overloads set
                        // it under that same spelling.
                        command.Parameters.Add(new SqlCeParameter(@"@mailingDate", SqlDbType.DateTime));

                        return command;
                    }
                }
                #endregion

                #region Get/SetPageDocumentDataBytesCommand
                /// <summary>
                /// Gets the page document data bytes command.
                /// </summary>
                /// <value>The page document data bytes command.</value>
                private SqlCeCommand GetPageDocumentDataBytesCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // Returns only the DocData column, so a caller after the page bytes
                        // doesn't load the other columns.
                        sql.Append(string.Format("SELECT DocData FROM {0} WHERE PageNumber=@pagenumber", _context));

                        command.CommandText = sql.ToString();
                        command.Parameters.Add(@"@pagenumber", SqlDbType.NChar, 4);

                        return command;
                    }
                }

                /// <summary>
                /// Same as the query above, but also filters by mailing number, so in a table
                /// holding a page once per mailing it picks the row for one mailing.
                /// </summary>
                private SqlCeCommand GetMailingPageDocumentDataBytesCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        sql.Append(string.Format("SELECT DocData FROM {0} WHERE PageNumber=@pagenumber AND MailingNumber=@mailingnumber", _context));

                        command.CommandText = sql.ToString();
                        command.Parameters.Add(@"@pagenumber", SqlDbType.NChar, 4);
                        command.Parameters.Add(@"@mailingnumber", SqlDbType.NVarChar, 20);

                        return command;
                    }
                }


                /// <summary>
                /// Sets the document data bytes command.
                /// </summary>
                /// <value>The document data bytes command.</value>
                private SqlCeCommand SetPageDocumentDataBytesCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // Only DocData changes, and the row is chosen by page number alone. Every
                        // row with that page number gets the same bytes, whatever its PageID or
                        // mailing.
                        sql.Append(string.Format("UPDATE {0} SET DocData=@databytes WHERE PageNumber=@pagenumber", _context));

                        command.CommandText = sql.ToString();

                        command.Parameters.Add(@"@databytes", SqlDbType.Image);
                        command.Parameters.Add(@"@pagenumber", SqlDbType.NChar, 4);

                        return command;
                    }
                }
                #endregion

                /// <summary>
                /// Used by GetPageItem, which reads the columns by name, so the column order that
                /// SELECT * returns doesn't matter there.
                /// </summary>
                private SqlCeCommand GetPageItemCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // One row per stored copy of the page can come back; GetPageItem keeps
                        // only the first.
                        sql.Append(string.Format("SELECT * FROM {0} WHERE PageNumber=@pagenumber", _context));

                        command.CommandText = sql.ToString();

                        command.Parameters.Add(@"@pagenumber", SqlDbType.NChar, 4);

                        return command;
                    }
                }

                /// <summary>
                /// Returns one PageID per row with the given page number. A page stored under
                /// several mailings therefore yields several IDs, which GetPageIDs collects in
                /// order.
                /// </summary>
                private SqlCeCommand GetPageIDsCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        sql.Append(string.Format("SELECT PageID FROM {0} WHERE PageNumber=@pagenumber", _context));

                        command.CommandText = sql.ToString();
                        command.Parameters.Add(@"@pagenumber", SqlDbType.NChar, 4);

                        return command;
                    }
                }

                /// <summary>
                /// Lists each mailing number and date under which the given page is stored, one row
                /// per stored copy.
                /// </summary>
                private SqlCeCommand GetPageMailingsCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        sql.Append(string.Format("SELECT MailingNumber,MailingDate FROM {0} WHERE PageNumber=@pagenumber", _context));

                        command.CommandText = sql.ToString();
                        command.Parameters.Add(@"@pagenumber", SqlDbType.NChar, 4);

                        return command;
                    }
                }

                /// <summary>
                /// Picks the PageID of a page within one mailing. Page number and mailing number
                /// together narrow the match to that mailing's rows.
                /// </summary>
                private SqlCeCommand GetPageMailingPageIDCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        sql.Append(string.Format("SELECT PageID FROM {0} WHERE PageNumber=@pagenumber AND MailingNumber=@mailingnumber", _context));

                        command.CommandText = sql.ToString();
                        command.Parameters.Add(@"@pagenumber", SqlDbType.NChar, 4);
                        command.Parameters.Add(@"@mailingnumber", SqlDbType.NVarChar, 20);

                        return command;
                    }
                }

                private SqlCeCommand GetMailingsCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // Counts rows per distinct mailing number and date, oldest date first. For
                        // example, a mailing whose 12 pages share one date gives a single row with
                        // pagecount 12; the same number under two dates gives two rows.
                        sql.Append(string.Format("SELECT mailingnumber,mailingdate,count(*) as pagecount FROM {0} GROUP BY mailingnumber,mailingdate ORDER by mailingdate", _context));

                        command.CommandText = sql.ToString();

                        return command;
                    }
                }

                private SqlCeCommand GetMailingSyncItemsCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // LTRIM drops leading spaces from the stored mailing number before
                        // comparing. The parameter is not trimmed, so the caller must pass the
                        // value without leading spaces.
                        sql.Append(string.Format("SELECT * FROM {0} WHERE LTRIM(MailingNumber)=@mailingnumber", _context));

                        command.CommandText = sql.ToString();

                        command.Parameters.Add(@"@mailingnumber", SqlDbType.NVarChar, 20);

                        return command;
                    }
                }

                private SqlCeCommand GetPageMailingSyncItemsCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // LTRIM lets a stored value with leading spaces, such as " 123", match the
                        // parameter "123". The parameter here is NVarChar, unlike the NChar used
                        // by the other page-number queries.
                        sql.Append(string.Format("SELECT * FROM {0} WHERE LTRIM(PageNumber)=@pagenumber", _context));

                        command.CommandText = sql.ToString();

                        command.Parameters.Add(@"@pagenumber", SqlDbType.NVarChar, 4);

                        return command;
                    }
                }

                private SqlCeCommand GetDeleteAllCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // Removes every row of the table for the current context; it has no WHERE
                        // clause.
                        sql.Append(string.Format("DELETE {0}", _context));

                        command.CommandText = sql.ToString();

                        return command;
                    }
                }

                private SqlCeCommand GetDeletePageCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // Deletes all rows carrying the given page number, so in a table holding
                        // one copy per mailing, every copy goes.
                        sql.Append(string.Format("DELETE {0} WHERE PageNumber=@pageNumber", _context));

                        command.CommandText = sql.ToString();
                        command.Parameters.Add(@"@pagenumber", SqlDbType.NChar, 4);

                        return command;
                    }
                }

                private SqlCeCommand GetPagesCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // Lists page metadata without DocData or DocVersion, so listing many pages
                        // doesn't pull the stored document bytes.
                        sql.Append(string.Format("SELECT PageID,PageNumber,Section,Title,PageDate,FileDate,ReplacementDate,PageComment,MailingNumber,MailingDate FROM {0}", _context));

                        command.CommandText = sql.ToString();
                        

                        return command;
                    }
                }

                private SqlCeCommand GetPagesDocDataCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // Returns every page number with its bytes in one pass, for callers that
                        // need all document data at once.
                        sql.Append(string.Format("SELECT PageNumber,DocData FROM {0}", _context));

                        command.CommandText = sql.ToString();

                        return command;
                    }
                }

                private SqlCeCommand GetEmptyPagesDocDataCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder sql = new StringBuilder();
                        // DataLength(DocData)=0 matches only zero-length data. A row whose DocData
                        // is NULL has a NULL length, fails the comparison and is not returned.
                        sql.Append(string.Format("SELECT PageNumber,DocData FROM {0} WHERE DataLength(DocData)=0", _context));

                        command.CommandText = sql.ToString();

                        return command;
                    }
                }
                #endregion

                #endregion
                #endregion

                #region Management Functions

                #region Insert
                /// <summary>
                /// Inserts the specified page item.
                /// </summary>
                /// <param name="pageItem">The page item.</param>
                /// <returns></returns>
                public bool Insert(PageItem pageItem)
                {
                    // The command is read once into a local, so the parameters set below and the
                    // execution act on the same instance.
                    SqlCeCommand command = InsertCommand;

                    try
                    {
                        command.Parameters[@"@pageid"].Value = pageItem.ID;
                        command.Parameters[@"@pagenumber"].Value = pageItem.Page;
                        // This overload stores the bytes held in pageItem.DocData; the overload
                        // below takes them as a separate argument instead.
                        command.Parameters[@"@docdata"].Value = pageItem.DocData;
                        command.Parameters[@"@section"].Value = pageItem.Section;
                        command.Parameters[@"@title"].Value = pageItem.Title;
                        command.Parameters[@"@pagedate"].Value = pageItem.Date;
                        command.Parameters[@"@filedate"].Value = pageItem.FileDate;
                        command.Parameters[@"@replacementdate"].Value = pageItem.ReplacementDate;
                        command.Parameters[@"@pagecomment"].Value = pageItem.Comment;
                        command.Parameters[@"@docversion"].Value = pageItem.Version;
                        command.Parameters[@"@mailingnumber"].Value = pageItem.Mailing;
                        command.Parameters[@"@mailingdate"].Value = pageItem.MailingDate;

                        // Without pooling, the connection is opened for this call and closed in
                        // finally. With pooling, the next line opens it only when it is not
                        // already open, and it stays open after the call.
                        if (!_databaseEngine.UseConnectionPooling) { command.Connection.Open(); }
                        if (command.Connection.State != ConnectionState.Open) { command.Connection.Open(); }

                        // True means the statement ran without an exception. The number of
                        // affected rows is not checked, and any failure, including a missing
                        // parameter or an open error, is caught and returned as false.
                        command.ExecuteNonQuery();
                        return true;
                    }
                    catch { return false; }
                    finally { if (!_databaseEngine.UseConnectionPooling && command.Connection.State == ConnectionState.Open) { command.Connection.Close(); } }
                }

                /// <summary>
                /// Same as Insert(PageItem), except that the DocData column takes docData, and
                /// pageItem.DocData is ignored.
                /// </summary>
                public bool Insert(PageItem pageItem, byte[] docData)
                {
                    SqlCeCommand command = InsertCommand;

                    try
                    {
                        command.Parameters[@"@pageid"].Value = pageItem.ID;
                        command.Parameters[@"@pagenumber"].Value = pageItem.Page;
                        command.Parameters[@"@docdata"].Value = docData;
                        command.Parameters[@"@section"].Value = pageItem.Section;
                        command.Parameters[@"@title"].Value = pageItem.Title;
                        command.Parameters[@"@pagedate"].Value = pageItem.Date;
                        command.Parameters[@"@filedate"].Value = pageItem.FileDate;
                        command.Parameters[@"@replacementdate"].Value = pageItem.ReplacementDate;
                        command.Parameters[@"@pagecomment"].Value = pageItem.Comment;
                        command.Parameters[@"@docversion"].Value = pageItem.Version;
                        command.Parameters[@"@mailingnumber"].Value = pageItem.Mailing;
                        command.Parameters[@"@mailingdate"].Value = pageItem.MailingDate;

                        if (!_databaseEngine.UseConnectionPooling) { command.Connection.Open(); }
                        if (command.Connection.State != ConnectionState.Open) { command.Connection.Open(); }

                        command.ExecuteNonQuery();
                        return true;
                    }
                    catch { return false; }
                    finally { if (!_databaseEngine.UseConnectionPooling && command.Connection.State == ConnectionState.Open) { command.Connection.Close(); } }
                }
                #endregion

                #region Update
                /// <summary>
                /// Updates the specified page item.
                /// </summary>
                /// <param name="pageItem">The page item.</param>
                /// <returns></returns>
                public bool Update(PageItem pageItem)
                {
                    // Unlike Insert, this opens the connection before filling the parameters; the
                    // values are still all set before ExecuteNonQuery runs.
                    SqlCeCommand command = UpdateCommand;

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling) { command.Connection.Open(); }
                        if (command.Connection.State != ConnectionState.Open) { command.Connection.Open(); }

                        command.Parameters[@"@pageid"].Value = pageItem.ID;
                        // This value feeds both the SET list and the WHERE clause. The row is
                        // found by its page number, and in the archive also by pageItem.ID, so
                        // neither can be changed through this method.
                        command.Parameters[@"@pagenumber"].Value = pageItem.Page;
                        command.Parameters[@"@docdata"].Value = pageItem.DocData;
                        command.Parameters[@"@section"].Value = pageItem.Section;
                        command.Parameters[@"@title"].Value = pageItem.Title;
                        command.Parameters[@"@pagedate"].Value = pageItem.Date;
                        command.Parameters[@"@filedate"].Value = pageItem.FileDate;
                        command.Parameters[@"@replacementdate"].Value = pageItem.ReplacementDate;
                        command.Parameters[@"@pagecomment"].Value = pageItem.Comment;
                        command.Parameters[@"@docversion"].Value = pageItem.Version;
                        command.Parameters[@"@mailingnumber"].Value = pageItem.Mailing;
                        command.Parameters[@"@mailingDate"].Value = pageItem.MailingDate;

                        // The affected-row count is discarded. An update whose WHERE matches no
                        // row still returns true, and without the archive filter every row with
                        // that page number is overwritten.
                        command.ExecuteNonQuery();

                        return true;
                    }
                    catch { return false; }
                    finally { if (!_databaseEngine.UseConnectionPooling && command.Connection.State == ConnectionState.Open) { command.Connection.Close(); } }
                }

                /// <summary>
                /// Same as Update(PageItem), except that DocData is set from docData instead of
                /// pageItem.DocData.
                /// </summary>
                public bool Update(PageItem pageItem, byte[] docData)
                {
                    SqlCeCommand command = UpdateCommand;

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling) { command.Connection.Open(); }
                        if (command.Connection.State != ConnectionState.Open) { command.Connection.Open(); }

                        command.Parameters[@"@pageid"].Value = pageItem.ID;
                        command.Parameters[@"@pagenumber"].Value = pageItem.Page;
                        command.Parameters[@"@docdata"].Value = docData;
                        command.Parameters[@"@section"].Value = pageItem.Section;
                        command.Parameters[@"@title"].Value = pageItem.Title;
                        command.Parameters[@"@pagedate"].Value = pageItem.Date;
                        command.Parameters[@"@filedate"].Value = pageItem.FileDate;
                        command.Parameters[@"@replacementdate"].Value = pageItem.ReplacementDate;
                        command.Parameters[@"@pagecomment"].Value = pageItem.Comment;
                        command.Parameters[@"@docversion"].Value = pageItem.Version;
                        command.Parameters[@"@mailingnumber"].Value = pageItem.Mailing;
                        command.Parameters[@"@mailingDate"].Value = pageItem.MailingDate;

                        command.ExecuteNonQuery();

                        return true;
                    }
                    catch { return false; }
                    finally { if (!_databaseEngine.UseConnectionPooling && command.Connection.State == ConnectionState.Open) { command.Connection.Close(); } }
                }
                #endregion

                #region Selection

                /// <summary>
                /// Gets the page item.
                /// </summary>
                /// <param name="pageNumber">The page number.</param>
                /// <returns></returns>
                public PageItem GetPageItem(string pageNumber)
                {
                    // Returns the first matching row as a new PageItem, or null when no row
                    // matches or reading fails. Null therefore covers both "not found" and
                    // "error".
                    SqlCeCommand command = GetPageItemCommand;

                    try
                    {
                        // The page number is bound exactly as given. Unlike
                        // GetPageDocumentDataBytes, no leading zero is stripped, so it must match
                        // the stored form.
                        command.Parameters[@"@pagenumber"].Value = pageNumber;

                        try
                        {
                            if (!_databaseEngine.UseConnectionPooling) { command.Connection.Open(); }
                            if (command.Connection.State != ConnectionState.Open) { command.Connection.Open(); }

                            SqlCeResultSet result;
                            // A scrollable result set is requested so ReadFirst can move to the
                            // first row directly.
                            result = command.ExecuteResultSet(ResultSetOptions.Scrollable);

                            PageItem pageItem = new PageItem();
                            
                            if (result.ReadFirst())
                            {
                                pageItem.ID = (Guid)result["PageID"];
                                pageItem.Page = result["PageNumber"].ToString();
                                // If DocData is NULL, the cast from DBNull to byte[] throws. The
                                // inner catch then makes the whole method return null, not a
                                // PageItem without data.
                                pageItem.DocData = (byte[])result["DocData"];
                                pageItem.Section = result["Section"].ToString();
                                pageItem.Title = result["Title"].ToString();
                                pageItem.Date = result["PageDate"].ToString();
                                // Both dates are converted using
                                // CultureManagement.DefaultCultureInfo, so the result doesn't
                                // depend on the culture of the current thread.
                                pageItem.FileDate = Convert.ToDateTime(result["FileDate"], CultureManagement.DefaultCultureInfo);
                                pageItem.ReplacementDate = result["ReplacementDate"].ToString();
                                pageItem.Comment = result["PageComment"].ToString();
                                pageItem.Version = result["DocVersion"].ToString();
                                pageItem.Mailing = result["MailingNumber"].ToString();
                                pageItem.MailingDate = Convert.ToDateTime(result["MailingDate"], CultureManagement.DefaultCultureInfo);

                                return pageItem;
                            }
                            else
                                return null;
                        }
                        catch
                        {
                            // Any failure while opening, querying or mapping ends up here. The
                            // outer finally still runs and closes the connection when pooling is
                            // off.
                            return null;
                        }
                    }
                    finally { if (!_databaseEngine.UseConnectionPooling && command.Connection.State == ConnectionState.Open) { command.Connection.Close(); } }
                }

                /// <summary>
                /// Gets the document data bytes.
                /// </summary>
                /// <param name="pageNumber">The page number.</param>
                /// <returns></returns>
                public byte[] GetPageDocumentDataBytes(string pageNumber)
                {
                    // Returns the DocData of the first row with this page number. An empty array
                    // stands for no row, for a query failure and for stored empty data alike.
                    SqlCeCommand command = GetPageDocumentDataBytesCommand;

                    try
                    {
                        // A four-character number with a leading zero loses that zero before the
                        // lookup: "0123" becomes "123", while "123" and "1234" pass unchanged. A
                        // null pageNumber throws here, outside the inner catch, so the exception
                        // reaches the caller after the finally block runs.
                        if (pageNumber.Length == 4 && pageNumber.Substring(0, 1) == "0")
                            pageNumber = pageNumber.Substring(1);

                        command.Parameters[@"@pagenumber"].Value = pageNumber;

                        try
                        {
                            if (!_databaseEngine.UseConnectionPooling) { command.Connection.Open(); }
                            if (command.Connection.State != ConnectionState.Open) { command.Connection.Open(); }

                            SqlCeResultSet result = command.ExecuteResultSet(ResultSetOptions.Scrollable);
                            // HasRows is checked before Read, so an empty result gives an empty
                            // array rather than a read past the end.
                            if (result.HasRows)
                            {
                                result.Read();

                                // Only the first row is returned, even when the page is stored
                                // under several mailings. Use GetMailingPageDocumentDataBytes to
                                // pick one mailing.
                                return (byte[])result[0];
                            }
                            else
                                return new byte[0];
                        }
                        catch
                        {
                            return new byte[0];
                        }
                    }
                    finally { if (!_databaseEngine.UseConnectionPooling && command.Connection.State == ConnectionState.Open) { command.Connection.Close(); } }
                }

                /// <summary>
                /// Same lookup as GetPageDocumentDataBytes, including the leading-zero rule, but
                /// limited to the row of one mailing number.
                /// </summary>
                public byte[] GetMailingPageDocumentDataBytes(string pageNumber, string mailingNumber)
                {
                    SqlCeCommand command = GetMailingPageDocumentDataBytesCommand;

                    try
                    {
                        if (pageNumber.Length == 4 && pageNumber.Substring(0, 1) == "0")
                            pageNumber = pageNumber.Substring(1);

                        command.Parameters[@"@pagenumber"].Value = pageNumber;
                        // The mailing number is bound as given, with no trimming, so it must equal
                        // the stored value exactly.
                        command.Parameters[@"@mailingnumber"].Value = mailingNumber;

                        try
                        {
                            if (!_databaseEngine.UseConnectionPooling) { command.Connection.Open(); }
                            if (command.Connection.State != ConnectionState.Open) { command.Connection.Open(); }

                            SqlCeResultSet result = command.ExecuteResultSet(ResultSetOptions.Scrollable);
                            if (result.HasRows)
                            {
                                result.Read();

                                return (byte[])result[0];
                            }
                            else
                                return new byte[0];
                        }
                        catch
                        {
                            return new byte[0];
                        }
                    }
                    finally { if (!_databaseEngine.UseConnectionPooling && command.Connection.State == ConnectionState.Open) { command.Connection.Close(); } }
                }

                /// <summary>
                /// Sets the document data bytes.
                /// </summary>
                /// <param name="dataBytes">The data bytes.</param>
                /// <param name="pageNumber">The page number.</param>
                /// <returns></returns>
                public bool SetPageDocumentDataBytes(byte[] dataBytes, string pageNumber)
                {
                    // Overwrites DocData for every row with this page number and reports success
                    // only when exactly one row changed.
                    SqlCeCommand command = SetPageDocumentDataBytesCommand;

                    try
                    {
                        command.Parameters[@"@databytes"].Value = dataBytes;
                        // The page number is bound as given; unlike the two byte readers, this
                        // method doesn't strip a leading zero.
                        command.Parameters[@"@pagenumber"].Value = pageNumber;

                        try
                        {
                            if (!_databaseEngine.UseConnectionPooling) { command.Connection.Open(); }
                            if (command.Connection.State != ConnectionState.Open) { command.Connection.Open(); }

                            int numRecAffected = command.ExecuteNonQuery();

                            // Example: if the page is stored twice, both rows receive the bytes,
                            // the count is 2, and the method returns false even though the data
                            // was written. If no row matches, the count is 0 and it also returns
                            // false.
                            if (numRecAffected == 1)
                                return true;
                            else
                                return false;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    finally { if (!_databaseEngine.UseConnectionPooling && command.Connection.State == ConnectionState.Open) { command.Connection.Close(); } }
                }

                /// <summary>
                /// Gets the page IDs.
                /// </summary>
                /// <param name="pageNumber">The page number.</param>
                /// <returns></returns>
                public List<Guid> GetPageIDs(string pageNumber)
                {
                    // Collects the PageID of every row with this page number. An empty list means
                    // either no match or a failure.
                    SqlCeCommand command = GetPageIDsCommand;

                    try
                    {
                        command.Parameters[@"@pagenumber"].Value = pageNumber;

                        try
                        {
                            if (!_databaseEngine.UseConnectionPooling) { command.Connection.Open(); }
                            if (command.Connection.State != ConnectionState.Open) { command.Connection.Open(); }

                            SqlCeResultSet result = command.ExecuteResultSet(ResultSetOptions.Scrollable);
                            try
                            {
                                List<Guid> guidList = new List<Guid>();

                                // Read advances row by row from before the first row, so the loop
                                // visits every result in the order returned.
                                while (result.Read())
                                {
                                    // The column is looked up by name through GetOrdinal on each
                                    // row. GetGuid throws if the stored value isn't a GUID, which
                                    // the catch below turns into an empty list.
                                    guidList.Add(result.GetGuid(result.GetOrdinal(@"pageid")));
                                }

                                return guidList;
                            }
                            catch
                            {
                                // An error part-way through the rows discards the IDs already
                                // read. The caller gets an empty list, never a partial one.
                                return new List<Guid>();
                            }
                        }
                        catch
                        {
                            return new List<Guid>();
                        }
                    }
                    finally { if (!_databaseEngine.UseConnectionPooling && command.Connection.State == ConnectionState.Open) { command.Connection.Close(); } }
                }

                #endregion

                #endregion
            }
            #endregion
            #endregion
        }

        #endregion
    }
}
