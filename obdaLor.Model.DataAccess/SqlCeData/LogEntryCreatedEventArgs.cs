namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database
    {
        /// <summary>
        /// Event Handler Arguments for a creation of a Log Entry
        /// </summary>
        public class LogEntryCreatedEventArgs
        {
            /// <summary>
            /// Log Entry that was created
            /// </summary>
            public EventLogCollectionItem LogEntry { get; set; }


        }
    }
}
