using System;
using System.Linq;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database
    {
        /// <summary>
        /// Event Handler Args that are referenced by a the database when the connected users list
        /// changes in a significant way.
        /// </summary>
        public class LoginUserEventArg
        {
            /// <summary>
            /// UserID effected
            /// </summary>
            public string UserID { get; set; }

            /// <summary>
            /// Username that created the database event (e.g. "Login" or "Exit")
            /// </summary>
            public string UserName { get; set; }

            /// <summary>
            /// Machine Name from which the UserName changed the database.
            /// </summary>
            public string MachineName { get; set; }

            /// <summary>
            /// Date that the eent occured.
            /// </summary>
            public DateTime Date { get; set; }
        }
    }
}
