using System;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database
    {
        /// <summary>
        /// Log Entry Item Classs
        /// </summary>
        public class EventLogCollectionItem : IEquatable<EventLogCollectionItem>, IComparable<EventLogCollectionItem>
        {
            /// <summary>
            /// Log Archive Category Enum
            /// </summary>
            public enum EventLogCategoryID { Empty = 0, Error = 1, Info = 2, Warning = 3 }

            /// <summary>
            /// Record ID
            /// </summary>
            public int ID { get; set; }

            /// <summary>
            /// Log Entry GUID
            /// </summary>
            public Guid EntryID { get; set; }

            /// <summary>
            /// Log Entry Category Enum
            /// </summary>
            public EventLogCategoryID Category { get; set; }


            /// <summary>
            /// Log Description
            /// </summary>
            public string Description { get; set; }

            /// <summary>
            /// Generic Object
            /// </summary>
            public object Tag { get; set; }  

            /// <summary>
            /// Log Entry Date
            /// </summary>
            public DateTime Date { get; set; }

            /// <summary>
            /// Exception
            /// </summary>
            public Exception Exception { get; set; }

            /// <summary>
            /// Empty Constructor
            /// </summary>
            public EventLogCollectionItem()
            {
                ID = 0;
                // Every new item gets its own GUID, which is the key used by Equals.
                EntryID = Guid.NewGuid();
                // New items default to Info, not Empty.
                Category = EventLogCategoryID.Info;
                Description = "";
                Tag = null;
                // Date is local time here, but Insert stores server time instead.
                Date = DateTime.Now;
                Exception = null;
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="id">Database ID</param>
            /// <param name="entryID">Log Entry GUID</param>
            /// <param name="category">Log Entry Category</param>
            /// <param name="description">Log Entry Description</param>
            /// <param name="tag">Generic Object</param>
            public EventLogCollectionItem(int id, Guid entryID, EventLogCategoryID category, string description, Object tag)
            {
                ID = id;
                EntryID = entryID;
                Category = category;
                Description = description;
                Tag = tag;
                // Exception is left null by default.
                Date = DateTime.Now;
            }

            /// <summary>
            /// Combines the exception messages with the Description message
            /// </summary>
            public void ExpandDescription()
            {
                // This overwrites Description, so calling it twice repeats the original text and
                // the exception detail.
                Description = ExpandedDescription;
            }

            /// <summary>
            /// Expands the exception message with the description message for more detailed log entries
            /// </summary>
            private string ExpandedDescription
            {
                get
                {
                    String desc = "";
                    // A newline is always appended, even when there is no exception.
                    desc += this.Description + Environment.NewLine;

                    if (this.Exception != null)
                    {
                        string message = "";
                        ExpandExceptionMsg(ref message, this.Exception);
                        // The detail line is added only when at least one message was gathered.
                        if (message != String.Empty)
                        {
                            desc += "Error Detail: " + message;
                        }
                    }

                    return desc;
                }
            }


            /// <summary>
            /// Recursive method that builds a description of the exceptions that have be captured.
            /// </summary>
            /// <param name="message">String to which the Exception Message will append</param>
            /// <param name="e">Exception to extract</param>
            private void ExpandExceptionMsg(ref String message, Exception e)
            {
                // Example: an outer "A" over an inner "B" gives "A\nB\n". Messages are listed from
                // outermost to innermost.
                message += e.Message + Environment.NewLine;
                if (e.InnerException != null)
                {
                    ExpandExceptionMsg(ref message, e.InnerException);
                }
            }

            #region Interfaces

            /// <summary>
            /// Equality is by EntryID only; other is assumed non-null. GetHashCode is not
            /// overridden, so hashed collections do not use this equality.
            /// </summary>
            bool IEquatable<EventLogCollectionItem>.Equals(EventLogCollectionItem other)
            {
                if (this.EntryID == other.EntryID)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Items are ordered by Date only, so entries with the same time compare as equal.
            /// </summary>
            int IComparable<EventLogCollectionItem>.CompareTo(EventLogCollectionItem other)
            {
                if (this.Date == other.Date)
                    return 0;
                else if (this.Date < other.Date)
                    return -1;
                else
                    return 1;
            }

            #endregion
        }
    }
}
