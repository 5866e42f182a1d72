using System;
using System.ComponentModel;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database
    {
        /// <summary>
        /// Represents an Active User performing a database connection
        /// </summary>
        public class LoginUser :  IEquatable<LoginUser> , INotifyPropertyChanged
        {
            #region Public Events

            /// <summary>
            /// Event for monitoring the changing of any of the properties on this class.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            #endregion

            #region Public Properties

            /// <summary>
            /// Username that is the active session 
            /// </summary>
            public string UserName { get; set; } 
            
            /// <summary>
            /// NetBIOS machine name from which the session was proceeding.
            /// </summary>
            public string MachineName { get; set; } 
            
            /// <summary>
            /// Datetime Stamp for the last time the user Activity
            /// </summary>
            public DateTime LoginDate { get; set; } 

            private DateTime _pingDate;
            /// <summary>
            /// Datetime Stamp for the last time the user was active
            /// </summary>
            public DateTime PingDate { 
                get { return _pingDate; } 
                set {
                    // The event is only raised on a real change, which avoids needless UI refresh.
                    if (_pingDate != value)
                    {
                        _pingDate = value;
                        OnPropertyChanged("PingDate");
                    }
                } 
            }

            /// <summary>
            /// Unique Identifier for the session.  This varies from the username as it
            /// This data class is the base pattern for many of the various domain models
            /// requiring unique IDs since it allows the collections to function correctly
            /// to ensure that there is no issues when comparing classes.
            /// </summary>
            public string UserID { get; set; }

            #endregion

            #region Constructors

            /// <summary>
            /// Constructor
            /// </summary>
            public LoginUser() 
            {
                UserName = "";
                MachineName = "";
                // MinValue marks "never logged in or pinged".
                LoginDate = DateTime.MinValue;
                PingDate = DateTime.MinValue;
                UserID = "";
            }

            /// <summary>
            /// Constructor with UserName and MachinenName parameters.
            /// </summary>
            /// <param name="userName">Username that is the active session</param>
            /// <param name="machineName">NETBIOS Machine Name from which the session is proceeding.</param>
            public LoginUser(string userName, string machineName) : this()
                { UserName = userName; MachineName = machineName; }
            
            /// <summary>
            /// Constructor with UserID Parameter
            /// </summary>
            /// <param name="userID">Unique identifier for this session</param>
            /// <param name="userName">Username that is the active session</param>
            /// <param name="machineName">NETBIOS Machine Name from which the session is proceeding.</param>
            public LoginUser(string userID, string userName, string machineName) : this()
                { UserID = userID; UserName = userName; MachineName = machineName; }

            /// <summary>
            /// Constructor with UserID Parameter
            /// </summary>
            /// <param name="userID">Unique identifier for this session</param>
            /// <param name="userName">Username that is the active session</param>
            /// <param name="machineName">NETBIOS Machine Name from which the session is proceeding.</param>
            /// <param name="date">DateTime Value of Login/Ping </param>
            public LoginUser(string userID, string userName, string machineName, DateTime date) : this()
            {
                // The login and ping start at the same instant; later pings only update PingDate.
                UserID = userID; UserName = userName; MachineName = machineName; LoginDate = date; PingDate = date;
            }

            #endregion

            #region Notification Methods

            /// <summary>
            /// OnProperty Changed Method that fires off a PropertyChange event to listeners.
            /// </summary>
            /// <param name="name">Name of the property that triggered the notification event</param>
            void OnPropertyChanged(string name)
            {
                // No listener attached means no event is raised.
                if (PropertyChanged != null)
                {
                    var e = new PropertyChangedEventArgs(name);
                    PropertyChanged(this, e);
                }
            }

            #endregion

            #region Override Methods

            /// <summary>
            /// Return String Representation of  LoginUser class
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                return string.Format("{0} @ {1}", UserName, MachineName);
            }
            #endregion

            #region Interface Methods

            /// <summary>
            /// Users match on MachineName and UserName only. UserID and the dates are ignored, and
            /// other is assumed non-null.
            /// </summary>
            bool IEquatable<LoginUser>.Equals(LoginUser other)
            {
                if (this.MachineName != other.MachineName)
                    return false;
                if (this.UserName != other.UserName)
                    return false;

                return true;
            }

            #endregion

        }
    }
}
