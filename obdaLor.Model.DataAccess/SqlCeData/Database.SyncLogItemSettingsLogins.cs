/*
 * Loads one day's sync log rows into SyncLogItem objects, saves and loads application settings as
 * serialized binary values keyed by an integer property, and tracks which users are logged in on
 * which machines in a Users table. Each database method gets its connection from the engine, and
 * opens and closes it itself only when connection pooling is off. SyncLogItem raises change
 * notifications for the fields that change during an update, and sorts and matches items by
 * zero-padded page number. Logins runs its operations under a lock on the instance, deletes rows
 * whose last ping is too old before counting users, and raises login and logout events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using obdaLor.Documents;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using System.ComponentModel;

using System.Data;
using System.Data.SqlServerCe;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    /// <summary>
    /// <para>This class contains method used to interact with the database.</para>
    /// </summary>   
    public partial class Database : NotificationEntity
    {
        public partial class SyncLog
        {
            private partial class Commands
            {
                /// <summary>
                /// Builds one SyncLogItem per row whose sync date matches the given day. The result
                /// is never null: a failure anywhere returns an empty list, so callers cannot tell
                /// an error apart from a day with no rows.
                /// </summary>
                public List<SyncLogItem> OnDate( DateTime date )
                {
                    // The command object is reused and only its parameter value changes, so the
                    // parameter must already exist under the name @syncdate.
                    SqlCeCommand cmd = OnDateCommand;
                    // The time of day is dropped and the date is passed as
                    // month/day/four-digit-year text. In a .NET custom format the "/" becomes the
                    // current culture's date separator.
                    cmd.Parameters["@syncdate"].Value = date.Date.ToString( "MM/dd/yyyy" );
                    SqlCeResultSet rs;
                    try
                    {
                        // With pooling on, the engine's connection is assumed to be open already,
                        // so it is opened here only for the non-pooled case; the finally block
                        // mirrors this check.
                        if ( !_databaseEngine.UseConnectionPooling )
                            cmd.Connection.Open();
                        rs = cmd.ExecuteResultSet( ResultSetOptions.Scrollable );

                        List<SyncLogItem> syncItems = new List<SyncLogItem>();
                        // GetOrdinal looks up each column by name for every row. Renaming a column
                        // in the query makes that lookup throw, and the catch below then turns the
                        // whole call into an empty list.
                        while ( rs.Read() )
                        {
                            // Result is read as an integer and cast straight to SyncLogItemFlag
                            // with no range check, so a stored number outside the enum stays as a
                            // raw value. A NULL in any of the string columns makes GetString
                            // throw, which also empties the whole result.
                            SyncLogItem item = new SyncLogItem()
                            {
                                FileDate = rs.GetDateTime( rs.GetOrdinal( "FileDate" ) ),
                                Flag = (SyncLogItem.SyncLogItemFlag)rs.GetInt32( rs.GetOrdinal( "Result" ) ),
                                MailingDate = rs.GetDateTime( rs.GetOrdinal( "MailingDate" ) ),
                                MailingNumber = rs.GetString( rs.GetOrdinal( "MailingNumber" ) ),
                                PageComment = rs.GetString( rs.GetOrdinal( "PageComment" ) ),
                                PageDate = rs.GetString( rs.GetOrdinal( "PageDate" ) ),
                                PageNumber = rs.GetString( rs.GetOrdinal( "PageNumber" ) ),
                                PageTitle = rs.GetString( rs.GetOrdinal( "Title" ) ),
                                ReplacementDate = rs.GetString( rs.GetOrdinal( "ReplacementDate" ) ),
                                Section = rs.GetString( rs.GetOrdinal( "Section" ) ),
                                SyncDate = rs.GetDateTime( rs.GetOrdinal( "SyncDate" ) ),
                            };
                            syncItems.Add( item );
                        }
                        return syncItems;
                    }
                    catch
                    {
                        // Swallows every exception, including bad column names, NULL values and
                        // connection errors.
                        return new List<SyncLogItem>();
                    }
                    finally
                    {
                        // Closes only what this method opened: pooled connections are left open
                        // for reuse. Non-pooled connections are closed only if they actually
                        // reached the Open state.
                        if ( !_databaseEngine.UseConnectionPooling && cmd.Connection.State == ConnectionState.Open )
                            cmd.Connection.Close();
                    }
                }
            }

            #region Log Item
            /// <summary>
            /// One entry in the sync log. It is both a row read back by OnDate and a working record
            /// during a sync, where Flag, UpdateResult and UpdateException change and notify bound
            /// listeners. Sorting and equality use only PageNumber.
            /// </summary>
            public class SyncLogItem : NotificationEntity, IDisposable, IComparable<SyncLogItem>, IEquatable<SyncLogItem>
            {
                public Guid ID { get; set; }
                private string _pageNumber;
                /// <summary>
                /// The setter normalizes values, so " 12a " is stored as "12A". Assigning null
                /// throws, because Trim is called on the value.
                /// </summary>
                public string PageNumber
                {
                    get
                    {
                        return _pageNumber;
                    }
                    set
                    {
                        _pageNumber = value.Trim().ToUpper();
                    }
                }
                public string Section { get; set; }
                public string PageTitle { get; set; }
                public string PageDate { get; set; }
                /// <summary>
                /// <para>Deprecated!!! Replaced by the FileDate</para>
                /// </summary>
                public string EffectiveDate { get; set; }
                public DateTime FileDate { get; set; }
                public string ReplacementDate { get; set; }
                public string PageComment { get; set; }
                public string MailingNumber { get; set; }
                public DateTime MailingDate { get; set; }
                public DateTime SyncDate { get; set; }
                private SyncLogItemFlag _flag;
                /// <summary>
                /// Notifies only on a real change, so setting the same flag twice raises
                /// PropertyChanged once.
                /// </summary>
                public SyncLogItemFlag Flag
                {
                    get
                    {
                        return _flag;
                    }
                    set
                    {
                        if ( _flag != value )
                        {
                            _flag = value;
                            RaisePropertyChanged( "Flag" );
                        }
                    }
                }
                public SyncLogItemSource Source { get; set; }

                private SyncLogItemUpdateResult _updateResult;
                public SyncLogItemUpdateResult UpdateResult
                {
                    get
                    {
                        return _updateResult;
                    }
                    set
                    {
                        if ( _updateResult != value )
                        {
                            _updateResult = value;
                            RaisePropertyChanged( "UpdateResult" );
                        }
                    }
                }

                private Exception _updateException;
                /// <summary>
                /// Setting a different exception also sets UpdateExceptionDescription to its
                /// Message, or to an empty string when cleared to null. Because of this, two
                /// notifications are raised for one assignment.
                /// </summary>
                public Exception UpdateException
                {
                    get
                    {
                        return _updateException;
                    }
                    set
                    {
                        // This is a reference comparison. Assigning a different exception object
                        // with the same message still counts as a change.
                        if ( _updateException != value )
                        {
                            _updateException = value;
                            RaisePropertyChanged( "UpdateException" );

                            if ( value == null )
                                UpdateExceptionDescription = "";
                            else
                                UpdateExceptionDescription = value.Message;
                        }
                    }
                }

                private string _updateExceptionDescription;
                public string UpdateExceptionDescription
                {
                    get
                    {
                        return _updateExceptionDescription;
                    }
                    set
                    {
                        if ( _updateExceptionDescription != value )
                        {
                            _updateExceptionDescription = value;
                            RaisePropertyChanged( "UpdateExceptionDescription" );
                        }
                    }
                }


                public PageItem PageItem { get; set; }

                /// <summary>
                /// SyncDate defaults to the local time of construction. OnDate overwrites it with
                /// the stored value.
                /// </summary>
                public SyncLogItem()
                {
                    SyncDate = DateTime.Now;
                    // The backing fields already hold the zero values, so these assignments raise
                    // no notifications. UpdateException = null leaves UpdateExceptionDescription
                    // null rather than "", because the setter's change check skips the whole
                    // block.
                    Flag = SyncLogItemFlag.Empty;
                    Source = SyncLogItemSource.Empty;
                    UpdateResult = SyncLogItemUpdateResult.Empty;
                    UpdateException = null;
                    ID = Guid.Empty;
                }

                /// <summary>
                /// Orders items by page number padded on the left with zeros to four characters, so
                /// "7" becomes "0007" and sorts before "12" ("0012"). Numbers longer than four
                /// characters are not padded and compare as plain text. A null other item or an
                /// unset PageNumber throws.
                /// </summary>
                public int CompareTo( SyncLogItem other )
                {
                    string compareToPageNumber = PageNumber.PadLeft( 4, '0' );
                    string otherPageNumber = other.PageNumber.PadLeft( 4, '0' );
                    // String.Compare with no options is culture-sensitive, so letters in page
                    // numbers sort by the current culture's rules.
                    return String.Compare( compareToPageNumber, otherPageNumber );
                }
                /// <summary>
                /// Two items are equal when their padded, upper-cased page numbers match; every
                /// other field, including ID and dates, is ignored. For example, "7" and "0007" are
                /// equal.
                /// </summary>
                public bool Equals( SyncLogItem other )
                {
                    // ToUpper repeats what the PageNumber setter already did, so it only matters
                    // if _pageNumber could hold lower-case text. A null PageNumber on either side
                    // throws.
                    string compareToPageNumber = PageNumber.PadLeft( 4, '0' ).ToUpper();
                    string otherPageNumber = other.PageNumber.PadLeft( 4, '0' ).ToUpper();
                    if ( compareToPageNumber != otherPageNumber )
                        return false;

                    return true;
                }
                #region IDisposable Members

                public void Dispose()
                {
                    // Dispose of the managed and unmanaged resources used.
                    Dispose( true );

                    // Tell the garbage collection routines that the object has already been
                    // disposed.
                    GC.SuppressFinalize( this );
                }

                /// <summary>
                /// Owned only so that Dispose has a disposable member to release alongside
                /// PageItem.
                /// </summary>
                private Component component = new Component();
                private bool disposed = false;

                /// <summary>
                /// The disposed flag makes repeated calls do nothing. PageItem and the component
                /// are released only on the disposing path, that is, when called from Dispose()
                /// rather than from a finalizer.
                /// </summary>
                protected virtual void Dispose( bool disposing )
                {
                    if ( !disposed )
                    {
                        if ( disposing )
                        {
                            // PageItem is optional, so it is disposed only if one was attached.
                            if ( PageItem != null )
                                PageItem.Dispose();
                            component.Dispose();
                        }

                        disposed = true;
                    }
                }
                #endregion
                /// <summary>
                /// OnDate converts these values from the integer Result column. Renumbering them
                /// would change how rows already stored are read back.
                /// </summary>
                public enum SyncLogItemFlag
                {
                    Empty = 0,
                    NewPage = 1,
                    DeletedPage = 2,
                    Debugging = 3,
                    MailingDateNotEqual = 4,
                    FileDateNotEqual = 5,
                    PageVersionNotEqual = 6,
                    PageCurrent = 7,
                    PageIDEmpty = 8,
                    PageIDNotEqual = 9,
                    Error = 10,
                    RefreshPageImageData = 11,
                    RefreshPageData = 12,
                    EffectiveDateNotEqual = 13,
                }
                public enum SyncLogItemSource
                {
                    Empty = 0,
                    Current = 1,
                    Archive = 2,
                    Checklist = 3,
                }
                /// <summary>
                /// Like the flag values, these are plain integers. Their names are used as they
                /// stand.
                /// </summary>
                public enum SyncLogItemUpdateResult
                {
                    Empty = 0,
                    Success = 1,
                    Failed = 2,
                    WebRetrySuccess = 3,
                    WebRetryFailied = 4,
                }
            }
            #endregion
        }
        #region Set Properties
        /* Resident database variables */
        public class SystemSettings : NotificationEntity
        {
            /// <summary>
            /// Used to serialize SaveSystemSetting and RestoreSystemSetting on this instance, so a
            /// save and a restore never overlap on the same connection.
            /// </summary>
            private object _criticalSectionLock = new object();
            private Engine _databaseEngine;

            public SystemSettings( Engine databaseEngine )
            {
                _databaseEngine = databaseEngine;
            }
            /// <summary>
            /// Upserts one setting. It counts the rows with the property's integer key, inserts
            /// when there are none and updates otherwise, all in one ReadCommitted transaction. It
            /// returns true after commit and notifies listeners under the setting's enum name, and
            /// returns false when there is no engine or when any step fails.
            /// </summary>
            public bool SaveSystemSetting( Setting settingProperty, object settingValue )
            {
                lock ( _criticalSectionLock )
                {
                    if ( _databaseEngine == null )
                        return false;

                    // Settings use the System connection pool, kept apart from the Users pool that
                    // Logins uses.
                    SqlCeConnection conn = _databaseEngine.GetConnection( Engine.ConnectionPoolType.System );
                    SqlCeTransaction tx = null;
                    SqlCeResultSet rs = null;
                    try
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                            conn.Open();
                        tx = conn.BeginTransaction( IsolationLevel.ReadCommitted );
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = conn;
                        cmd.Transaction = tx;

                        // The key is the enum's integer value, so Setting.Language is stored as 3.
                        // Renumbering the enum would orphan rows already stored.
                        string cmdStr = "SELECT COUNT(Property) FROM System WHERE Property=@property";

                        cmd.CommandText = cmdStr;
                        cmd.Parameters.Add( new SqlCeParameter( "@property", SqlDbType.Int ) );
                        cmd.Parameters["@property"].Value = (int)settingProperty;

                        rs = cmd.ExecuteResultSet( ResultSetOptions.None );
                        rs.Read();
                        // COUNT always returns one row, so Read is expected to succeed. The first
                        // column holds the count as an Int32.
                        Int32 rowCount = (Int32)rs[0];
                        // Zero rows means an INSERT. Any positive count, including more than one,
                        // takes the UPDATE path, which rewrites every row with that key.
                        if ( rowCount == 0 )
                        {
                            cmdStr = "INSERT INTO system ";
                            cmdStr += "(";
                            cmdStr += "Property,Value";
                            cmdStr += ") ";
                            cmdStr += "VALUES ";
                            cmdStr += "(";
                            cmdStr += "@property,@value";
                            cmdStr += ") ";

                            cmd.CommandText = cmdStr;
                            // Clearing and re-adding the parameters keeps the order and names in
                            // step with the new statement's placeholders.
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add( new SqlCeParameter( "@property", SqlDbType.Int ) );
                            cmd.Parameters["@property"].Value = (int)settingProperty;
                            cmd.Parameters.Add( new SqlCeParameter( "@value", SqlDbType.Image ) );
                            // The value is stored as a binary blob in an Image column, so any
                            // object that Helpers.SerializeBinary accepts can be saved. The same
                            // helper pair must be used to read it back.
                            cmd.Parameters["@value"].Value = Helpers.SerializeBinary( settingValue );
                            cmd.ExecuteNonQuery();

                            // The reader from the count query is closed before commit, so the
                            // transaction does not end with an open result set on it.
                            rs.Close();
                            tx.Commit( CommitMode.Immediate );

                            // Listeners receive the enum member's name, for example "Language" for
                            // Setting.Language, not a property name of this class.
                            RaisePropertyChanged( settingProperty.ToString() );
                            return true;
                        }

                        // Reached only when at least one row already exists for this key.
                        cmdStr = "UPDATE System SET ";
                        cmdStr += "Value=@value where Property=@property";

                        cmd.CommandText = cmdStr;
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add( new SqlCeParameter( "@property", SqlDbType.Int ) );
                        cmd.Parameters["@property"].Value = (int)settingProperty;
                        cmd.Parameters.Add( new SqlCeParameter( "@value", SqlDbType.Image ) );
                        cmd.Parameters["@value"].Value = Helpers.SerializeBinary( settingValue );
                        cmd.ExecuteNonQuery();

                        rs.Close();
                        tx.Commit( CommitMode.Immediate );

                        RaisePropertyChanged( settingProperty.ToString() );
                        return true;
                    }
                    catch ( Exception ex )
                    {
                        // The message is built but not used; the method only reports failure
                        // through the false return value, after closing the result set and
                        // rolling back, so a pooled connection keeps no open transaction.
                        String errMesg = String.Format( "Could not save \"{1}\" setting value into \"{0}\" system database property. " + ex.Message, settingProperty, settingValue );
                        if ( rs != null ) rs.Close();
                        try { if ( tx != null ) tx.Rollback(); } catch { }
                        return false;
                    }
                    finally
                    {
                        // Closes only non-pooled connections, after commit or rollback has already
                        // run.
                        if ( !_databaseEngine.UseConnectionPooling && conn.State == ConnectionState.Open )
                            conn.Close();
                    }
                }
            }
            /// <summary>
            /// Reads and deserializes the stored value for one setting. Null comes back when there
            /// is no engine, no row for the key, or any read or deserialization error, so callers
            /// cannot tell a missing setting from a failed read.
            /// </summary>
            public object RestoreSystemSetting( Setting settingProperty )
            {
                lock ( _criticalSectionLock )
                {
                    if ( _databaseEngine == null )
                        return null;

                    SqlCeConnection conn = _databaseEngine.GetConnection( Engine.ConnectionPoolType.System );
                    try
                    {
                        if ( !_databaseEngine.UseConnectionPooling )
                            conn.Open();

                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = conn;

                        string cmdStr = "SELECT value FROM System WHERE Property=@property";

                        cmd.CommandText = cmdStr;
                        cmd.Parameters.Add( new SqlCeParameter( "@property", SqlDbType.Int ) );
                        cmd.Parameters["@property"].Value = (int)settingProperty;
                        SqlCeResultSet rs = cmd.ExecuteResultSet( ResultSetOptions.Scrollable );
                        try
                        {
                            // When no row exists, Read returns false and rs[0] then throws. The
                            // empty catch turns that into the null return below.
                            rs.Read();
                            byte[] val = (byte[])rs[0];
                            object obj = Helpers.DeserializeBinary( val );
                            rs.Close();
                            return obj;
                        }
                        catch { }
                        return null;
                    }
                    catch ( Exception ex )
                    {
                        // The message is built but never surfaced; the method reports failure only
                        // by returning null.
                        String errMesg = String.Format( "Could not restore \"{0}\" property from system database. " + ex.Message, settingProperty );
                        return null;
                    }
                    finally
                    {
                        if ( !_databaseEngine.UseConnectionPooling && conn.State == ConnectionState.Open )
                            conn.Close();
                    }
                }
            }
            /// <summary>
            /// These integers are the Property keys in the System table, so their values must stay
            /// fixed once settings have been saved.
            /// </summary>
            public enum Setting
            {
                Empty = 0,
                Service = 1,
                PriceRegion = 2,
                Language = 3,
                SynchronizeActive = 4,
                SynchronizeStartDate = 5,
                SynchronizeUser = 6,
                SynchronizeLastAttemptedDate = 7,
                OrderNum = 8,
                OrderStartDate = 9,
                OrderExpiryDate = 10,
                OrderStatus = 11,
                OrderDueDate = 12,
                UpdatesAllowed = 13,
                MaxUsers = 14,
                SynchronizeLastSuccessfulDate = 15,
                License = 16,
                ContentIsInitialized = 17,
            }
        }
        #endregion

        #region Login

        /// <summary>
        /// This class employs a multi-user access mechanism.
        /// </summary>
        public partial class Logins
        {
            /// <summary>
            /// Subscribers receive the user ID, name, machine and local time of a successful
            /// UserLogin.
            /// </summary>
            public event UserLoginEventHandler OnUserLogin;
            private void RaiseOnUserLoginEvent( Database.LoginUserEventArg args )
            {
                // Copying the delegate to a local first means a handler that unsubscribes on
                // another thread between the null check and the call cannot cause a null
                // invocation.
                UserLoginEventHandler handler = OnUserLogin;
                if ( handler != null )
                    handler( args );
            }

            public event UserLogoutEventHandler OnUserLogout;
            private void RaiseOnUserLogoutEvent( Database.LoginUserEventArg args )
            {
                UserLogoutEventHandler handler = OnUserLogout;
                if ( handler != null )
                    handler( args );
            }

            /// <summary>
            /// Commands shares this engine, so login commands get their connections from the same
            /// engine's Users pool.
            /// </summary>
            public Logins( Engine databaseEngine )
            {
                _databaseEngine = databaseEngine;
                _commands = new Commands( _databaseEngine );
            }

            /// <summary>
            /// The idle purge in FlushIdleLoginsCommand uses its own fixed 40-second threshold, not
            /// either of these constants.
            /// </summary>
            private const int _pingIntervalSeconds = 15;
            public const int UserPingInterval = 10;

            private Engine _databaseEngine;
            private Commands _commands;

            /// <summary>
            /// This class uses thread locking.
            /// </summary>
            public String UserLogin( String userName, String machineName )
            {
                // All Logins operations lock the same instance. Monitor locks are reentrant, so a
                // method holding the lock can call another one that locks again on the same thread
                // without deadlock.
                lock ( this )
                {
                    try
                    {
                        // The delete for this user and machine runs before the login call, and the
                        // ID is then read back by the same pair. Keeping this order means the
                        // returned ID is the one read after the new login.
                        _commands.ExecuteUserMachineLoginsDelete( userName, machineName );
                        _commands.ExecuteLogin( userName, machineName );
                        String uid = _commands.ExecuteGetLoginUserID( userName, machineName );
                        // The event is raised inside the lock, so a handler that calls back into
                        // this instance on another thread waits until the handler returns.
                        RaiseOnUserLoginEvent( new LoginUserEventArg() 
                        { 
                            UserID = uid, 
                            UserName = userName, 
                            MachineName = machineName, 
                            Date = DateTime.Now 
                        } );
                        return uid;
                    }
                    catch ( Exception ex )
                    {
                        // Any failure is rethrown as a new Exception with the user and machine in
                        // the message and the original as InnerException. A failed login never
                        // returns a partial ID.
                        throw new Exception( String.Format( "Could not login user {0} on {1} machine.", userName, machineName ), ex );
                    }

                }
            }

            /// <summary>
            /// This class uses thread locking.
            /// </summary>
            public String UserID( String userName, String machineName )
            {
                // Reads the ID for a user and machine pair without changing anything. Failures are
                // wrapped the same way as in UserLogin.
                lock ( this )
                {
                    try
                    {
                        return _commands.ExecuteGetLoginUserID( userName, machineName );
                    }
                    catch ( Exception ex )
                    {
                        throw new Exception( String.Format( "Could not get login user ID for {0} on {1} machine.", userName, machineName ), ex );
                    }
                }
            }

            /// <summary>
            /// This class uses thread locking.
            /// </summary>
            public void UserLogout( String userID, String userName, String machineName )
            {
                lock ( this )
                {
                    try
                    {
                        // Removes by user and machine name only; the userID argument is used just
                        // for the event arguments. The logout event fires only if the delete call
                        // did not throw.
                        _commands.ExecuteUserMachineLoginsDelete( userName, machineName );
                        RaiseOnUserLogoutEvent( new LoginUserEventArg()
                            {
                                UserID=userID,
                                UserName=userName,
                                MachineName=machineName,
                                Date=DateTime.Now,
                            } );
                    }
                    catch ( Exception ex )
                    {
                        throw new Exception( String.Format( "Could not logout user {0} on {1} machine.", userName, machineName ), ex );
                    }
                }
            }

            /// <summary>
            /// Each ping first purges idle logins, then runs the ping for this user and machine and
            /// returns its boolean result. Errors are wrapped with the user and machine in the
            /// message.
            /// </summary>
            public bool UserPing( String userID, String userName, String machineName )
            {
                lock ( this )
                {
                    try
                    {
                        int idleCount = _commands.ExecuteFlushIdleLogins();
                        if ( idleCount > 0 )
                        {
                            // When the purge removed any rows, the logout event carries the
                            // pinging user's details, not those of the rows that were removed, and
                            // fires once however many rows were deleted.
                            RaiseOnUserLogoutEvent( new LoginUserEventArg()
                            {
                                Date = DateTime.Now,
                                MachineName = machineName,
                                UserID = userID,
                                UserName = userName,
                            } );
                        }
                        return _commands.ExecutePingLogin( userName, machineName );
                    }
                    catch ( Exception ex )
                    {
                        throw new Exception( String.Format( "Could not ping user {0} on {1} machine.", userName, machineName ), ex );
                    }
                }
            }

            /// <summary>
            /// Deletes logins whose last ping is too old. The returned count is discarded here.
            /// </summary>
            public void FlushIdleUserPings()
            {
                lock ( this )
                {
                    try
                    {
                        _commands.ExecuteFlushIdleLogins();
                    }
                    catch ( Exception ex )
                    {
                        throw new Exception( "Could not flush idle login users.", ex );
                    }
                }
            }

            /// <summary>
            /// Empties the Users table, logging out every user on every machine, and raises no
            /// logout events.
            /// </summary>
            public void FlushAllUsers()
            {
                lock ( this )
                {
                    try
                    {
                        _commands.ExecuteFlushAllUsers();
                    }
                    catch ( Exception ex )
                    {
                        throw new Exception( "Could not flush all login users.", ex );
                    }
                }
            }

            /// <summary>
            /// Purges idle logins before listing them. Only the purge runs under the lock; the list
            /// query itself runs outside it.
            /// </summary>
            public List<LoginUser> GetUsers()
            {
                FlushIdleUserPings();
                return _commands.ExecuteGetUsers();
            }

            /// <summary>
            /// Purges idle logins first, so the count includes only users who pinged recently. The
            /// nested lock in FlushIdleUserPings re-enters without blocking.
            /// </summary>
            public int UserCount()
            {
                lock ( this )
                {
                    try
                    {
                        // A purge failure surfaces here wrapped twice: first as "Could not flush
                        // idle login users.", then as "Could not retrieve user count.".
                        FlushIdleUserPings();
                        return _commands.ExecuteUserCount();
                    }
                    catch ( Exception ex )
                    {
                        throw new Exception( "Could not retrieve user count.", ex );
                    }
                }
            }

            private partial class Commands
            {
                /// <summary>
                /// Holds the engine only. Each command property below builds a new SqlCeCommand on
                /// every access.
                /// </summary>
                public Commands( Engine databaseEngine )
                {
                    _databaseEngine = databaseEngine;
                }
                private Engine _databaseEngine;

                private SqlCeCommand LoginCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _databaseEngine.GetConnection( Engine.ConnectionPoolType.Users );
                        StringBuilder sb = new StringBuilder();
                        sb.Append( "INSERT INTO USERS " );
                        sb.Append( "(" );
                        sb.Append( "Uid,Username,Machinename,LoginDate,PingDate" );
                        sb.Append( ") " );
                        sb.Append( "VALUES " );
                        sb.Append( "(" );
                        // LoginDate and PingDate are set from the database clock, so a new row
                        // starts with a fresh ping and is not caught by the 40-second idle purge
                        // straight away.
                        sb.Append( "@uid,@username,@machinename,getdate(),getdate()" );
                        sb.Append( ")" );
                        cmd.CommandText = sb.ToString();
                        // Each text parameter is declared as NVarChar with a size of 100.
                        cmd.Parameters.Add( new SqlCeParameter( "@uid", SqlDbType.NVarChar, 100 ) );
                        cmd.Parameters.Add( new SqlCeParameter( "@username", SqlDbType.NVarChar, 100 ) );
                        cmd.Parameters.Add( new SqlCeParameter( "@machinename", SqlDbType.NVarChar, 100 ) );
                        return cmd;
                    }
                }
                /// <summary>
                /// Returns the UID of every row matching the user and machine pair. There can be
                /// more than one if the pair was inserted twice without a delete in between.
                /// </summary>
                private SqlCeCommand UserLoginUserIDCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _databaseEngine.GetConnection( Engine.ConnectionPoolType.Users );
                        StringBuilder sb = new StringBuilder();
                        sb.Append( "SELECT UID FROM Users WHERE UserName=@username AND MachineName=@machinename" );

                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.Add( new SqlCeParameter( "@username", SqlDbType.NVarChar, 100 ) );
                        cmd.Parameters.Add( new SqlCeParameter( "@machinename", SqlDbType.NVarChar, 100 ) );
                        return cmd;
                    }
                }
                /// <summary>
                /// Counts rows for one user and machine pair, which shows whether that pair is
                /// already logged in.
                /// </summary>
                private SqlCeCommand UserMachineLoginsCountCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _databaseEngine.GetConnection( Engine.ConnectionPoolType.Users );
                        StringBuilder sb = new StringBuilder();
                        sb.Append( "SELECT COUNT(UID) FROM Users WHERE UserName=@username AND MachineName=@machinename" );

                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.Add( new SqlCeParameter( "@username", SqlDbType.NVarChar, 100 ) );
                        cmd.Parameters.Add( new SqlCeParameter( "@machinename", SqlDbType.NVarChar, 100 ) );
                        return cmd;
                    }
                }
                /// <summary>
                /// Counts every row in Users, with no filter and no parameters.
                /// </summary>
                private SqlCeCommand UserCountCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _databaseEngine.GetConnection( Engine.ConnectionPoolType.Users );
                        StringBuilder sb = new StringBuilder();
                        sb.Append( "SELECT COUNT(UID) FROM Users" );

                        cmd.CommandText = sb.ToString();
                        return cmd;
                    }
                }
                /// <summary>
                /// Returns every column of every row. Readers must look columns up by name, since
                /// SELECT * follows the table's column order.
                /// </summary>
                private SqlCeCommand GetUsersCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _databaseEngine.GetConnection( Engine.ConnectionPoolType.Users );
                        StringBuilder sb = new StringBuilder();
                        sb.Append( "SELECT * FROM Users" );

                        cmd.CommandText = sb.ToString();
                        return cmd;
                    }
                }
                /// <summary>
                /// Deletes every row for the user and machine pair, whatever its UID.
                /// </summary>
                private SqlCeCommand UserMachineLoginsDeleteCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _databaseEngine.GetConnection( Engine.ConnectionPoolType.Users );
                        StringBuilder sb = new StringBuilder();
                        sb.Append( "DELETE FROM Users WHERE UserName=@username AND MachineName=@machinename" );
                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.Add( new SqlCeParameter( "@username", SqlDbType.NVarChar, 100 ) );
                        cmd.Parameters.Add( new SqlCeParameter( "@machinename", SqlDbType.NVarChar, 100 ) );
                        return cmd;
                    }
                }
                /// <summary>
                /// The threshold is a literal formatted into the SQL, not a parameter.
                /// </summary>
                private SqlCeCommand FlushIdleLoginsCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _databaseEngine.GetConnection( Engine.ConnectionPoolType.Users );
                        StringBuilder sb = new StringBuilder();
                        // DATEDIFF in seconds is compared with "greater than", so a row last
                        // pinged 41 seconds ago is deleted while one pinged exactly 40 seconds ago
                        // is kept. Rows with a NULL PingDate are always deleted.
                        sb.Append( String.Format( "DELETE FROM Users WHERE DATEDIFF(s,pingdate,getdate())>{0} OR PingDate IS NULL", 40 ) );
                        cmd.CommandText = sb.ToString();
                        return cmd;
                    }
                }
                private SqlCeCommand FlushAllUsersCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _databaseEngine.GetConnection( Engine.ConnectionPoolType.Users );
                        StringBuilder sb = new StringBuilder();
                        // No WHERE clause, so every row in Users is removed.
                        sb.Append( "DELETE Users" );
                        cmd.CommandText = sb.ToString();
                        return cmd;
                    }
                }
                /// <summary>
                /// Refreshes the ping time for one user and machine pair, which keeps that pair's
                /// row from being deleted by the idle purge.
                /// </summary>
                private SqlCeCommand PingLoginCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        cmd.Connection = _databaseEngine.GetConnection( Engine.ConnectionPoolType.Users );
                        StringBuilder sb = new StringBuilder();
                        // Uses the database clock, the same one the idle purge compares against,
                        // so the two timestamps are consistent with each other.
                        sb.Append( "UPDATE USERS SET PingDate=GETDATE() WHERE UserName=@username AND MachineName=@machinename" );

                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.Add( new SqlCeParameter( "@username", SqlDbType.NVarChar, 100 ) );
                        cmd.Parameters.Add( new SqlCeParameter( "@machinename", SqlDbType.NVarChar, 100 ) );
                        return cmd;
                    }
                }
            }
        }
        #endregion
    }
}
