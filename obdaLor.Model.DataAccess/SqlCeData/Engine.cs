/*
 * Manages six SQL Server Compact database files (system, content, content images, archive, users,
 * log) kept under one drive. The constructor builds a <drive>\welderia\<service>\<region> folder
 * tree and derives each .sdf file name. It can then create any missing database and run its schema
 * scripts. Every connection string except the archive's carries the Password property, which is
 * worked out lazily from the drive's signature ID, with the computer name as a fallback. The
 * archive always uses a fixed constant password. GetConnection returns connections by database
 * type, either new ones or, with pooling on, ones opened once and cached in ConnectionPool until
 * ClosePooledConnections.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using obdaLor.Model.Common;
using obdaLor.Model.Common.Enums;
using obdaLor.Model.DataAccess.SqlCeData.Scripts;
using static obdaLor.Model.Common.Helpers;

#endregion

namespace obdaLor.Model.DataAccess.SqlCeData
{
    /// <summary>
    /// The path and file-name fields must be filled in by GenerateDatabasePaths before any
    /// connection string is read, because every string is built from those fields.
    /// </summary>
    public class Engine : NotificationEntity
    {
        #region Enums and Classes

        /// <summary>
        /// Selects which database a connection, script set or delete applies to. Empty has no file:
        /// GetConnection returns null for it, and the delete and password loops skip it.
        /// </summary>
        public enum ConnectionPoolType
        {
            Empty, System, Content, ContentImages, Archive, Users, Log
        }

        /// <summary>
        /// Pairs a database type with the connection cached for it in the pool.
        /// </summary>
        public class ConnectionPoolEntity : IEquatable<ConnectionPoolEntity>
        {
            public ConnectionPoolType Type { get; set; }
            public SqlCeConnection Connection { get; set; }

            /// <summary>
            /// Two entries count as equal when their Type matches, whatever their Connection holds.
            /// GetPoolConnection searches the pool with a probe entry that carries only a Type. A
            /// null argument throws NullReferenceException.
            /// </summary>
            public bool Equals(ConnectionPoolEntity other)
            {
                if (Type == other.Type)
                {
                    return true;
                }
                return false;
            }
        }

        #endregion Enums and Classes

        #region Constants

        /// <summary>
        /// Written into every connection string as the "max database size" setting.
        /// </summary>
        private const int _maxDbFileSize = 2048; // 2GB
        private const int _maxArchivedPages = 10;
        private const int _maxSyncLogMailings = 24;
        private const int _maxSyncTimeAllowed = 30;
        private const int _connectionTimeout = 60;
        /// <summary>
        /// The archive's password. It is used when the archive is created, when an existing archive
        /// is re-keyed, and when its connection string is built.
        /// </summary>
        private const string _archivePassword = "ARCHIVE_PASSWORD";

        #endregion

        #region Fields

        /// <summary>
        /// GetConnection adds a type only after it fails to find one in the pool, so the entries it
        /// adds are one per type.
        /// </summary>
        private ExObservableCollection<ConnectionPoolEntity> _connectionPool = new ExObservableCollection<ConnectionPoolEntity>();
        /// <summary>
        /// An empty value means the Password getter has not worked out a password yet. The next
        /// read computes one and caches it here.
        /// </summary>
        private string _password = "";
        /// <summary>
        /// When true, GetConnection returns opened, shared connections that stay in the pool. When
        /// false, it returns new, unopened connections that the caller must open and dispose.
        /// </summary>
        public bool UseConnectionPooling;
        public static string MasterPassword;
        public static string OldPassword;

        #endregion

        #region Properties

        public Service eService;
        public PriceRegion ePriceRegion;
        public Language eLanguage;
        public string DriveLetter;
        public string ServicePath;
        public string PriceRegionPath;
        public string DatabasePath;
        public string LogsPath;
        public string SystemDatabaseFileName;
        public string ContentDatabaseFileName;
        public string ContentImagesDatabaseFileName;
        public string ArchiveDatabaseFileName;
        public string UsersDatabaseFileName;
        public string LogDatabaseFileName;

        public ExObservableCollection<ConnectionPoolEntity> ConnectionPool
        {
            get { return _connectionPool; }
        }

        /// <summary>
        /// Worked out on first read and then cached until the setter changes it. Setting it to an
        /// empty string makes the next read compute it again.
        /// </summary>
        public string Password
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_password))
                    {
                        // The drive's signature ID is required for this path. The exception thrown
                        // here is caught below and leads to the computer-name fallback.
                        if (string.IsNullOrEmpty(DriveLetter))
                        {
                            throw new Exception("Drive letter has not been set.");
                        }

                        // DocumentSecurity is set through a static member, so this changes the
                        // drive that any other code reading DocumentSignatureID will see.
                        DocumentSecurity.DriveLetter = DriveLetter;
                        string signatureID = DocumentSecurity.DocumentSignatureID;
                        if (string.IsNullOrEmpty(signatureID))
                        {
                            throw new Exception("Could not determine drive ID from drive letter.");
                        }

                        _password = signatureID;
                        return _password;
                    }
                    else
                    {
                        return _password;
                    }
                }
                catch (Exception)
                {
                    // Any failure, including the two exceptions thrown above, lands here. The
                    // computer name is then cached as the password, so later reads return it
                    // without trying the drive again.
                    _password = NetworkBrowser.FullComputerName();
                    return _password;
                }
            }
            set
            {
                _password = value;
            }
        }
        
        /// <summary>
        /// The local clock of the machine running this code.
        /// </summary>
        public DateTime ServerTime
        {
                get { return DateTime.Now; }
        }

        public string SystemConnectionString
        {
            get { return GetConnectionString(SystemDatabaseFileName); }
        }

        public string ContentConnectionString
        {
            get { return GetConnectionString(ContentDatabaseFileName); }
        }

        public string ContentImagesConnectionString
        {
            get { return GetConnectionString(ContentImagesDatabaseFileName); }
        }

        public string ArchiveConnectionString
        {
            get { return GetConnectionString(ArchiveDatabaseFileName); }
        }

        /// <summary>
        /// The archive string with its password emptied. InsertPasswordIntoConnectionString turns
        /// the password token into "Password=;".
        /// </summary>
        public string BlankArchiveConnectionString
        {
            get { return InsertPasswordIntoConnectionString(ArchiveConnectionString, ""); }
        }

        public string UsersConnectionString
        {
            get { return GetConnectionString(UsersDatabaseFileName); }
        }

        public string LogConnectionString
        {
            get { return GetConnectionString(LogDatabaseFileName); }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Defaults to no connection pooling, and to creating both the missing folders and the
        /// missing database files.
        /// </summary>
        public Engine(string driveLetter, Service service, PriceRegion priceRegion, Language language)
            : this(driveLetter, service, priceRegion, language, false, true, true)
        {
        }

        public string RootPath = string.Empty;

        public Engine(string driveLetter, Service service, PriceRegion priceRegion, Language language, 
                      bool useConnectionPooling, bool autoGeneratePaths, bool autoGenerateFiles)
        {
            // Only an empty string is rejected; a null drive letter passes and yields a root path
            // of "\welderia".
            if (driveLetter == string.Empty)
            {
                throw new Exception("Drive letter for database was not specified.");
            }

            DriveLetter = driveLetter;
            // Example: a drive letter of "E:" gives a root of "E:\welderia".
            RootPath = DriveLetter + @"\welderia";

            eService = service;
            ePriceRegion = priceRegion;
            eLanguage = language;
            UseConnectionPooling = useConnectionPooling;

            // This must run before GenerateDatabasesFiles, which builds its connection strings
            // from the file names this call sets.
            GenerateDatabasePaths(autoGeneratePaths);

            if (autoGenerateFiles)
            {
                GenerateDatabasesFiles();
            }
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Opens every pooled connection in order. An exception from one Open stops the loop, and
        /// the later entries are left as they were.
        /// </summary>
        public void OpenPooledConnections()
        {
            foreach (ConnectionPoolEntity cpn in _connectionPool)
            {
                cpn.Connection.Open();
            }
        }

        /// <summary>
        /// Only open connections are closed and disposed. Any exception is swallowed, and one
        /// thrown partway through skips the Clear, so the pool keeps its entries.
        /// </summary>
        public void ClosePooledConnections()
        {
            try
            {
                foreach (ConnectionPoolEntity cpn in _connectionPool)
                {
                    if (cpn.Connection.State == ConnectionState.Open)
                    {
                        cpn.Connection.Close();
                        cpn.Connection.Dispose();
                    }
                }
                _connectionPool.Clear();
            }
            catch
            { }
        }

        /// <summary>
        /// With pooling on, a cached connection for the type is returned as it is. Otherwise a new
        /// one is built, and Empty yields null. Without pooling, the new connection is returned
        /// unopened. With pooling, it is opened, trying other passwords if the first fails, and
        /// then added to the pool.
        /// </summary>
        public SqlCeConnection GetConnection(ConnectionPoolType node)
        {
            SqlCeConnection conn = null;

            if (UseConnectionPooling)
            {
                conn = GetPoolConnection(node);
                if (conn != null)
                {
                    return conn;
                }
            }

            switch (node)
            {
                case ConnectionPoolType.Archive:
                    conn = new SqlCeConnection(ArchiveConnectionString);
                    break;
                    
                case ConnectionPoolType.Content:
                    conn = new SqlCeConnection(ContentConnectionString);
                    break;

                case ConnectionPoolType.ContentImages:
                    conn = new SqlCeConnection(ContentImagesConnectionString);
                    break;

                case ConnectionPoolType.Log:
                    conn = new SqlCeConnection(LogConnectionString);
                    break;

                case ConnectionPoolType.System:
                    conn = new SqlCeConnection(SystemConnectionString);
                    break;

                case ConnectionPoolType.Users:
                    conn = new SqlCeConnection(UsersConnectionString);
                    break;
            }

            if ((conn != null) && (UseConnectionPooling))
            {
                try
                {
                    if (conn.State != ConnectionState.Open)
                    {
                        try
                        {
                            conn.Open();
                        }
                        catch
                        {
                            // Only the non-archive databases get fallback passwords. Both retries
                            // start from the original string cs, and only its password token is
                            // replaced. The first retry uses the computer name and the second uses
                            // the drive signature ID.
                            if (node != ConnectionPoolType.Archive)
                            {
                                string cs = conn.ConnectionString;
                                string newCs = InsertPasswordIntoConnectionString(cs, NetworkBrowser.FullComputerName());
                                conn.ConnectionString = newCs;
                                try
                                {
                                    conn.Open();
                                }
                                catch (Exception)
                                {
                                    // When DriveLetter is empty, the signature-ID attempt is not
                                    // made.
                                    if (!string.IsNullOrEmpty(DriveLetter))
                                    {
                                        DocumentSecurity.DriveLetter = DriveLetter;
                                        string sigId = DocumentSecurity.DocumentSignatureID;
                                        newCs = InsertPasswordIntoConnectionString(cs, sigId);
                                        conn.ConnectionString = newCs;
                                        try
                                        {
                                            conn.Open();
                                        }
                                        catch (Exception)
                                        {
                                            throw new Exception("Databse password is not correct.");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                throw new Exception("Databse password is not correct.");
                            }
                        }
                    }
                    _connectionPool.Add(new ConnectionPoolEntity() { Type = node, Connection = conn });
                }
                catch (Exception ex)
                {
                    string exMessage = Utils.ExpandExceptionToParagraphString(ex);
                    // Puts the active password into the message with its middle hidden. Only the
                    // first two and last two characters are kept, so "secretpw" is shown as
                    // "se****pw".
                    exMessage += string.Format("Password: {0}", Password.Substring(0, 2) + "****" + Password.Substring(Password.Length - 2, 2)) +
                                 Environment.NewLine;

                    throw new Exception(exMessage);
                }
            }

            return conn;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Returns null when the pool is empty or has no entry for the type. GetConnection then
        /// builds a new connection.
        /// </summary>
        private SqlCeConnection GetPoolConnection(ConnectionPoolType poolType)
        {
            if (_connectionPool.Count == 0)
            {
                return null;
            }

            SqlCeConnection conn = null;
            var compare = new ConnectionPoolEntity() { Type = poolType };
            int nodeIdx = _connectionPool.IndexOf(compare);
            if (nodeIdx > -1)
            {
                conn = _connectionPool[nodeIdx].Connection;
            }

            return conn;
        }

        /// <summary>
        /// Builds &lt;drive&gt;\welderia\&lt;service&gt;\&lt;region&gt;\Database and \Logs, creating
        /// each folder only when autoGeneratePaths is set; the path fields are assigned either way.
        /// </summary>
        private void GenerateDatabasePaths(bool autoGeneratePaths)
        {
            try
            {
                string path = "";

                // Make root path
                if ((autoGeneratePaths) && (!Directory.Exists(RootPath)))
                {
                    path = RootPath;
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(string.Format("Could not create {0} directory.", path), ex);
                    }
                }

                // Make service path
                path = RootPath;
                try
                {
                    path += @"\" + eService.ToString();
                    if ((autoGeneratePaths) && (!Directory.Exists(path)))
                    {
                        Directory.CreateDirectory(path);
                    }
                    ServicePath = path;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Could not create {0} directory.", path), ex);
                }

                
                // Make pricing region path
                path = ServicePath + @"\" + ePriceRegion.ToString();
                try
                {
                    if ((autoGeneratePaths) && (!Directory.Exists(path)))
                    {
                        Directory.CreateDirectory(path);
                    }
                    PriceRegionPath = path;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Could not create {0} directory.", path), ex);
                }

                // Make database path
                path = PriceRegionPath + @"\Database";
                try
                {
                    if ((autoGeneratePaths) && (!Directory.Exists(path)))
                    {
                        Directory.CreateDirectory(path);
                    }
                    DatabasePath = path;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Could not create {0} directory.", path), ex);
                }

                // Make logs path
                path = PriceRegionPath + @"\Logs";
                try
                {
                    if ((autoGeneratePaths) && (!Directory.Exists(path)))
                    {
                        Directory.CreateDirectory(path);
                    }
                    LogsPath = path;
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Could not create {0} directory.", path), ex);
                }
            }
            catch (Exception ex)
            {
                // Each inner step wraps its failure with the original exception as InnerException.
                // This message adds that original message to the general text.
                throw new Exception("Database files was not generated or validated.  " + ex.InnerException.Message, ex);
            }

            // Update paths to database files
            SystemDatabaseFileName = DatabasePath + @"\system.sdf";
            ContentDatabaseFileName = DatabasePath + @"\content.sdf";
            ContentImagesDatabaseFileName = DatabasePath + @"\contentimages.sdf";
            ArchiveDatabaseFileName = DatabasePath + @"\archive.sdf";
            UsersDatabaseFileName = DatabasePath + @"\users.sdf";
            LogDatabaseFileName = DatabasePath + @"\log.sdf";
        }

        private string GetConnectionString(string databaseFileName)
        {
            string connStr = "Data Source={0};";
            if (databaseFileName.Contains(ArchiveDatabaseFileName))
            {
                connStr += "password=ARCHIVE_PASSWORD;";
            }
            else
            {
                connStr += "password=" + Password + ";";
            }
            connStr += "max database size=" + _maxDbFileSize.ToString() + ";";
            connStr += @"LCID=1033;";

            return string.Format(connStr, databaseFileName);
        }

        /// <summary>
        /// Compacts the database once with its existing settings, then compacts it again using the
        /// same string with the password swapped. Any exception becomes a false result instead of
        /// being passed to the caller.
        /// </summary>
        private static bool SetPassword(string existingConnectionString, string newPassword)
        {
            try
            {
                SqlCeEngine engine = new SqlCeEngine(existingConnectionString);
                engine.Compact(null);
                string newConnString = InsertPasswordIntoConnectionString(existingConnectionString, newPassword);
                engine.Compact(newConnString);
                engine.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Splits on ';' and replaces any token that contains "PASSWORD=", in any letter case.
        /// Every token gets a ';' after it, including the empty one after a trailing ';'. Example:
        /// "Data Source=a.sdf;password=x;" with "p" becomes "Data Source=a.sdf;Password=p;;". If
        /// there is no password token, none is added.
        /// </summary>
        private static string InsertPasswordIntoConnectionString(string connectionStringIn, string password)
        {
            string newConnString = "";
            string[] tokens = connectionStringIn.Split(';');
            foreach (string token in tokens)
            {
                if (token.ToUpper().Contains("PASSWORD="))
                {
                    newConnString += "Password=" + password + ";";
                }
                else
                {
                    newConnString += token + ";";
                }
            }

            return newConnString;
        }

        #endregion Private Methods

        #region Database Helper Methods

        /// <summary>
        /// Checks only the system database file. The other five files are not looked at.
        /// </summary>
        public bool Exists
        {
            get
            {
                return File.Exists(SystemDatabaseFileName);
            }
        }

        /// <summary>
        /// Tries to open the system database with the current Password. It reports any failure as
        /// false and closes the connection if it was opened.
        /// </summary>
        public bool CanConnect
        {
            get
            {
                SqlCeConnection conn = new SqlCeConnection(SystemConnectionString);
                try
                {
                    conn.Open();
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Goes through each type that has scripts. A missing file is created and then gets its
        /// schema scripts. An existing non-archive file is skipped. An existing archive is tested
        /// against the archive password, and if that fails it is re-keyed from Password. A type
        /// with no connection string stops the whole loop through the return below, not just that
        /// one type.
        /// </summary>
        private void GenerateDatabasesFiles()
        {
            Dictionary<ConnectionPoolType, List<string>> scripts = LoadScripts();

            SqlCeConnection conn = null;
            foreach (ConnectionPoolType key in scripts.Keys)
            {
                string connString = "";
                switch (key)
                {
                    case ConnectionPoolType.Archive:
                        connString = ArchiveConnectionString;
                        break;

                    case ConnectionPoolType.Content:
                        connString = ContentConnectionString;
                        break;

                    case ConnectionPoolType.ContentImages:
                        connString = ContentImagesConnectionString;
                        break;

                    case ConnectionPoolType.Log:
                        connString = LogConnectionString;
                        break;

                    case ConnectionPoolType.System:
                        connString = SystemConnectionString;
                        break;

                    case ConnectionPoolType.Users:
                        connString = UsersConnectionString;
                        break;
                }

                if (connString == "")
                {
                    return;
                }

                // Check if database exist
                try
                {
                    conn = new SqlCeConnection(connString);
                    // conn.Database is used here as the path of the database file to check.
                    if (!File.Exists(conn.Database))
                    {
                        // Generate new database with password
                        if (key == ConnectionPoolType.Archive)
                        {
                            connString = InsertPasswordIntoConnectionString(connString, _archivePassword);
                            conn.ConnectionString = connString;
                        }
                        SqlCeEngine engine = new SqlCeEngine(conn.ConnectionString);
                        try
                        {
                            engine.CreateDatabase();
                        }
                        finally
                        {
                            if (engine != null)
                            {
                                engine.Dispose();
                            }
                        }
                    }
                    else
                    {
                        if (key == ConnectionPoolType.Archive)
                        {
                            // When this test succeeds, control falls through to the script loop,
                            // so the archive schema scripts also run against the existing archive.
                            bool opened = TestConnection(connString);
                            if (!opened)
                            {
                                // Assumes the archive is still encrypted with the general
                                // Password. It re-keys the archive to the archive password and
                                // then checks that the archive password now opens it.
                                string masterConnString = InsertPasswordIntoConnectionString(connString, Password);
                                SetPassword(masterConnString, _archivePassword);
                                opened = TestConnection(conn.ConnectionString);
                                if (!opened)
                                {
                                    throw new Exception("Could not open Archive database. Password conversion failed.");
                                }
                                continue;
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // If needed, add tables to database
                    List<string> scriptList = scripts[key];
                    foreach (string script in scriptList)
                    {
                        RunScript(conn, script);
                    }
                }
                finally
                {
                    if ((conn != null) && (conn.State == ConnectionState.Open))
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Opens and closes a connection just to learn whether the string's file and password are
        /// accepted.
        /// </summary>
        private bool TestConnection(string connectionString)
        {
            SqlCeConnection conn = new SqlCeConnection(connectionString);
            try
            {
                conn.Open();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Holds one entry for each type except Empty. Content gets three scripts and every other
        /// type gets one. RunScript runs each list in its listed order.
        /// </summary>
        private Dictionary<ConnectionPoolType, List<string>> LoadScripts()
        {
            Dictionary<ConnectionPoolType, List<string>> scripts = new Dictionary<ConnectionPoolType, List<string>>();
            List<string> scriptList;

            // Setup SYSTEM scripts
            scriptList = new List<string>();
            scriptList.Add(SqlCeScripts.CreateSystemSchema);
            scripts.Add(ConnectionPoolType.System, scriptList);

            // Setup USERS script
            scriptList = new List<string>();
            scriptList.Add(SqlCeScripts.CreateUsersSchema);
            scripts.Add(ConnectionPoolType.Users, scriptList);

            // Setup CONTENT scripts
            scriptList = new List<string>();
            scriptList.Add(SqlCeScripts.CreateDocumentsSchema);
            scriptList.Add(SqlCeScripts.CreateKeywordsSchema);
            scriptList.Add(SqlCeScripts.CreateSyncLogSchema);
            scripts.Add(ConnectionPoolType.Content, scriptList);

            // Setup CONTENTIMAGES scripts
            scriptList = new List<string>();
            scriptList.Add(SqlCeScripts.CreateDocumentImagesSchema);
            scripts.Add(ConnectionPoolType.ContentImages, scriptList);

            // Setup ARCHIVE scripts
            scriptList = new List<string>();
            scriptList.Add(SqlCeScripts.CreateArchiveSchema);
            scripts.Add(ConnectionPoolType.Archive, scriptList);

            // Setup LOG scripts
            scriptList = new List<string>();
            scriptList.Add(SqlCeScripts.CreateLogSchema);
            scripts.Add(ConnectionPoolType.Log, scriptList);

            return scripts;
        }

        /// <summary>
        /// Expects conn to be closed on entry, because it calls Open itself. It always closes the
        /// connection in the finally block. The wrapped Exception thrown on a failed command is not
        /// a SqlCeException, so the outer catch-all turns it into a false result after the
        /// rollback.
        /// </summary>
        private bool RunScript(SqlCeConnection conn, string script)
        {
            string[] commands = ParseScriptToCommands(script);

            SqlCeTransaction trans = null;

            try
            {
                SqlCeCommand cmd = new SqlCeCommand();
                cmd.Connection = conn;

                conn.Open();
                trans = conn.BeginTransaction();
                foreach (string command in commands)
                {
                    try
                    {
                        // The pieces from ParseScriptToCommands that are blank, such as the text
                        // after a trailing {GO}, are skipped here.
                        if (command.Trim().Length > 0)
                        {
                            cmd.CommandText = command;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (SqlCeException ex)
                    {
                        trans.Rollback(); 
                        throw new Exception(string.Format("Unable to run Script:\\r\\n{0}\\r\\nFailed at\\r\\n{1}", script, command), ex);
                    }
                }
                return true;
            }
            catch (SqlCeException ex)
            {
                throw ex;
            }
            catch 
            {
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        private bool RunScript(string connectionString, string script)
        {
            SqlCeConnection conn = new SqlCeConnection(connectionString);
            return RunScript(conn, script);
        }

        /// <summary>
        /// Splits on the literal marker {GO} in any letter case, then trims each piece and adds a
        /// newline to it. Example: "CREATE TABLE A(x int){GO}CREATE TABLE B(y int)" gives two
        /// commands.
        /// </summary>
        private string[] ParseScriptToCommands(string strScript)
        {
            string[] commands = System.Text.RegularExpressions.Regex.Split(strScript, "{GO}",
               System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            for (int i = 0; i < commands.Length; i++)
            {
                commands[i] = commands[i].Replace("{GO}", "GO").Trim() + Environment.NewLine;
            }

            return commands;
        }

        /// <summary>
        /// Builds the SQL by putting tableName directly into the text. An engine error
        /// (SqlCeException) is rethrown, and only other exceptions give false.
        /// </summary>
        private bool TableExists(string connectionString, string tableName)
        {
            SqlCeConnection conn = new SqlCeConnection(connectionString);

            try
            {
                SqlCeCommand cmd = new SqlCeCommand();
                cmd.Connection = conn;

                conn.Open();
                cmd.CommandText = string.Format("SELECT TOP(1) * FROM {0}", tableName);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SqlCeException ex)
            {
                throw ex;
            }
            catch
            {
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Asks for only the named column, so the query fails when either the table or the column
        /// is missing. Errors are handled the same way as in TableExists.
        /// </summary>
        private bool TableColumnExists(string connectionString, string tableName, string columnName)
        {
            SqlCeConnection conn = new SqlCeConnection(connectionString);

            try
            {
                SqlCeCommand cmd = new SqlCeCommand();
                cmd.Connection = conn;

                conn.Open();
                cmd.CommandText = string.Format("SELECT TOP(1) {1} FROM {0}", tableName, columnName);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SqlCeException ex)
            {
                throw ex;
            }
            catch
            {
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        private bool InsertTableColumn(string connectionString, string tableName, string columnName, string type)
        {
            SqlCeConnection conn = new SqlCeConnection(connectionString);

            try
            {
                SqlCeCommand cmd = new SqlCeCommand();
                cmd.Connection = conn;

                conn.Open();
                // Example: ("Users", "Age", "int") runs "ALTER TABLE Users ADD COLUMN Age int".
                cmd.CommandText = string.Format("ALTER TABLE {0} ADD COLUMN {1} {2}", tableName, columnName, type);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SqlCeException ex)
            {
                throw ex;
            }
            catch
            {
                return false;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Deletes the files for every type except Empty. The first file that cannot be deleted
        /// throws and stops the loop, so the files after it are left in place.
        /// </summary>
        public void DeleteDatabaseFiles()
        {
            foreach (ConnectionPoolType connType in Enum.GetValues(typeof(ConnectionPoolType)))
            {
                if (connType == ConnectionPoolType.Empty)
                {
                    continue;
                }
                DeleteDatabaseFile(connType);
            }
        }

        /// <summary>
        /// A file that does not exist is ignored. A delete that fails is wrapped with the file path
        /// in the message.
        /// </summary>
        private void DeleteDatabaseFile(ConnectionPoolType node)
        {
            string filePath = "";
            switch (node)
            {
                case ConnectionPoolType.Archive:
                    filePath = ArchiveDatabaseFileName;
                    break;

                case ConnectionPoolType.Content:
                    filePath = ContentDatabaseFileName;
                    break;
                    
                case ConnectionPoolType.ContentImages:
                    filePath = ContentImagesDatabaseFileName;
                    break;
                
                case ConnectionPoolType.Log:
                    filePath = LogDatabaseFileName;
                    break;
                
                case ConnectionPoolType.System:
                    filePath = SystemDatabaseFileName;
                    break;
                
                case ConnectionPoolType.Users:
                    filePath = UsersDatabaseFileName;
                    break;
            }

            if (filePath != "")
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    else
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Could not delete database file \"{0}\".", filePath), ex);
                }
            }
        }

        /// <summary>
        /// Re-keys every database except Empty to newPassword. The true or false result for each
        /// file is not collected.
        /// </summary>
        private void ChangeDatabasePasswords(string newPassword)
        {
            foreach (ConnectionPoolType connType in Enum.GetValues(typeof(ConnectionPoolType)))
            {
                if (connType == ConnectionPoolType.Empty)
                {
                    continue;
                }
                ChangeDatabasePassword(connType, newPassword);
            }
        }

        /// <summary>
        /// Starts from each file's current connection string, which holds the archive password or
        /// Password, and passes it to SetPassword. Returns false for Empty.
        /// </summary>
        private bool ChangeDatabasePassword(ConnectionPoolType node, string newPassword)
        {
            string connString = "";
            switch (node)
            {
                case ConnectionPoolType.Archive:
                    connString = ArchiveConnectionString;
                    break;

                case ConnectionPoolType.Content:
                    connString = ContentConnectionString;
                    break;

                case ConnectionPoolType.ContentImages:
                    connString = ContentImagesConnectionString;
                    break;

                case ConnectionPoolType.Log:
                    connString = LogConnectionString;
                    break;

                case ConnectionPoolType.System:
                    connString = SystemConnectionString;
                    break;

                case ConnectionPoolType.Users:
                    connString = UsersConnectionString;
                    break;
            }

            if (connString != "")
            {
                try
                {
                    return SetPassword(connString, newPassword);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Could not change the database password from  \"{0}\" to \"{1}\".", connString, newPassword), ex);
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the same folder layout as GenerateDatabasePaths under the given root, without
        /// needing an Engine instance. rootPath should already include the "\welderia" folder, and
        /// the language argument does not enter the path.
        /// </summary>
        public static bool DatabasePathExists(Service service, PriceRegion priceRegion, Language language, string rootPath)
        {
            string systemDatabaseFile;
            systemDatabaseFile = rootPath;
            systemDatabaseFile += @"\" + service.ToString();
            systemDatabaseFile += @"\" + priceRegion.ToString();
            systemDatabaseFile += @"\Database";
            systemDatabaseFile += @"\system.sdf";

            return File.Exists(systemDatabaseFile);
        }

        #endregion Database Helper Methods
    }
}
