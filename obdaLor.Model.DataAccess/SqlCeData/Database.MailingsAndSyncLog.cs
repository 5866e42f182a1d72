/*
 * Reads and deletes page and mailing rows through the prepared commands of Documents.Commands, and
 * writes and lists sync history through SyncLog. Nearly every data method follows one pattern: set
 * the command's parameters, open the connection, run the command, map the rows into DataContract
 * or DocumentItem objects, then close the connection in finally when pooling is off. Most failures
 * are caught and turned into a fallback value such as null, an empty list, Guid.Empty or false.
 * Helpers converts objects to bytes and back with BinaryFormatter. TableContext chooses which
 * ContentSource is stamped on mailing items.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.Windows;
using System.IO;
using System.Text;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database : Common.NotificationEntity
    {
        public partial class Documents : Common.NotificationEntity
        {
            private partial class Commands : Common.NotificationEntity
            {
                /// <summary>
                /// Lists a page's mailings as Number and Date pairs. There are two failure results:
                /// opening or running the query returns null, while a failure while reading rows
                /// returns an empty list and drops rows already read. Callers must handle both.
                /// </summary>
                public List<DataContract.Mailing> GetPageMailings(string pageNumber)
                {
                    var command = GetPageMailingsCommand;

                    try
                    {
                        // This assignment sits in a try that has only a finally, so an unknown
                        // parameter name throws straight to the caller instead of returning null.
                        command.Parameters["@pagenumber"].Value = pageNumber;

                        try
                        {
                            // With pooling off the connection is opened here. The state check
                            // below then opens a pooled connection that is closed and skips one
                            // that is already open.
                            if (!_databaseEngine.UseConnectionPooling)
                                command.Connection.Open();

                            if (command.Connection.State != System.Data.ConnectionState.Open)
                                command.Connection.Open();

                            var resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable);

                            try
                            {
                                var retVal = new List<DataContract.Mailing>();
                                // Columns are looked up by name on each row. A renamed column or a
                                // null value throws, and the catch below turns that into an empty
                                // list.
                                while (resultSet.Read())
                                {
                                    var mailingNumber = resultSet.GetString(resultSet.GetOrdinal("mailingnumber"));
                                    var mailingDate = resultSet.GetDateTime(resultSet.GetOrdinal("mailingdate"));
                                    var newMailing = new DataContract.Mailing
                                    {
                                        Number = mailingNumber,
                                        Date = mailingDate
                                    };
                                    retVal.Add(newMailing);
                                }

                                return retVal;
                            }
                            catch
                            {
                                return new List<DataContract.Mailing>();
                            }

                        }
                        catch
                        {
                            // Reached when opening the connection or executing the command throws.
                            // This is the only place the method returns null.
                            return null;
                        }
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }

                /// <summary>
                /// Returns the ID in the first column of the first row matching the page and the
                /// mailing. Guid.Empty stands for both no match and a failure to open, run or read,
                /// so callers cannot tell the two apart.
                /// </summary>
                public Guid GetPageMailingPageID(string pageNumber, string mailingNumber)
                {
                    var command = GetPageMailingPageIDCommand;

                    try
                    {
                        // Both parameters are set outside the catching try, so a bad parameter
                        // name throws to the caller instead of returning Guid.Empty.
                        command.Parameters["@pagenumber"].Value = pageNumber;
                        command.Parameters["@mailingnumber"].Value = mailingNumber;

                        try
                        {
                            if (!_databaseEngine.UseConnectionPooling)
                                command.Connection.Open();

                            if (command.Connection.State != System.Data.ConnectionState.Open)
                                command.Connection.Open();

                            var resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable);
                            var retVal = Guid.Empty;
                            // HasRows guards the single Read, so an empty result leaves retVal at
                            // Guid.Empty.
                            if (resultSet.HasRows)
                            {
                                resultSet.Read();
                                // Only the first row is used. A DBNull or a non-Guid value fails
                                // the cast and lands in the catch, which returns Guid.Empty.
                                retVal = (Guid)resultSet[0];
                            }
                            return retVal;
                        }
                        catch
                        {
                            return Guid.Empty;
                        }
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }

                /// <summary>
                /// Lists every mailing with its number, date and page count. Unlike
                /// GetPageMailings, the outer try has a catch, so any failure before reading
                /// returns null. A failure while reading returns an empty list.
                /// </summary>
                public List<DataContract.Mailing> GetMailings()
                {
                    var command = GetMailingsCommand;

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling)
                            command.Connection.Open();

                        if (command.Connection.State != System.Data.ConnectionState.Open)
                            command.Connection.Open();

                        var resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable);

                        try
                        {
                            var retVal = new List<DataContract.Mailing>();
                            while (resultSet.Read())
                            {
                                var mailingNumber = resultSet.GetString(resultSet.GetOrdinal("mailingnumber"));
                                var mailingDate = resultSet.GetDateTime(resultSet.GetOrdinal("mailingdate"));
                                // pagecount is read with GetInt32, so a null or non-integer value
                                // fails that row and the whole result becomes an empty list.
                                var pageCount = resultSet.GetInt32(resultSet.GetOrdinal("pagecount"));
                                var newMailing = new DataContract.Mailing
                                {
                                    Number = mailingNumber,
                                    Date = mailingDate,
                                    PageCount = pageCount
                                };
                                retVal.Add(newMailing);
                            }

                            return retVal;
                        }
                        catch
                        {
                            return new List<DataContract.Mailing>();
                        }
                    }
                    catch
                    {
                        return null;
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }

                /// <summary>
                /// Builds the sync items of one mailing. It pads each page number, derives a
                /// Description, stamps the ContentSource for this instance's context and returns
                /// the list sorted. Any failure after the parameter is set returns an empty list. A
                /// failure in the parameter assignment throws, because that line runs before the
                /// try.
                /// </summary>
                public List<DataContract.MailingItem> GetMailingItems(string mailingNumber)
                {
                    var command = GetMailingSyncItemsCommand;
                    command.Parameters["mailingnumber"].Value = mailingNumber;

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling)
                            command.Connection.Open();

                        if (command.Connection.State != System.Data.ConnectionState.Open)
                            command.Connection.Open();

                        var resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable);
                        try
                        {
                            var list = new List<DataContract.MailingItem>();
                            while (resultSet.Read())
                            {
                                var item = new DataContract.MailingItem();
                                // Trim first, then pad with zeros to four characters. For example
                                // "12 " becomes "12" and then "0012". A value longer than four
                                // characters, such as "12345", is kept whole because PadLeft never
                                // truncates.
                                item.PageNumber = (resultSet.GetString(resultSet.GetOrdinal("PageNumber")).Trim()).PadLeft(4, '0');
                                item.Section = resultSet.GetString(resultSet.GetOrdinal("Section"));
                                item.PageTitle = resultSet.GetString(resultSet.GetOrdinal("Title"));
                                item.PageDate = resultSet.GetString(resultSet.GetOrdinal("PageDate"));
                                item.FileDate = resultSet.GetDateTime(resultSet.GetOrdinal("FileDate"));
                                item.ReplacementDate = resultSet.GetString(resultSet.GetOrdinal("ReplacementDate"));
                                item.PageComment = resultSet.GetString(resultSet.GetOrdinal("PageComment"));
                                item.MailingNumber = resultSet.GetString(resultSet.GetOrdinal("MailingNumber"));
                                item.MailingDate = resultSet.GetDateTime(resultSet.GetOrdinal("MailingDate"));

                                // Format Description based on whether the item has "Setup" in the mailing number.
                                if (item.MailingNumber.Contains("Setup"))
                                {
                                    // Removes "Setup", hyphens and spaces, then prefixes "RX". For
                                    // example "Setup 2-A" becomes " 2-A", then " 2A", then "2A",
                                    // and the Description is "RX2A". Contains is case-sensitive,
                                    // so "setup" takes the else branch.
                                    item.Description = "RX" + item.MailingNumber.Replace("Setup", "").Replace("-", "").Replace(" ", "");
                                }
                                else
                                {
                                    item.Description = item.MailingNumber;
                                }

                                // Set Content Source
                                if (_context == TableContext.Documents)
                                    item.ContentSource = DataContract.MailingItem.eContentSource.Online;
                                else if (_context == TableContext.Archive)
                                    item.ContentSource = DataContract.MailingItem.eContentSource.Archive;

                                // If _context is neither Documents nor Archive, ContentSource
                                // keeps whatever default MailingItem gives it.
                                list.Add(item);
                            }
                            // Sorts with MailingItem's default comparer. Any exception thrown by
                            // the sort is caught below, and the caller gets an empty list instead
                            // of the unsorted items.
                            list.Sort();

                            return list;
                        }
                        catch
                        {
                            return new List<DataContract.MailingItem>();
                        }
                    }
                    catch
                    {
                        return new List<DataContract.MailingItem>();
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }

                /// <summary>
                /// Same mapping as GetMailingItems, but the command takes a page number instead of
                /// a mailing number. It has the same empty-list results on failure, and a bad
                /// parameter name throws before the try.
                /// </summary>
                public List<DataContract.MailingItem> GetPageMailingItems(string pageNumber)
                {
                    var command = GetPageMailingSyncItemsCommand;
                    command.Parameters["pagenumber"].Value = pageNumber;

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling)
                            command.Connection.Open();

                        if (command.Connection.State != System.Data.ConnectionState.Open)
                            command.Connection.Open();

                        var resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable);
                        try
                        {
                            var list = new List<DataContract.MailingItem>();
                            while (resultSet.Read())
                            {
                                var item = new DataContract.MailingItem();
                                // This mapping repeats GetMailingItems line for line, so a change
                                // to padding, Description or ContentSource has to be made in both
                                // methods.
                                item.PageNumber = (resultSet.GetString(resultSet.GetOrdinal("PageNumber")).Trim()).PadLeft(4, '0');
                                item.Section = resultSet.GetString(resultSet.GetOrdinal("Section"));
                                item.PageTitle = resultSet.GetString(resultSet.GetOrdinal("Title"));
                                item.PageDate = resultSet.GetString(resultSet.GetOrdinal("PageDate"));
                                item.FileDate = resultSet.GetDateTime(resultSet.GetOrdinal("FileDate"));
                                item.ReplacementDate = resultSet.GetString(resultSet.GetOrdinal("ReplacementDate"));
                                item.PageComment = resultSet.GetString(resultSet.GetOrdinal("PageComment"));
                                item.MailingNumber = resultSet.GetString(resultSet.GetOrdinal("MailingNumber"));
                                item.MailingDate = resultSet.GetDateTime(resultSet.GetOrdinal("MailingDate"));

                                // Format Description based on whether the item has "Setup" in the mailing number.
                                if (item.MailingNumber.Contains("Setup"))
                                {
                                    item.Description = "RX" + item.MailingNumber.Replace("Setup", "").Replace("-", "").Replace(" ", "");
                                }
                                else
                                {
                                    item.Description = item.MailingNumber;
                                }

                                // Set Content Source
                                if (_context == TableContext.Documents)
                                    item.ContentSource = DataContract.MailingItem.eContentSource.Online;
                                else if (_context == TableContext.Archive)
                                    item.ContentSource = DataContract.MailingItem.eContentSource.Archive;

                                list.Add(item);
                            }
                            list.Sort();

                            return list;
                        }
                        catch
                        {
                            return new List<DataContract.MailingItem>();
                        }
                    }
                    catch
                    {
                        return new List<DataContract.MailingItem>();
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }

                /// <summary>
                /// Runs the delete-all command and returns true once ExecuteNonQuery completes. Any
                /// exception from opening or executing returns false. The affected row count is
                /// discarded, so true also covers a table that was already empty.
                /// </summary>
                public bool DeleteAll()
                {
                    var command = GetDeleteAllCommand;

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling)
                            command.Connection.Open();

                        if (command.Connection.State != System.Data.ConnectionState.Open)
                            command.Connection.Open();

                        command.ExecuteNonQuery();

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }

                /// <summary>
                /// Deletes by page number with the same true or false contract as DeleteAll. True
                /// does not mean a row matched, because the row count is ignored. The parameter is
                /// set before the try, so a bad parameter name throws to the caller.
                /// </summary>
                public bool DeletePage(string pageNumber)
                {
                    var command = GetDeletePageCommand;

                    command.Parameters["@pagenumber"].Value = pageNumber;

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling)
                            command.Connection.Open();

                        if (command.Connection.State != System.Data.ConnectionState.Open)
                            command.Connection.Open();

                        command.ExecuteNonQuery();

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }

                /// <summary>
                /// Maps every row of the pages query into a DocumentItem. Any failure returns an
                /// empty list rather than the rows read so far, including a failed open or execute
                /// or a null in a column read with GetString or GetGuid.
                /// </summary>
                public List<DocumentItem> Pages()
                {
                    var command = GetPagesCommand;

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling)
                            command.Connection.Open();

                        if (command.Connection.State != System.Data.ConnectionState.Open)
                            command.Connection.Open();

                        var resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable);

                        var retVal = new List<DocumentItem>();

                        while (resultSet.Read())
                        {
                            var item = new DocumentItem();
                            item.ID = resultSet.GetGuid(resultSet.GetOrdinal("PageID"));
                            item.Comment = resultSet.GetString(resultSet.GetOrdinal("PageComment"));
                            item.Date = resultSet.GetString(resultSet.GetOrdinal("PageDate"));
                            // EffectiveDate has no column in this query. It is set to an empty
                            // string rather than left null.
                            item.EffectiveDate = "";
                            item.FileDate = resultSet.GetDateTime(resultSet.GetOrdinal("FileDate"));
                            // Mailing and MailingNumber are both filled from the MailingNumber
                            // column, so they always match for items built here.
                            item.Mailing = resultSet.GetString(resultSet.GetOrdinal("MailingNumber"));
                            item.MailingDate = resultSet.GetDateTime(resultSet.GetOrdinal("MailingDate"));
                            item.MailingNumber = resultSet.GetString(resultSet.GetOrdinal("MailingNumber"));
                            // The Number setter trims the value. Unlike the mailing item methods,
                            // no zero padding is applied, so Number keeps the stored width.
                            item.Number = resultSet.GetString(resultSet.GetOrdinal("PageNumber"));
                            item.ReplacementDate = resultSet.GetString(resultSet.GetOrdinal("ReplacementDate"));
                            item.Section = resultSet.GetString(resultSet.GetOrdinal("Section"));
                            item.Title = resultSet.GetString(resultSet.GetOrdinal("Title"));

                            retVal.Add(item);
                        }

                        return retVal;
                    }
                    catch
                    {
                        return new List<DocumentItem>();
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }

                /// <summary>
                /// Returns each row's byte array keyed by the text of its first column.
                /// Dictionary.Add throws on a repeated key, and that case, like any other failure,
                /// clears the map. The caller then gets an empty dictionary, never a partial one.
                /// </summary>
                public Dictionary<string, byte[]> PagesDocData()
                {
                    var command = GetPagesDocDataCommand;
                    // Declared outside the try so the catch can clear it and return the same
                    // instance.
                    Dictionary<string, byte[]> retVal = new Dictionary<string, byte[]>();

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling)
                            command.Connection.Open();

                        if (command.Connection.State != System.Data.ConnectionState.Open)
                            command.Connection.Open();

                        var resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable);

                        while (resultSet.Read())
                        {
                            string id = resultSet[0].ToString();
                            // A DBNull in the second column fails this cast, and the whole result
                            // is emptied.
                            byte[] doc = (byte[])resultSet[1];
                            retVal.Add(id, doc);
                        }

                        return retVal;
                    }
                    catch
                    {
                        retVal.Clear();
                        return retVal;
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }

                /// <summary>
                /// Collects the first column of each row as text via ToString. Any failure clears
                /// the list, so the result is either complete or empty.
                /// </summary>
                public List<string> EmptyPagesDocData()
                {
                    var command = GetEmptyPagesDocDataCommand;
                    var retVal = new List<string>();

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling)
                            command.Connection.Open();

                        if (command.Connection.State != System.Data.ConnectionState.Open)
                            command.Connection.Open();

                        var resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable);

                        while (resultSet.Read())
                        {
                            string pageID = resultSet[0].ToString();
                            retVal.Add(pageID);
                        }

                        return retVal;
                    }
                    catch
                    {
                        retVal.Clear();
                        return retVal;
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
            }

            /// <summary>
            /// Holds one page row and acts as its own comparer and equality test, both based only
            /// on Number. Two items with the same trimmed Number therefore compare and test equal
            /// even when their other fields differ.
            /// </summary>
            public class DocumentItem : IComparer<DocumentItem>, IEquatable<DocumentItem>
            {
                private string _number;

                public DocumentItem()
                {
                    // Every new item starts at "1.00". Pages never sets Version, so the items it
                    // returns keep that value.
                    Version = "1.00";
                }

                public Guid ID { get; set; }
                public string Comment { get; set; }
                public string Date { get; set; }
                public string EffectiveDate { get; set; }
                public DateTime FileDate { get; set; }
                public string Mailing { get; set; }
                public DateTime MailingDate { get; set; }
                public string MailingNumber { get; set; }
                public string Number
                {
                    get { return _number; }
                    // Trimming happens on set, so the stored number never has surrounding spaces.
                    // Assigning null throws a NullReferenceException.
                    set { _number = value.Trim(); }
                }
                /// <summary>
                /// Date of next mailing's update. If this date exists, the page is no longer valid.
                /// </summary>
                public string ReplacementDate { get; set; }
                public string Section { get; set; }
                public string Title { get; set; }
                public string Version { get; set; }
                public Exception Error { get; set; }

                /// <summary>
                /// Returns the argument's own GetHashCode. DocumentItem does not override it, so
                /// the value is the per-instance default hash and is not derived from Number.
                /// </summary>
                public int GetHashCode(DocumentItem obj)
                {
                    return obj.GetHashCode();
                }

                public int Compare(DocumentItem x, DocumentItem y)
                {
                    // Uses string.CompareTo, which is culture-sensitive and not numeric. Unpadded
                    // "10" sorts before "9" because '1' comes before '9'; padded "0009" sorts
                    // before "0010". A null x.Number throws.
                    return x.Number.CompareTo(y.Number);
                }

                public bool Equals(DocumentItem other)
                {
                    // Plain string equality on Number. A null other throws a
                    // NullReferenceException.
                    return Number == other.Number;
                }
            }

            /// <summary>
            /// The mailing item methods compare _context against these values. Documents gives
            /// ContentSource Online and Archive gives ContentSource Archive.
            /// </summary>
            public enum TableContext
            {
                Documents = 0,
                Archive = 1
            }
        }

        public class Helpers
        {
            #region BINARY FUNCTIONS

            /// <summary>
            /// Serializes obj with BinaryFormatter and copies the stream into a new array. Any
            /// serialization failure, for example a type not marked serializable, returns a
            /// zero-length array instead of throwing.
            /// </summary>
            public static byte[] SerializeBinary(object obj)
            {
                var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                var ms = new System.IO.MemoryStream();

                try
                {
                    bf.Serialize(ms, obj);
                    // Serialize leaves the position at the end of the stream, so it is rewound
                    // before the copy.
                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                    var bytes = new byte[ms.Length];
                    // The length is cast to int and read in one call, which limits the output to
                    // int.MaxValue bytes.
                    ms.Read(bytes, 0, (int)ms.Length);
                    return bytes;
                }
                catch
                {
                    return new byte[0];
                }
                finally
                {
                    ms.Close();
                }
            }

            /// <summary>
            /// Rebuilds an object from bytes written by SerializeBinary, and returns null if
            /// deserializing fails. A zero-length array, such as the one a failed SerializeBinary
            /// returns, cannot be deserialized, so it comes back as null. A null buffer throws at
            /// Write, which runs before the try.
            /// </summary>
            public static object DeserializeBinary(byte[] buffer)
            {
                var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                var ms = new System.IO.MemoryStream();
                ms.Write(buffer, 0, buffer.Length);

                try
                {
                    // Write left the position after the last byte, so it is rewound before
                    // reading.
                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                    return bf.Deserialize(ms);
                }
                catch
                {
                    return null;
                }
                finally
                {
                    ms.Close();
                }
            }

            #endregion
        }

        public partial class SyncLog
        {
            private Engine _databaseEngine;
            private SyncLog.Commands _commands;

            /// <summary>
            /// Creates the Commands object immediately, so the engine's Content connection is
            /// fetched once for each SyncLog instance.
            /// </summary>
            public SyncLog(Engine databaseEngine)
            {
                this._databaseEngine = databaseEngine;
                _commands = new SyncLog.Commands(databaseEngine);
            }

            /// <summary>
            /// Each public method here passes straight through to Commands and keeps its failure
            /// results: false for Insert and an empty list for Dates.
            /// </summary>
            public bool Insert(SyncLogItem item)
            {
                return _commands.Insert(item);
            }

            public List<DateTime> Dates()
            {
                return _commands.Dates();
            }

            public List<SyncLogItem> OnDate(DateTime date)
            {
                return _commands.OnDate(date);
            }

            private partial class Commands
            {
                /// <summary>
                /// Fetches the connection once. Every command built below is attached to this same
                /// connection object.
                /// </summary>
                public Commands(Engine databaseEngine)
                {
                    _databaseEngine = databaseEngine;
                    _conn = _databaseEngine.GetConnection(Engine.ConnectionPoolType.Content);
                }

                /// <summary>
                /// Builds a new command with all eleven parameters on every access, so no values
                /// carry over from an earlier Insert. Insert fills every one.
                /// </summary>
                private SqlCeCommand InsertCommand
                {
                    get
                    {
                        var command = new SqlCeCommand();
                        command.Connection = _conn;

                        var sb = new StringBuilder();
                        sb.Append("INSERT INTO SYNCLOG ");

                        sb.Append("(");
                        sb.Append("PageNumber,Section,Title,PageDate,FileDate,ReplacementDate,PageComment,MailingNumber,MailingDate,SyncDate,Result");
                        sb.Append(") ");

                        sb.Append("VALUES ");

                        sb.Append("(");
                        // @flag is written to the Result column.
                        sb.Append("@pagenumber,@section,@title,@pagedate,@filedate,@replacementdate,@pagecomment,@mailingnumber,@mailingdate,@syncdate,@flag");
                        sb.Append(")");
                        command.CommandText = sb.ToString();

                        // @pagenumber is declared as fixed-length NChar of 4, so a padded value
                        // such as "0012" fits exactly.
                        command.Parameters.Add(new SqlCeParameter("@pagenumber", SqlDbType.NChar, 4));
                        command.Parameters.Add(new SqlCeParameter("@section", SqlDbType.NVarChar, 100));
                        command.Parameters.Add(new SqlCeParameter("@title", SqlDbType.NVarChar, 100));
                        command.Parameters.Add(new SqlCeParameter("@pagedate", SqlDbType.NVarChar, 20));
                        command.Parameters.Add(new SqlCeParameter("@filedate", SqlDbType.DateTime));
                        command.Parameters.Add(new SqlCeParameter("@replacementdate", SqlDbType.NVarChar, 20));
                        command.Parameters.Add(new SqlCeParameter("@pagecomment", SqlDbType.NVarChar, 100));
                        command.Parameters.Add(new SqlCeParameter("@mailingnumber", SqlDbType.NVarChar, 20));
                        command.Parameters.Add(new SqlCeParameter("@mailingdate", SqlDbType.DateTime));
                        command.Parameters.Add(new SqlCeParameter("@syncdate", SqlDbType.DateTime));
                        command.Parameters.Add(new SqlCeParameter("@flag", SqlDbType.Int));

                        return command;
                    }
                }

                private SqlCeCommand DatesCommand
                {
                    get
                    {
                        var command = new SqlCeCommand();
                        command.Connection = _conn;

                        var sb = new StringBuilder();
                        // Style 101 turns SyncDate into mm/dd/yyyy text, so DISTINCT keeps one row
                        // per calendar day whatever the time. There is no ORDER BY, so the query
                        // does not fix the order of the days.
                        sb.Append("SELECT DISTINCT CONVERT(nvarchar(10),SyncDate,101) as Date FROM SyncLog");
                        command.CommandText = sb.ToString();

                        return command;
                    }
                }

                private SqlCeCommand OnDateCommand
                {
                    get
                    {
                        var command = new SqlCeCommand();
                        command.Connection = _conn;

                        var sb = new StringBuilder();
                        // Matches rows by the same mm/dd/yyyy text, so @syncdate must be passed in
                        // that form, with two-digit month and day, to find any rows.
                        sb.Append("SELECT * FROM SyncLog where CONVERT(nvarchar(10),SyncDate,101)=@syncdate");
                        command.CommandText = sb.ToString();

                        command.Parameters.Add(new SqlCeParameter("@syncdate", SqlDbType.NVarChar, 10));

                        return command;
                    }
                }

                /// <summary>
                /// Shared by every command this instance builds. The engine supplies it from the
                /// Content pool.
                /// </summary>
                private SqlCeConnection _conn;
                private Engine _databaseEngine;

                /// <summary>
                /// Opens the connection only when pooling is off and, unlike the Documents methods,
                /// does not check its state. With pooling on, the connection must already be open
                /// for the insert to succeed. Any failure returns false.
                /// </summary>
                public bool Insert(SyncLogItem item)
                {
                    var command = InsertCommand;

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling)
                            command.Connection.Open();

                        command.Parameters["@pagenumber"].Value = item.PageNumber;
                        command.Parameters["@section"].Value = item.Section;
                        command.Parameters["@title"].Value = item.PageTitle;
                        command.Parameters["@pagedate"].Value = item.PageDate;
                        command.Parameters["@filedate"].Value = item.FileDate;
                        command.Parameters["@replacementdate"].Value = item.ReplacementDate;
                        command.Parameters["@pagecomment"].Value = item.PageComment;
                        command.Parameters["@mailingnumber"].Value = item.MailingNumber;
                        command.Parameters["@mailingdate"].Value = item.MailingDate;
                        command.Parameters["@syncdate"].Value = item.SyncDate;
                        // The Flag value is stored as its underlying integer.
                        command.Parameters["@flag"].Value = (int)item.Flag;

                        command.ExecuteNonQuery();

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }

                /// <summary>
                /// Turns each distinct day string back into a DateTime with the time at midnight.
                /// Any failure, including a string that cannot be parsed, returns an empty list
                /// instead of the days read so far.
                /// </summary>
                public List<DateTime> Dates()
                {
                    var command = DatesCommand;

                    try
                    {
                        if (!_databaseEngine.UseConnectionPooling)
                            command.Connection.Open();

                        // Same precondition as Insert: with pooling on, the connection must
                        // already be open, because there is no state check here.
                        var resultSet = command.ExecuteResultSet(ResultSetOptions.Updatable);

                        var retVal = new List<DateTime>();
                        while (resultSet.Read())
                        {
                            // The stored mm/dd/yyyy text is read with the invariant culture, which
                            // is month-first whatever the machine's culture.
                            var date = Convert.ToDateTime(resultSet.GetString(resultSet.GetOrdinal("Date")), System.Globalization.CultureInfo.InvariantCulture);
                            retVal.Add(date);
                        }

                        return retVal;
                    }
                    catch
                    {
                        return new List<DateTime>();
                    }
                    finally
                    {
                        // Only close connection if pooling is not being used.
                        if (!_databaseEngine.UseConnectionPooling)
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
            }

        }
    }
}
