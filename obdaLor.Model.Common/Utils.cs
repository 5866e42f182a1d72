using System;
using System.Collections.Generic;

namespace obdaLor.Model.Common
{
    /// <summary>
    /// Resource lookups and exception message helpers shared by every part.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// The string with the given numeric id, looked up through ResourceStrings.
        /// </summary>
        public static string GetResourceString(int id)
        {
            return ResourceStrings.GetString(id.ToString());
        }

        /// <summary>
        /// The string with the given key, looked up through ResourceStrings.
        /// </summary>
        public static string GetResourceString(string key)
        {
            return ResourceStrings.GetString(key);
        }

        /// <summary>
        /// Adds the message of the exception and of each inner exception, outermost first.
        /// </summary>
        public static void ExpandExceptionMsg(ref List<string> exceptionMessages, Exception e)
        {
            for (Exception inner = e; inner != null; inner = inner.InnerException)
            {
                exceptionMessages.Add(inner.Message);
            }
        }

        /// <summary>
        /// The messages of the exception and its inner exceptions, one per line.
        /// </summary>
        public static string ExpandExceptionToParagraphString(this Exception ex)
        {
            List<string> messages = new List<string>();
            ExpandExceptionMsg(ref messages, ex);
            return string.Join(Environment.NewLine, messages);
        }
    }
}
