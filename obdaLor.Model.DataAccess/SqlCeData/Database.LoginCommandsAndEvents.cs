#undef WINDOWS_PHONE
using System;
using System.IO;
using System.Data;
using System.Text;
using SysFs = System.IO.File;
using SysDir = System.IO.Directory;
using System.Collections.Generic;
using System.Data.SqlServerCe;

using obdaLor.Documents;
using obdaLor.Model.Common;
using obdaLor.Model.DataAccess.SqlCeData.Scripts;
using obdaLor.Model.Common.Enums;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    /// <summary>
    /// Defines operations required by Document engine.
    /// </summary>
    public partial class Database : NotificationEntity
    {
        #region Database Namespaces

        public partial class Logins
        {
            /// <summary>
            /// Defines the Login namespace commands.
            /// </summary>
            private partial class Commands
            {
                /// <summary>
                /// Flushes the idle logins.
                /// </summary>
                public int ExecuteFlushIdleLogins()
                {
                    System.Data.SqlServerCe.SqlCeCommand flushIdleLoginsCommand = FlushIdleLoginsCommand;

                    try
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            flushIdleLoginsCommand.Connection.Open();

                        System.Data.SqlServerCe.SqlCeTransaction transaction = flushIdleLoginsCommand.Connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                        flushIdleLoginsCommand.Transaction = transaction;

                        try
                        {
                            int result = flushIdleLoginsCommand.ExecuteNonQuery();
                            transaction.Commit(System.Data.SqlServerCe.CommitMode.Immediate);
                            return result;
                        }
                        catch
                        {
                            transaction.Rollback();
                            return 0;
                        }
                    }
                    finally
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            if (flushIdleLoginsCommand.Connection.State == System.Data.ConnectionState.Open)
                                flushIdleLoginsCommand.Connection.Close();
                    }
                }

                /// <summary>
                /// Flushes all users.
                /// </summary>
                public int ExecuteFlushAllUsers()
                {
                    System.Data.SqlServerCe.SqlCeCommand flushAllUsersCommand = FlushAllUsersCommand;

                    try
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            flushAllUsersCommand.Connection.Open();

                        System.Data.SqlServerCe.SqlCeTransaction transaction = flushAllUsersCommand.Connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                        flushAllUsersCommand.Transaction = transaction;

                        try
                        {
                            int result = flushAllUsersCommand.ExecuteNonQuery();
                            transaction.Commit(System.Data.SqlServerCe.CommitMode.Immediate);
                            return result;
                        }
                        catch
                        {
                            transaction.Rollback();
                            return 0;
                        }
                    }
                    finally
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            if (flushAllUsersCommand.Connection.State == System.Data.ConnectionState.Open)
                                flushAllUsersCommand.Connection.Close();
                    }
                }


                /// <summary>
                /// Deletes the user logins.
                /// </summary>
                public void ExecuteUserMachineLoginsDelete(string userName, string machineName)
                {
                    System.Data.SqlServerCe.SqlCeCommand userLoginsDeleteCommand = UserMachineLoginsDeleteCommand;

                    try
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            userLoginsDeleteCommand.Connection.Open();

                        System.Data.SqlServerCe.SqlCeTransaction transaction = userLoginsDeleteCommand.Connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                        userLoginsDeleteCommand.Transaction = transaction;

                        userLoginsDeleteCommand.Parameters["@username"].Value = userName;
                        userLoginsDeleteCommand.Parameters["@machinename"].Value = machineName;

                        try
                        {
                            userLoginsDeleteCommand.ExecuteNonQuery();
                            transaction.Commit(System.Data.SqlServerCe.CommitMode.Immediate);
                        }
                        catch
                        {
                            transaction.Rollback();
                        }
                    }
                    finally
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            if (userLoginsDeleteCommand.Connection.State == System.Data.ConnectionState.Open)
                                userLoginsDeleteCommand.Connection.Close();
                    }
                }

                /// <summary>
                /// Logs in a new login.
                /// </summary>
                public void ExecuteLogin(string userName, string machineName)
                {
                    System.Data.SqlServerCe.SqlCeCommand loginCommand = LoginCommand;

                    try
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            loginCommand.Connection.Open();

                        System.Data.SqlServerCe.SqlCeTransaction transaction = loginCommand.Connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                        loginCommand.Transaction = transaction;

                        loginCommand.Parameters["@uid"].Value = System.Guid.NewGuid().ToString();
                        loginCommand.Parameters["@username"].Value = userName;
                        loginCommand.Parameters["@machinename"].Value = machineName;

                        try
                        {
                            loginCommand.ExecuteNonQuery();
                            transaction.Commit(System.Data.SqlServerCe.CommitMode.Immediate);
                        }
                        catch
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                    finally
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            if (loginCommand.Connection.State == System.Data.ConnectionState.Open)
                                loginCommand.Connection.Close();
                    }
                }

                public bool ExecutePingLogin(string userName,string machineName)
                {
                    System.Data.SqlServerCe.SqlCeCommand pingLoginCommand = PingLoginCommand;

                    try
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            pingLoginCommand.Connection.Open();

                        System.Data.SqlServerCe.SqlCeTransaction transaction = pingLoginCommand.Connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                        pingLoginCommand.Transaction = transaction;

                        pingLoginCommand.Parameters["@username"].Value = userName;
                        pingLoginCommand.Parameters["@machinename"].Value = machineName;

                        try
                        {
                            int returnValue = pingLoginCommand.ExecuteNonQuery();
                            transaction.Commit(System.Data.SqlServerCe.CommitMode.Immediate);

                            if (returnValue > 0)
                                return true;
                            else
                                return false; 

                        }
                        catch
                        {
                            transaction.Rollback();
                            return false;
                        }
                    }
                    finally
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            if (pingLoginCommand.Connection.State == System.Data.ConnectionState.Open)
                                pingLoginCommand.Connection.Close();
                    }
                }

                /// <summary>
                /// Gets the user machine logins count.
                /// </summary>
                public int ExecuteUserMachineLoginsCount(string userName, string machineName)
                {
                    System.Data.SqlServerCe.SqlCeCommand userLoginsCountCommand = UserMachineLoginsCountCommand;

                    try
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            userLoginsCountCommand.Connection.Open();

                        userLoginsCountCommand.Parameters["@username"].Value = userName;
                        userLoginsCountCommand.Parameters["@machinename"].Value = machineName;

                        System.Data.SqlServerCe.SqlCeResultSet resultSet = userLoginsCountCommand.ExecuteResultSet(System.Data.SqlServerCe.ResultSetOptions.Scrollable);

                        if (resultSet.HasRows)
                        {
                            if (resultSet.ReadFirst())
                            {
                                int loginsCount = resultSet.GetInt32(0);
                                resultSet.Close();
                                return loginsCount;
                            }
                            else
                            {
                                resultSet.Close();
                                return -1;
                            }
                        }
                        else
                        {
                            resultSet.Close();
                            return -1;
                        }

                    }
                    finally
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            if (userLoginsCountCommand.Connection.State == System.Data.ConnectionState.Open)
                                userLoginsCountCommand.Connection.Close();
                    }
                }

                /// <summary>
                /// Gets the user count.
                /// </summary>
                public int ExecuteUserCount()
                {
                    System.Data.SqlServerCe.SqlCeCommand userCountCommand = UserCountCommand;

                    try
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            userCountCommand.Connection.Open();

                        System.Data.SqlServerCe.SqlCeResultSet resultSet = userCountCommand.ExecuteResultSet(System.Data.SqlServerCe.ResultSetOptions.Scrollable);

                        if (resultSet.HasRows)
                        {
                            if (resultSet.ReadFirst())
                            {
                                int loginsCount = resultSet.GetInt32(0);
                                resultSet.Close();
                                return loginsCount;
                            }
                            else
                            {
                                resultSet.Close();
                                return -1;
                            }
                        }
                        else
                        {
                            resultSet.Close();
                            return -1;
                        }

                    }
                    finally
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            if (userCountCommand.Connection.State == System.Data.ConnectionState.Open)
                                userCountCommand.Connection.Close();
                    }
                }

                /// <summary>
                /// Gets a list of all users.
                /// </summary>
                public List<LoginUser> ExecuteGetUsers()
                {
                    System.Data.SqlServerCe.SqlCeCommand getUsersCommand = GetUsersCommand;

                    try
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            getUsersCommand.Connection.Open();

                        System.Data.SqlServerCe.SqlCeResultSet resultSet = getUsersCommand.ExecuteResultSet(System.Data.SqlServerCe.ResultSetOptions.Scrollable);

                        List<LoginUser> users = new List<LoginUser>();

                        while (resultSet.Read())
                        {
                            var user = new LoginUser();

                            user.UserID = resultSet.GetString(resultSet.GetOrdinal("UID")).Trim();
                            user.UserName = resultSet.GetString(resultSet.GetOrdinal("UserName")).Trim();
                            user.MachineName = resultSet.GetString(resultSet.GetOrdinal("MachineName")).Trim();
                            user.LoginDate = resultSet.GetDateTime(resultSet.GetOrdinal("LoginDate"));
                            user.PingDate = resultSet.GetDateTime(resultSet.GetOrdinal("PingDate"));

                            users.Add(user);
                        }

                        resultSet.Close();

                        return users;
                    }
                    finally
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            if (getUsersCommand.Connection.State == System.Data.ConnectionState.Open)
                                getUsersCommand.Connection.Close();
                    }
                }

                /// <summary>
                /// Gets the login userid.
                /// </summary>
                /// <param name="userName">Name of the user.</param>
                /// <param name="machineName">Name of the machine.</param>
                public string ExecuteGetLoginUserID(string userName, string machineName)
                {
                    System.Data.SqlServerCe.SqlCeCommand loginUserIDCommand = UserLoginUserIDCommand;

                    try
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            loginUserIDCommand.Connection.Open();

                        loginUserIDCommand.Parameters["@username"].Value = userName;
                        loginUserIDCommand.Parameters["@machinename"].Value = machineName;

                        System.Data.SqlServerCe.SqlCeResultSet resultSet = loginUserIDCommand.ExecuteResultSet(System.Data.SqlServerCe.ResultSetOptions.Scrollable);

                        if (resultSet.HasRows)
                        {
                            if (resultSet.ReadFirst())
                            {
                                string uid = resultSet.GetString(0); // Assume the UID position, as its the only value returned in the query
                                resultSet.Close();
                                return uid;
                            }
                            else
                            {
                                resultSet.Close();
                                return "";
                            }
                        }
                        else
                        {
                            resultSet.Close();
                            return "";
                        }

                    }
                    finally
                    {

#if !WINDOWS_PHONE
                        if (!_databaseEngine.UseConnectionPooling)
#endif
                            if (loginUserIDCommand.Connection.State == System.Data.ConnectionState.Open)
                                loginUserIDCommand.Connection.Close();
                    }
                }

            }
            /// <summary>
            /// Local delegate to be used with our events
            /// </summary>
            /// <param name="e"><see cref="LoginUserEventArg" /> object for the event.</param>
            public delegate void UserLoginEventHandler(LoginUserEventArg e);

            /// <summary>
            /// Local delegate to be used with our events
            /// </summary>
            /// <param name="e"><see cref="LoginUserEventArg" /> object for the event.</param>
            public delegate void UserLogoutEventHandler(LoginUserEventArg e);

        }

        public class ConnectionPoolChangedEventArgs
        {
            public int OpenedConnectionsCount { get; set; }


        }

        public class UserCountChangedEventArgs
        {
            /// <summary>
            /// Used only for the client side to be able to send the order of the event
            /// </summary>
            public int OrderNumber { get; set; }
            public int UserCount { get; set; }
        }

        // Insert / Update
        public class InsertEventArg
        {
            public string Page { get; set; }

        }

        // Delete
        public class DeleteEventArg
        {
            public string Page { get; set; }

        }

        public class LoginPingEventArg
        {
            public LoginUser User { get; set; }
        }

        #endregion

        /// <summary>
        /// Local delegate to be used with our events.
        /// </summary>
        /// <param name="e"><see cref="DeleteEventArg" /> object for the event.</param>
        public delegate void DeleteEventHandler(DeleteEventArg e);

        /// <summary>
        /// Local delegate to be used with our events.
        /// </summary>
        /// <param name="e"><see cref="LoginUserEventArg" /> object for the event.</param>
        public delegate void IdleUsersDeletedEventHandler(LoginUserEventArg e);

        /// <summary>
        /// Local delegate to be used with our events.
        /// </summary>
        /// <param name="e"><see cref="InsertEventArg" /> object for the event.</param>
        public delegate void InsertEventHandler(InsertEventArg e);

        /// <summary>
        /// Local delegate to be used with our events.
        /// </summary>
        /// <param name="e"><see cref="LogEntryCreatedEventArgs" /> object for the event.</param>
        public delegate void LogEntryCreatedEventHandler(LogEntryCreatedEventArgs e);

        /// <summary>
        /// Local delegate to be used with our events.
        /// </summary>
        /// <param name="e"><see cref="LoginPingEventArg" /> object for the event.</param>
        public delegate void LoginPingEventHandler(LoginPingEventArg e);

        /// <summary>
        /// Local delegate to be used with our events.
        /// </summary>
        public delegate void OnConnectionPoolChangedEventHandler(ConnectionPoolChangedEventArgs e);

        /// <summary>
        /// Local delegate to be used with our events.
        /// </summary>
        public delegate void OnUserCountChangedEventHandler(UserCountChangedEventArgs e);

    }

    public class LoginUsers : ExObservableCollection<Database.LoginUser>
    {
        public LoginUsers()
        {

        }

        public List<string> ToList()
        {
            List<string> list = new List<string>();

            foreach (Database.LoginUser x in Items)
            {
                list.Add(string.Format("{0}@{1}", x.UserName, x.MachineName));
            }

            return list;
        }

    }
}
