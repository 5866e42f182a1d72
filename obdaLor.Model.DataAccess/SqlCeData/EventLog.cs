using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Text;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database
    {
        /// <summary>
        /// Returns the Event Log Data and Command Classes
        /// </summary>
        public class EventLog
        {
            /// <summary>
            /// Engine supplies the connections and the pooling flag used by every query.
            /// </summary>
            private Engine _databaseEngine;
            private Commands _commands;

            /// <summary>
            /// Event Log Constructor
            /// </summary>
            /// <param name="databaseEngine">Database Engine that provides connection via the database method GetConnection()</param>
            public EventLog(Engine databaseEngine)
            {
                _databaseEngine = databaseEngine;
                // Commands takes its Log connection once at construction and reuses that object
                // for every query.
                _commands = new Commands(_databaseEngine);
            }

            /// <summary>
            /// Insert a log event based on the provided LogEntry connection.  If using connection pooling is used, the _local connection 
            /// is created; otherwise, the connection is created for each query and removed within each query command.
            /// </summary>
            /// <param name="logEntry">Log Entry to be inserted using connection pooLogng.  The connection is created in the engine class.</param>
            /// <returns>Log Entry ID</returns>
            public Guid Insert(EventLogCollectionItem logEntry)
            {
                return _commands.Insert(logEntry);
            }

            /// <summary>
            /// Returns a Log Entry based on the provided ID.  If using connection pooling is used, the _local connection 
            /// is created; otherwise, the connection is created for each query and removed within each query command.
            /// </summary>
            /// <param name="entryID">ID of the Log Entry to return</param>
            /// <returns>Log Entry</returns>
            public EventLogCollectionItem Entry(Guid entryID)
            {
                return _commands.Entry(entryID);
            }

            /// <summary>
            /// Returns all the Log Entries.  If using connection pooling is used, the _local connection 
            /// is created; otherwise, the connection is created for each query and removed within each query command.
            /// </summary>
            /// <returns>List of Log Entries</returns>
            public List<EventLogCollectionItem> Entries()
            {
                return _commands.Entries();
            }

            /// <summary>
            /// Returns the Log Entries of a particular category.  If using connection pooling is used, the _local connection 
            /// is created; otherwise, the connection is created for each query and removed within each query command.
            /// </summary>
            /// <param name="category">Category of the Log Entries to return</param>
            /// <returns>List of Log Entries</returns>
            public List<EventLogCollectionItem> Entries(EventLogCollectionItem.EventLogCategoryID category)
            {
                return _commands.EntriesByCategory(category);
            }

            /// <summary>
            /// Returns the Log Entries of a particular date.  If using connection pooling is used, the _local connection 
            /// is created; otherwise, the connection is created for each query and removed within each query command.
            /// </summary>
            /// <param name="date">Date of the Log Entries to return</param>
            /// <returns>List of Log Entries</returns>
            public List<EventLogCollectionItem> Entries(DateTime date)
            {
                return _commands.EntriesByDate(date);
            }

            /// <summary>
            /// Oversee commands for database queries of the event log
            /// </summary>
            private class Commands
            {
                /// <summary>
                /// Connection to the log database
                /// </summary>
                private SqlCeConnection _conn;

                /// <summary>
                /// Private Reference to the Database Engine Class that generates the SQL Connections
                /// </summary>
                private Engine _databaseEngine;

                public Commands(Engine databaseEngine)
                {
                    _databaseEngine = databaseEngine;
                    // The same connection object is shared by all commands this instance builds.
                    // With pooling it stays open between calls.
                    _conn = _databaseEngine.GetConnection(Engine.ConnectionPoolType.Log);
                }

                #region Commands

                /// <summary>
                /// A new command is built on each get, so parameter values never carry over between
                /// calls.
                /// </summary>
                private SqlCeCommand InsertCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _conn;

                        //generate the sql command
                        var sqlCommand = new StringBuilder();
                        sqlCommand.Append("INSERT INTO LOG ");
                        sqlCommand.Append("(");
                        sqlCommand.Append("EntryID,Category,Description,Tag,Date");
                        sqlCommand.Append(") ");
                        sqlCommand.Append("VALUES ");
                        sqlCommand.Append("(");
                        sqlCommand.Append("@entryID,@category,@description,@tag,@date");
                        sqlCommand.Append(")");

                        cmd.CommandText = sqlCommand.ToString();

                        cmd.Parameters.Add(new SqlCeParameter("@entryID", SqlDbType.UniqueIdentifier));
                        cmd.Parameters.Add(new SqlCeParameter("@category", SqlDbType.Int));
                        // Descriptions longer than 200 characters may be rejected or cut by the
                        // provider.
                        cmd.Parameters.Add(new SqlCeParameter("@description", SqlDbType.NVarChar, 200));
                        // The tag is stored as a serialized blob; an empty array stands for "no
                        // tag".
                        cmd.Parameters.Add(new SqlCeParameter("@tag", SqlDbType.Image));
                        cmd.Parameters.Add(new SqlCeParameter("@date", SqlDbType.DateTime));

                        return cmd;
                    }
                }

                private SqlCeCommand GetEntryCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _conn;

                        var sqlCommand = new StringBuilder();
                        sqlCommand.Append("SELECT * FROM Log WHERE EntryID=@entryID");
                        cmd.CommandText = sqlCommand.ToString();

                        cmd.Parameters.Add(new SqlCeParameter("@entryID", SqlDbType.UniqueIdentifier));

                        return cmd;
                    }
                }

                private SqlCeCommand GetEntriesCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _conn;

                        var sqlCommand = new StringBuilder();
                        sqlCommand.Append("SELECT * FROM Log ORDER BY Date ASC");
                        cmd.CommandText = sqlCommand.ToString();

                        return cmd;
                    }
                }

                private SqlCeCommand GetEntriesByCategoryCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _conn;

                        var sqlCommand = new StringBuilder();
                        sqlCommand.Append("SELECT * FROM Log WHERE Category=@category ORDER BY Date ASC");
                        cmd.CommandText = sqlCommand.ToString();

                        cmd.Parameters.Add(new SqlCeParameter("@category", SqlDbType.Int));

                        return cmd;
                    }
                }

                private SqlCeCommand GetEntriesByDateCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _conn;

                        var sqlCommand = new StringBuilder();
                        // DATEDIFF in days equal to 0 matches every entry on the same calendar day
                        // as @date, whatever its time of day.
                        sqlCommand.Append("SELECT * FROM Log WHERE DATEDIFF(d,Date,@date)=0 ORDER BY Date ASC");
                        cmd.CommandText = sqlCommand.ToString();

                        cmd.Parameters.Add(new SqlCeParameter("@date", SqlDbType.DateTime));

                        return cmd;
                    }
                }

                #endregion

                #region Connection Handling

                /// <summary>
                /// Opens the command's connection when not pooling, or when the pooled connection is closed.
                /// </summary>
                private void OpenConnection(SqlCeCommand cmd)
                {
                    // Without pooling a fresh Open is always attempted. With pooling it only opens
                    // when the connection is closed, so a broken state is left alone.
                    if (!_databaseEngine.UseConnectionPooling)
                        cmd.Connection.Open();
                    else if (cmd.Connection.State == ConnectionState.Closed)
                        cmd.Connection.Open();
                }

                /// <summary>
                /// Closes the command's connection when not pooling.
                /// </summary>
                private void CloseConnection(SqlCeCommand cmd)
                {
                    // Pooled connections are kept open after the query for the next call.
                    if (!_databaseEngine.UseConnectionPooling && cmd.Connection.State == ConnectionState.Open)
                        cmd.Connection.Close();
                }

                #endregion

                #region Queries

                public Guid Insert(EventLogCollectionItem logEntry)
                {
                    SqlCeCommand cmd = InsertCommand;

                    try
                    {
                        OpenConnection(cmd);

                        // The stored date comes from the engine's server time, not from
                        // logEntry.Date.
                        DateTime serverTime = _databaseEngine.ServerTime;

                        // LogEntryList only deserializes a non-empty array, so an empty array must
                        // be written when there is no tag.
                        byte[] tagData = new byte[0];
                        if (logEntry.Tag != null)
                            tagData = Helpers.SerializeBinary(logEntry.Tag);

                        cmd.Parameters["@entryID"].Value = logEntry.EntryID;
                        // Category is passed as the enum value into an Int parameter.
                        cmd.Parameters["@category"].Value = logEntry.Category;
                        cmd.Parameters["@description"].Value = logEntry.Description;
                        cmd.Parameters["@tag"].Value = tagData;
                        cmd.Parameters["@date"].Value = serverTime;

                        cmd.ExecuteNonQuery();

                        // The caller's EntryID is returned, so the GUID is chosen on the client.
                        return logEntry.EntryID;
                    }
                    catch
                    {
                        // Guid.Empty signals failure; callers cannot tell which step failed.
                        return Guid.Empty;
                    }
                    finally
                    {
                        CloseConnection(cmd);
                    }
                }

                public EventLogCollectionItem Entry(Guid entryID)
                {
                    SqlCeCommand cmd = GetEntryCommand;

                    try
                    {
                        OpenConnection(cmd);

                        cmd.Parameters["@entryID"].Value = entryID;

                        SqlCeResultSet results = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
                        List<EventLogCollectionItem> entries = LogEntryList(results);

                        // Anything other than exactly one row, whether none or duplicates, yields
                        // a new default item. That item has a fresh GUID, not the requested one.
                        if (entries.Count == 1)
                            return entries[0];

                        return new EventLogCollectionItem();
                    }
                    catch
                    {
                        // On failure the default item is also returned, so failure and "not found"
                        // look the same.
                        return new EventLogCollectionItem();
                    }
                    finally
                    {
                        CloseConnection(cmd);
                    }
                }

                public List<EventLogCollectionItem> Entries()
                {
                    SqlCeCommand cmd = GetEntriesCommand;

                    try
                    {
                        OpenConnection(cmd);

                        SqlCeResultSet results = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
                        return LogEntryList(results);
                    }
                    catch
                    {
                        return new List<EventLogCollectionItem>();
                    }
                    finally
                    {
                        CloseConnection(cmd);
                    }
                }

                public List<EventLogCollectionItem> EntriesByCategory(EventLogCollectionItem.EventLogCategoryID category)
                {
                    SqlCeCommand cmd = GetEntriesByCategoryCommand;

                    try
                    {
                        // The value is set before opening; the order of these steps does not
                        // matter here.
                        cmd.Parameters["@category"].Value = (int)category;

                        OpenConnection(cmd);

                        SqlCeResultSet results = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
                        return LogEntryList(results);
                    }
                    catch
                    {
                        return new List<EventLogCollectionItem>();
                    }
                    finally
                    {
                        CloseConnection(cmd);
                    }
                }

                public List<EventLogCollectionItem> EntriesByDate(DateTime date)
                {
                    SqlCeCommand cmd = GetEntriesByDateCommand;

                    try
                    {
                        cmd.Parameters["@date"].Value = date;

                        OpenConnection(cmd);

                        SqlCeResultSet results = cmd.ExecuteResultSet(ResultSetOptions.Scrollable);
                        return LogEntryList(results);
                    }
                    catch
                    {
                        return new List<EventLogCollectionItem>();
                    }
                    finally
                    {
                        CloseConnection(cmd);
                    }
                }

                /// <summary>
                /// Converts the rows of a result set into log entries.
                /// </summary>
                private List<EventLogCollectionItem> LogEntryList(SqlCeResultSet results)
                {
                    var entries = new List<EventLogCollectionItem>();

                    while (results.Read())
                    {
                        // Columns are read by position, so this depends on the Log table's column
                        // order: ID, EntryID, Category, Description, Tag, Date.
                        int id = (int)results[0];
                        Guid entryID = (Guid)results[1];
                        int category = (int)results[2];
                        string description = results[3] as string;
                        byte[] tagData = results[4] as byte[];
                        DateTime date = Convert.ToDateTime(results[5]);

                        object tag = null;
                        // tagData.Length assumes the column is never NULL, which Insert upholds by
                        // writing an empty array. A NULL tag from elsewhere would throw and empty
                        // the whole list.
                        if (tagData.Length > 0)
                            tag = Helpers.DeserializeBinary(tagData);

                        var entry = new EventLogCollectionItem()
                        {
                            ID = id,
                            EntryID = entryID,
                            Category = (EventLogCollectionItem.EventLogCategoryID)category,
                            Description = description,
                            Tag = tag,
                            Date = date
                        };

                        entries.Add(entry);
                    }

                    results.Close();
                    return entries;
                }

                #endregion
            }
        }
    }
}
