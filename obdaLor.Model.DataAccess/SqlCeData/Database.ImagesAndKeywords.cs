/*
 * Stores page images and per-page keywords in a SQL Server Compact database, and exposes login,
 * event-log, document, keyword, sync-log and mailing operations on the Database class. Most of
 * those Database operations forward to the objects held in its fields. The two nested data
 * classes, DocumentImages and Keywords, each forward their public calls to a private Commands
 * class. Commands takes one connection from the Engine in its constructor and builds a fresh
 * SqlCeCommand with declared parameters on every call. Each operation opens and closes that shared
 * connection itself only when the engine has pooling off. Failures are caught and returned as
 * false or an empty byte array instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Data.SqlServerCe;
using obdaLor.Documents;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataContract;



namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database : NotificationEntity
    {
        /// <summary>
        /// Public facade over the DocumentImages table. Callers see only bool or byte-array
        /// results, and every call goes through a single Commands instance made in the constructor.
        /// </summary>
        public class DocumentImages : NotificationEntity
        {
            #region 1. DocumentImages
            /// <summary>
            /// Kept so the facade holds the same engine that its Commands instance uses for
            /// connection and pooling decisions.
            /// </summary>
            private Engine _databaseEngine;
            private Commands _commands;

            #region 1.1 ctor
            /// <summary>
            /// Creating Commands here means the ContentImages connection is fetched once, when the
            /// facade is built, and is reused by every later call.
            /// </summary>
            public DocumentImages(Engine databaseEngine)
            {
                _databaseEngine = databaseEngine;
                _commands = new Commands(_databaseEngine);
            }
            #endregion

            public bool Insert(PageItem pageItem)
            {
                return _commands.Insert(pageItem);
            }

            public bool Update(PageItem pageItem)
            {
                return _commands.Update(pageItem);
            }

            public bool DeleteAll()
            {
                return _commands.DeleteAll();
            }

            public bool DeletePage(string pageNumber)
            {
                return _commands.DeletePage(pageNumber);
            }

            public byte[] GetImageBytes(string pageNumber)
            {
                return _commands.GetImageBytes(pageNumber);
            }

            public bool SetImageBytes(byte[] dataBytes, string pageNumber)
            {
                return _commands.SetImageBytes(dataBytes, pageNumber);
            }

            #region Commands
            /// <summary>
            /// Builds and runs the SQL for DocumentImages. Every command property returns a new
            /// SqlCeCommand bound to the same _conn, so parameter values never carry over from one
            /// call to the next.
            /// </summary>
            private class Commands : NotificationEntity
            {
                /// <summary>
                /// Shared by every command this instance builds. It is opened and closed per call
                /// only when the engine does not use connection pooling.
                /// </summary>
                private SqlCeConnection _conn;
                private Engine _databaseEngine;

                #region  .  ctor
                public Commands(Engine databaseEngine)
                {
                    _databaseEngine = databaseEngine;

                    // Images use the ContentImages pool type, which keeps them apart from the
                    // Content connection that Keywords uses.
                    _conn = _databaseEngine.GetConnection(Engine.ConnectionPoolType.ContentImages);
                }
                #endregion
                #region . DB Commands

                #region InsertCommand
                /// <summary>
                /// Declares the three parameters without values; Insert fills them in by name. The
                /// page number is typed NChar with length 4, so page identifiers are expected to
                /// fit four characters.
                /// </summary>
                private SqlCeCommand InsertCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        // Build the insert commandtext
                        //
                        StringBuilder commandText = new StringBuilder();

                        commandText.Append(string.Format("INSERT INTO {0} ", "DocumentImages"));
                        commandText.Append("(");
                        commandText.Append("PageID,PageNumber,ImageData");
                        commandText.Append(") ");
                        commandText.Append("VALUES ");
                        commandText.Append("(");
                        commandText.Append("@pageid,@pagenumber,@imagedata");
                        commandText.Append(")");

                        command.CommandText = commandText.ToString();

                        command.Parameters.Add(new SqlCeParameter("@pageid", System.Data.SqlDbType.UniqueIdentifier));
                        command.Parameters.Add(new SqlCeParameter("@pagenumber", System.Data.SqlDbType.NChar, 4));
                        command.Parameters.Add(new SqlCeParameter("@imagedata", System.Data.SqlDbType.Image));

                        return command;
                    }
                }
                #endregion

                #region UpdateCommand
                private SqlCeCommand UpdateCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        // Build the update commandtext
                        //
                        StringBuilder commandText = new StringBuilder();

                        commandText.Append("UPDATE DocumentImages SET ");
                        commandText.Append("PageID=@pageid,");
                        commandText.Append("PageNumber=@pagenumber,");
                        commandText.Append("ImageData=@imagedata ");
                        commandText.Append("WHERE pagenumber=@pagenumber");

                        command.CommandText = commandText.ToString();

                        command.Parameters.Add(new SqlCeParameter("@pageid", System.Data.SqlDbType.UniqueIdentifier));
                        command.Parameters.Add(new SqlCeParameter("@pagenumber", System.Data.SqlDbType.NChar, 4));
                        command.Parameters.Add(new SqlCeParameter("@imagedata", System.Data.SqlDbType.Image));

                        return command;
                    }
                }
                #endregion

                #region GetImageBytesCommand
                /// <summary>
                /// Selects only the ImageData column for one page number. GetImageBytes reads just
                /// the first row returned.
                /// </summary>
                private SqlCeCommand GetImageBytesCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        // Build the select commandtext
                        //
                        StringBuilder commandText = new StringBuilder();

                        commandText.Append(string.Format("SELECT ImageData FROM {0} WHERE PageNumber=@pagenumber", "DocumentImages"));

                        command.CommandText = commandText.ToString();

                        command.Parameters.Add(new SqlCeParameter("@pagenumber", System.Data.SqlDbType.NChar, 4));

                        return command;
                    }
                }
                #endregion

                #region SetImageBytesCommand
                /// <summary>
                /// Unlike UpdateCommand, this changes only ImageData, so the existing PageID of the
                /// row is kept.
                /// </summary>
                private SqlCeCommand SetImageBytesCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        // Build the update commandtext
                        //
                        StringBuilder commandText = new StringBuilder();

                        commandText.Append(string.Format("UPDATE {0} SET ImageData=@databytes WHERE PageNumber=@pagenumber", "DocumentImages"));

                        command.CommandText = commandText.ToString();

                        command.Parameters.Add(new SqlCeParameter("@databytes", System.Data.SqlDbType.Image));
                        command.Parameters.Add(new SqlCeParameter("@pagenumber", System.Data.SqlDbType.NChar, 4));

                        return command;
                    }
                }
                #endregion

                #region GetDeleteAllCommand
                /// <summary>
                /// Has no WHERE clause, so it removes every row in DocumentImages.
                /// </summary>
                private SqlCeCommand GetDeleteAllCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        // Build the delete commandtext
                        //
                        StringBuilder commandText = new StringBuilder();

                        commandText.Append(string.Format("DELETE {0}", "DocumentImages"));

                        command.CommandText = commandText.ToString();

                        return command;
                    }
                }
                #endregion

                #region GetDeletePageCommand
                /// <summary>
                /// Used by DeletePage; the caller sets the page-number parameter value after
                /// getting the command.
                /// </summary>
                private SqlCeCommand GetDeletePageCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        // Build the delete commandtext
                        //
                        StringBuilder commandText = new StringBuilder();

                        commandText.Append(string.Format("DELETE {0} WHERE PageNumber=@pageNumber", "DocumentImages"));

                        command.CommandText = commandText.ToString();

                        command.Parameters.Add(new SqlCeParameter("@pagenumber", System.Data.SqlDbType.NChar, 4));

                        return command;
                    }
                }
                #endregion

                #region Public Functions

                #region Insert
                /// <summary>
                /// Fills the parameters from the PageItem, then runs the insert. With pooling off,
                /// the connection is opened here and closed in finally. With pooling on it is left
                /// alone, so if it is not already open the execute throws and the method returns
                /// false. Any exception, including a failed open, becomes false.
                /// </summary>
                public bool Insert(PageItem pageItem)
                {
                    SqlCeCommand command = this.InsertCommand;

                    try
                    {
                        command.Parameters["@pageid"].Value = pageItem.ID;
                        command.Parameters["@pagenumber"].Value = pageItem.Page;
                        command.Parameters["@imagedata"].Value = pageItem.ImageData;

                        // Pooling on means connection lifetime is managed outside this method, so
                        // it must not be opened twice here.
                        if ( ! _databaseEngine.UseConnectionPooling )
                        {
                            command.Connection.Open();
                        }
                        command.ExecuteNonQuery();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        // Checks the state before closing, because the open call itself may have
                        // been what threw.
                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
                #endregion

                #region Update
                /// <summary>
                /// Same open/execute/close pattern as Insert, with parameters set after the open;
                /// the order makes no difference to the result. True means only that no exception
                /// occurred: the affected-row count is ignored, so an update that matches no page
                /// still returns true.
                /// </summary>
                public bool Update(PageItem pageItem)
                {
                    SqlCeCommand command = this.UpdateCommand;

                    try
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {   
                            command.Connection.Open();
                        }

                        command.Parameters["@pageid"].Value = pageItem.ID;
                        command.Parameters["@pagenumber"].Value = pageItem.Page;
                        command.Parameters["@imagedata"].Value = pageItem.ImageData;

                        command.ExecuteNonQuery();

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
                #endregion

                #region GetImageBytes
                /// <summary>
                /// Returns the stored image for a page, or an empty array when no row matches or
                /// any error occurs. The inner catch turns errors into an empty result, and the
                /// outer finally still closes the connection when pooling is off.
                /// </summary>
                public byte[] GetImageBytes(string pageNumber)
                {
                    SqlCeCommand command = this.GetImageBytesCommand;

                    try
                    {
                        command.Parameters["@pagenumber"].Value = pageNumber;
                        
                        try
                        {
                            if ( !_databaseEngine.UseConnectionPooling )
                            {   
                                command.Connection.Open();
                            }

                            // A scrollable result set is requested so that HasRows can be checked
                            // before reading.
                            SqlCeResultSet resultSet = command.ExecuteResultSet(ResultSetOptions.Scrollable);
                            if (resultSet.HasRows)
                            {
                                resultSet.Read();
                                // Only the first matching row is used. A NULL ImageData cannot be
                                // cast to byte[], so that throws and the inner catch returns an
                                // empty array.
                                return (byte[])resultSet[0];
                            }
                            else
                            {
                                return new byte[0];
                            }
                        }
                        catch
                        {
                            // An empty array stands for "no data" as well as for failure.
                            // SetImageBytes relies on this when it decides between inserting and
                            // updating.
                            return new byte[0];
                        }
                    }
                    finally
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
                #endregion

                #region SetImageBytes
                /// <summary>
                /// Upsert for one page's image. It first reads the current bytes: length 0 means
                /// insert a new row, and anything else means update only ImageData. Because a read
                /// error, a NULL image and a stored empty image all come back as length 0, each of
                /// these also takes the insert path.
                /// </summary>
                public bool SetImageBytes(Byte[] dataBytes, string pageNumber)
                {
                    byte[] bytes = this.GetImageBytes(pageNumber);

                    //
                    // If no current data, do an insert
                    //
                    if (bytes.Length == 0)
                    {
                        // A new Guid becomes the PageID, since there is no existing row whose
                        // PageID could be reused.
                        return this.Insert(new PageItem()
                        {
                            ID = Guid.NewGuid(),
                            Page = pageNumber,
                            ImageData = dataBytes
                        });
                    }

                    // Reached only when a non-empty image already exists for this page number.
                    SqlCeCommand command = this.SetImageBytesCommand;

                    try
                    {
                        command.Parameters["@databytes"].Value = dataBytes;
                        command.Parameters["@pagenumber"].Value = pageNumber;

                        try
                        {
                            if ( !_databaseEngine.UseConnectionPooling )
                            {   
                                command.Connection.Open();
                            }

                            // ExecuteNonQuery returns the number of rows changed, and that count
                            // decides the result.
                            int count = command.ExecuteNonQuery();

                            // Succeeds only when exactly one row changed. For example, if two rows
                            // share page "0012", both are updated, count is 2, and the method
                            // returns false.
                            if (count == 1)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
                #endregion

                #region DeleteAll
                /// <summary>
                /// Clears the whole table. The result reflects only whether an exception occurred,
                /// not how many rows were removed.
                /// </summary>
                public bool DeleteAll()
                {
                    SqlCeCommand command = this.GetDeleteAllCommand;

                    try
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {   
                            command.Connection.Open();
                        }

                        command.ExecuteNonQuery();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
                #endregion

                #region DeletePage
                /// <summary>
                /// The parameter value is set before the try block. The result is true whenever the
                /// delete runs without an exception, even if no row had that page number.
                /// </summary>
                public bool DeletePage(string pageNumber)
                {
                    SqlCeCommand command = this.GetDeletePageCommand;

                    command.Parameters["@pagenumber"].Value = pageNumber;

                    try
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {   
                            command.Connection.Open();
                        }
                        command.ExecuteNonQuery();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
                #endregion
                #endregion
                #endregion

            }
            #endregion
            #endregion
        }

        #region Login
        /// <summary>
        /// Forwards to the login store; this class keeps no extra state for it.
        /// </summary>
        public void FlushIdleUserPings()
        {
            _logins.FlushIdleUserPings();
        }
        public void FlushAllUsers()
        {
            _logins.FlushAllUsers();
        }
        /// <summary>
        /// Records a ping for a user. After the login store's UserPing succeeds, it refreshes
        /// PingDate on the matching entry in Users and raises the login-ping event. Any exception
        /// is swallowed and reported as false.
        /// </summary>
        public bool LoginPing(string userID, string userName, string machineName)
        {
            try
            {
                // Probe object used both for the Users lookup and as the event payload; its
                // PingDate is the time this call started.
                LoginUser userCheck = new LoginUser()
                {
                    MachineName = machineName,
                    PingDate = DateTime.Now,
                    UserID = userID,
                    UserName = userName
                };

                bool result = _logins.UserPing(userID, userName, machineName);

                //
                // update the ping date in the list at the Database level 
                //
                if (result)
                {
                    // The probe is a new object, so whether it is found depends on how
                    // Users.IndexOf compares LoginUser instances.
                    int listIndex = this.Users.IndexOf(userCheck);
                    if (listIndex > -1)
                    {
                       this.Users[listIndex].PingDate = DateTime.Now;
                    }

                    // Raised whenever UserPing succeeded, even if no entry in Users matched.
                    // Handlers receive the probe, not the list entry.
                    this.RaiseOnLoginPingEvent(new LoginPingEventArg() { User = userCheck });
                }

                return result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calls the same UserPing as LoginPing. On failure it removes the matching user from
        /// Users, and it neither updates PingDate nor raises an event. Exceptions also give false,
        /// but they skip the removal.
        /// </summary>
        public bool IsLoggedIn(string userID, string userName, string machineName)
        {
            try
            {
                bool result = _logins.UserPing(userID, userName, machineName);
                if ( !result )
                {
                    LoginUser userCheck = new LoginUser()
                    {
                        UserID = userID,
                        UserName = userName,
                        MachineName = machineName
                    };
                    int listIndex = this.Users.IndexOf(userCheck);
                    if (listIndex > -1)
                    {
                        this.Users.RemoveAt(listIndex);
                    }
                }

                return result;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Event Log
        /// <summary>
        /// Guid.Empty from the log store means the insert failed. Only a real id is stamped onto
        /// the entry, which is then added to the in-memory _logItems list. The id is returned
        /// either way so the caller can test it.
        /// </summary>
        public Guid InsertEventLogEntry(EventLogCollectionItem logEntry)
        {
            Guid entryID = _log.Insert(logEntry);
            if (entryID != System.Guid.Empty)
            {
                logEntry.EntryID = entryID;
                _logItems.Add(logEntry);
            }
            return entryID;
        }

        /// <summary>
        /// Reads a single entry straight from the log store, without consulting _logItems.
        /// </summary>
        public EventLogCollectionItem EventLogEntry(Guid entryID)
        {
            return _log.Entry(entryID);
        }

        /// <summary>
        /// Replaces the contents of _logItems with every entry from the log store. The list is
        /// cleared first, so earlier entries never survive a reload.
        /// </summary>
        public void LoadEventLog()
        {
            _logItems.Clear();
            List<EventLogCollectionItem> logItems = _log.Entries();
            foreach (EventLogCollectionItem logItem in logItems)
            {
                _logItems.Add(logItem);
            }
        }
        /// <summary>
        /// Same clear-and-refill as the parameterless overload, but only with entries returned for
        /// the given category.
        /// </summary>
        public void LoadEventLog(EventLogCollectionItem.EventLogCategoryID category)
        {
            _logItems.Clear();
            List<EventLogCollectionItem> logItems = _log.Entries(category);
            foreach (EventLogCollectionItem logItem in logItems)
            {
                _logItems.Add(logItem);
            }
        }
        /// <summary>
        /// Same clear-and-refill, limited to entries the log store returns for the given date.
        /// </summary>
        public void LoadEventLog(DateTime date)
        {
            _logItems.Clear();
            List<EventLogCollectionItem> logItems = _log.Entries(date);
            foreach (EventLogCollectionItem logItem in logItems)
            {
                _logItems.Add(logItem);
            }
        }

        #endregion

        #region Documents
        /// <summary>
        /// Returns an empty list instead of failing when no page store has been set.
        /// </summary>
        public List<Documents.DocumentItem> Pages()
        {
            if (_pages == null)
            {
                return new List<Documents.DocumentItem>();
            }
            else
            {
                return _pages.Pages();
            }
        }

        /// <summary>
        /// Forwards straight to the page store; unlike Pages, there is no null check on _pages.
        /// </summary>
        public Dictionary<string, byte[]> PagesDocData()
        {
            return _pages.PagesDocData();
        }
        /// <summary>
        /// Returns an empty list when _pages is null, otherwise the page store's answer.
        /// </summary>
        public List<string> EmptyPagesDocData()
        {
            if (_pages == null)
            {
                return new List<string>();
            }
            else
            {
                return _pages.EmptyPagesDocData();
            }
        }
        #endregion

        #region Keywords
        /// <summary>
        /// Forwards to Keywords.Find, which ends up in the Commands overload that takes a
        /// cancellation token.
        /// </summary>
        public ExObservableCollection<KeywordSearchResult> Find(string keywordPhrase)
        {
            return _keywords.Find(keywordPhrase);
        }
        public ExObservableCollection<KeywordSearchResult> Find(string keywordPhrase, CancellationToken cancellationToken)
        {
            return _keywords.Find(keywordPhrase, cancellationToken);
        }
        /// <summary>
        /// Keywords.FindOnPage swaps the arguments back to page first before calling Commands, so
        /// the order flips twice along the path.
        /// </summary>
        public List<string> FindOnPage(string pageNumber, string keywordPhrase)
        {
            // Keywords.FindOnPage takes the phrase first.
            return _keywords.FindOnPage(keywordPhrase, pageNumber);
        }
        #endregion

        #region Sync Log
        /// <summary>
        /// Passes the item to the sync-log store and returns its success flag unchanged.
        /// </summary>
        public bool InsertSyncLogItem(SyncLog.SyncLogItem item)
        {
            return (_syncLog.Insert(item));
        }

        public List<DateTime> SyncLogDates()
        {
            return _syncLog.Dates();
        }

        #endregion


        #region Mailing
        /// <summary>
        /// Returns current mailing items first, followed by archived ones. The list returned by
        /// _pages is extended in place and handed back.
        /// </summary>
        public List<MailingItem> MailingItems(string mailingNumber)
        {
            List<MailingItem> mailingItems = _pages.MailingItems(mailingNumber);
            List<MailingItem> mailingItemsArchive = _archive.MailingItems(mailingNumber);
            mailingItems.AddRange(mailingItemsArchive);
            return mailingItems;
        }
        #endregion
        #region EventLogCollection
        /// <summary>
        /// Names an observable collection of event-log entries and adds no behaviour of its own.
        /// </summary>
        public class EventLogCollection : ExObservableCollection<EventLogCollectionItem>
        {
            public EventLogCollection()
            {
            }
        }
        #endregion

        #region Keyword
        public partial class Keywords
        {
            #region 1. Private Attributes
            /// <summary>
            /// Engine and command builder for the Keywords table, set once in the constructor.
            /// </summary>
            private Engine _databaseEngine;
            private Commands _commands;
            #endregion

            #region 2. ctor
            /// <summary>
            /// Builds Commands at once, so the Content connection is taken when this object is
            /// created.
            /// </summary>
            public Keywords(Engine databaseEngine)
            {
                _databaseEngine = databaseEngine;
                _commands = new Commands(databaseEngine);
            }
            #endregion

            #region Public Functions

            #region Insert
            /// <summary>
            /// Adds one keyword row for a page. Nothing here stops the same keyword being stored
            /// twice for a page.
            /// </summary>
            public bool Insert(string pageNumber, string keyword)
            {
                return _commands.Insert(pageNumber, keyword);
            }
            #endregion

            #region Delete
            /// <summary>
            /// Removes every keyword row for the given page number.
            /// </summary>
            public bool Delete(string pageNumber)
            {
                return _commands.Delete(pageNumber);
            }
            #endregion

            #region Delete
            /// <summary>
            /// Removes every keyword row for every page.
            /// </summary>
            public bool DeleteAll()
            {
                return _commands.DeleteAll();
            }
            #endregion

            #region Find
            /// <summary>
            /// Substring search across all pages; see Commands.Find for how the phrase is handled.
            /// </summary>
            public ExObservableCollection<KeywordSearchResult> Find(string keywordPhrase)
            {
                return _commands.Find(keywordPhrase);
            }

            public ExObservableCollection<KeywordSearchResult> Find(string keywordPhrase, CancellationToken cancellationToken)
            {
                return _commands.Find(keywordPhrase, cancellationToken);
            }

            #endregion

            #region FindOnPage
            /// <summary>
            /// Takes the phrase first but passes the page number first to Commands.FindOnPage.
            /// </summary>
            public List<string> FindOnPage(string keywordPhrase, string pageNumber)
            {
                return _commands.FindOnPage(pageNumber, keywordPhrase);
            }
            #endregion
            #endregion


            #region Commands
            private partial class Commands
            {
                #region 1. Private Attributes
                /// <summary>
                /// Connection shared by every keyword command this instance builds, taken from the
                /// Content pool.
                /// </summary>
                private SqlCeConnection _conn;
                private Engine _databaseEngine;
                #endregion

                #region 2. ctor
                public Commands(Engine databaseEngine)
                {
                    _databaseEngine = databaseEngine;

                    _conn = _databaseEngine.GetConnection(Engine.ConnectionPoolType.Content);
                }
                #endregion

                #region 4. Private Properties

                #region InsertCommand Property
                /// <summary>
                /// Keywords are NVarChar with length 100 and page numbers NChar with length 4,
                /// matching the image commands.
                /// </summary>
                private SqlCeCommand InsertCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder commandText = new StringBuilder();
                        commandText.Append("INSERT INTO KEYWORDS ");
                        commandText.Append("(");
                        commandText.Append("PageNumber,Keyword");
                        commandText.Append(") ");
                        commandText.Append("VALUES ");
                        commandText.Append("(");
                        commandText.Append("@pagenumber,@keyword");
                        commandText.Append(")");

                        command.CommandText = commandText.ToString();

                        command.Parameters.Add(new SqlCeParameter("@pagenumber", System.Data.SqlDbType.NChar, 4));
                        command.Parameters.Add(new SqlCeParameter("@keyword", System.Data.SqlDbType.NVarChar, 100));

                        return command;
                    }

                }
                #endregion

                #region DeleteCommand Property
                /// <summary>
                /// Deletes by page number only, so every keyword row for that page goes at once.
                /// </summary>
                private SqlCeCommand DeleteCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder commandText = new StringBuilder();
                        commandText.Append("DELETE Keywords WHERE PageNumber=@pagenumber");

                        command.CommandText = commandText.ToString();

                        command.Parameters.Add(new SqlCeParameter("@pagenumber", System.Data.SqlDbType.NChar, 4));

                        return command;
                    }

                }
                #endregion

                #region DeleteAllCommand Property
                /// <summary>
                /// Has no WHERE clause, so it empties the Keywords table.
                /// </summary>
                private SqlCeCommand DeleteAllCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        StringBuilder commandText = new StringBuilder();
                        commandText.Append("DELETE Keywords");

                        command.CommandText = commandText.ToString();

                        return command;
                    }

                }
                #endregion

                #region FindAllCommand
                /// <summary>
                /// Joins each keyword row to its document's section and title, with no filter
                /// applied.
                /// </summary>
                private SqlCeCommand FindAllCommand
                {
                    get
                    {
                        SqlCeCommand command = new SqlCeCommand();
                        command.Connection = _conn;

                        // Build the command for the search keywords only
                        //
                        StringBuilder commandText = new StringBuilder();
                        commandText.Append("SELECT documents.section,documents.title,keywords.* FROM Keywords INNER JOIN documents on Keywords.PageNumber=Documents.PageNumber ");

                        command.CommandText = commandText.ToString();

                        command.Parameters.Add(new SqlCeParameter("@keyword", System.Data.SqlDbType.NVarChar, 100));

                        return command;
                    }
                }
                #endregion

                #region FindCommand at document level
                /// <summary>
                /// Counts matching keyword rows per page and sorts pages by that count, highest
                /// first. Both sides are upper-cased and the word is wrapped in %, so the match is
                /// a case-insensitive substring. For "pump" the value is "%PUMP%", which matches
                /// "Sump Pump" and "PUMPING"; a page with three such rows gets Hits 3.
                /// </summary>
                private SqlCeCommand FindDocumentLevelCommand(string keyword)
                {
                    SqlCeCommand command = new SqlCeCommand();
                    command.Connection = _conn;

                    // Build the command for the search keywords only
                    //
                    StringBuilder commandText = new StringBuilder();
                    commandText.Append("SELECT Documents.Section, Documents.Title,Keywords.PageNumber, COUNT(*) AS Hits FROM Keywords ");
                    commandText.Append("INNER JOIN Documents ON Keywords.PageNumber=Documents.PageNumber ");
                    commandText.Append("WHERE (UPPER(Keywords.Keyword) LIKE @keyword)");
                    commandText.Append(" ");
                    commandText.Append("GROUP BY Keywords.PageNumber, Documents.Title, Documents.Section ORDER BY Hits DESC");

                    command.CommandText = commandText.ToString();

                    // The value is bound as a parameter, so the keyword is never spliced into the
                    // SQL text.
                    command.Parameters.AddWithValue("@keyword", "%" + keyword.ToUpper() + "%");

                    return command;
                }
                #endregion

                #region FindCommand at page level
                /// <summary>
                /// Like the document-level search but without grouping, so it returns one row for
                /// each matching keyword.
                /// </summary>
                private SqlCeCommand FindPageLevelCommand(string keyword)
                {
                    SqlCeCommand command = new SqlCeCommand();
                    command.Connection = _conn;

                    // Build the command for the search keywords only
                    //
                    StringBuilder commandText = new StringBuilder();
                    commandText.Append("SELECT Documents.Section, Documents.Title,Keywords.PageNumber,Keywords.Keyword FROM Keywords ");
                    commandText.Append("INNER JOIN Documents ON Keywords.PageNumber=Documents.PageNumber ");
                    commandText.Append("WHERE (UPPER(Keywords.Keyword) LIKE @keyword)");

                    command.CommandText = commandText.ToString();

                    command.Parameters.AddWithValue("@keyword", "%" + keyword.ToUpper() + "%");

                    return command;
                }
                #endregion

                #region FindCommand 
                /// <summary>
                /// DISTINCT collapses several matching keywords on one page into a single row per
                /// page.
                /// </summary>
                private SqlCeCommand FindCommand(string keyword)
                {
                    SqlCeCommand command = new SqlCeCommand();
                    command.Connection = _conn;

                    // Build the command for the search keywords only
                    //
                    StringBuilder commandText = new StringBuilder();
                    commandText.Append("SELECT DISTINCT Keywords.PageNumber,Documents.Title,Documents.Section FROM Keywords ");
                    commandText.Append("INNER JOIN Documents ON Keywords.PageNumber=Documents.PageNumber ");
                    commandText.Append("WHERE (UPPER(Keywords.Keyword) LIKE @keyword)");

                    command.CommandText = commandText.ToString();

                    command.Parameters.AddWithValue("@keyword", "%" + keyword.ToUpper() + "%");

                    return command;
                }
                #endregion

                #region FindCommand at document level
                private SqlCeCommand FindPhraseInKeywordCommand(string keywordPhrase)
                {
                    SqlCeCommand command = new SqlCeCommand();
                    command.Connection = _conn;

                    // Build the command for the search keywords only
                    //
                    StringBuilder commandText = new StringBuilder();
                    commandText.Append("SELECT Documents.Section, Documents.Title, Keywords.PageNumber, COUNT(*) AS Hits FROM Keywords ");
                    commandText.Append("INNER JOIN Documents ON Keywords.PageNumber=Documents.PageNumber ");
                    commandText.Append("WHERE ");
                    // Two spaces in a row yield an empty word. Its pattern "%%" matches any
                    // non-null keyword, so that condition filters nothing.
                    string[] keywords = keywordPhrase.Split(' '); ;
                    for (int ctr = 0; ctr <= keywords.Length - 1; ctr++)
                    {
                        string keyword = keywords[ctr];
                        if (ctr > 0)
                            commandText.Append(" AND ");
                        commandText.Append("(UPPER(Keywords.Keyword) LIKE @keyword" + ctr + ")");
                        command.Parameters.AddWithValue("@keyword" + ctr, "%" + keyword.ToUpper() + "%");
                    }
                    commandText.Append(" ");
                    commandText.Append("GROUP BY Keywords.PageNumber,Documents.Title,Documents.Section");

                    command.CommandText = commandText.ToString();

                    return command;
                }
                #endregion

                #region FindOnPageCommand
                /// <summary>
                /// Returns the keywords on one page that contain every space-separated word of the
                /// phrase, using the same upper-cased %word% test as the phrase search.
                /// </summary>
                private SqlCeCommand FindOnPageCommand(string keywordPhrase)
                {
                    SqlCeCommand command = new SqlCeCommand();
                    command.Connection = _conn;

                    // Build the command for the search keywords only
                    //
                    StringBuilder commandText = new StringBuilder();
                    commandText.Append("SELECT Keyword FROM Keywords ");
                    commandText.Append("WHERE PageNumber=@pagenumber");
                    int keywordIndex = 0;
                    foreach (string keyword in keywordPhrase.Split(' '))
                    {
                        commandText.Append(" AND (UPPER(Keywords.Keyword) LIKE @keyword" + keywordIndex + ")");
                        command.Parameters.AddWithValue("@keyword" + keywordIndex, "%" + keyword.ToUpper() + "%");
                        keywordIndex++;
                    }
                    command.CommandText = commandText.ToString();

                    // Added after the loop with no value set; the caller must fill @pagenumber
                    // before the command runs.
                    command.Parameters.Add(new SqlCeParameter("@pagenumber", System.Data.SqlDbType.NChar, 4));

                    return command;
                }
                #endregion
                #endregion

                #region 5. Public Functions

                #region Insert
                /// <summary>
                /// Same pattern as the image commands: set the values, open only when pooling is
                /// off, run, return false on any exception, and close in finally.
                /// </summary>
                public bool Insert(string pageNumber, string keyword)
                {
                    SqlCeCommand command = this.InsertCommand;

                    try
                    {
                        command.Parameters["@pagenumber"].Value = pageNumber;
                        command.Parameters["@keyword"].Value = keyword;

                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            command.Connection.Open();
                        }
                        command.ExecuteNonQuery();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
                #endregion

                #region Delete
                /// <summary>
                /// True whenever no exception occurs, even if the page had no keywords to delete.
                /// </summary>
                public bool Delete(string pageNumber)
                {
                    SqlCeCommand command = this.DeleteCommand;

                    try
                    {
                        command.Parameters["@pagenumber"].Value = pageNumber;

                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            command.Connection.Open();
                        }
                        command.ExecuteNonQuery();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
                #endregion

                #region Delete
                /// <summary>
                /// Clears the table with the same open/execute/close handling as Delete.
                /// </summary>
                public bool DeleteAll()
                {
                    SqlCeCommand command = this.DeleteAllCommand;

                    try
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            command.Connection.Open();
                        }
                        command.ExecuteNonQuery();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                    finally
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                        {
                            if (command.Connection.State == System.Data.ConnectionState.Open)
                                command.Connection.Close();
                        }
                    }
                }
                #endregion

                #region Find
                /// <summary>
                /// Passes default(CancellationToken), which can never be cancelled, so this
                /// overload always runs to completion.
                /// </summary>
                public ExObservableCollection<KeywordSearchResult> Find(string keywordPhrase)
                {
                    return Find(keywordPhrase, default(System.Threading.CancellationToken));
                }

                #endregion
                #endregion
            }
            #endregion
        }
        #endregion
    }
}
