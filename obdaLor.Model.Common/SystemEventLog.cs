using System.Diagnostics;

namespace obdaLor.Model.Common
{
    /// <summary>
    /// Writes to the system's Application event log.
    /// </summary>
    public static class SystemEventLog
    {
        private const string Source = "Application";

        public static void WriteEntry(string message, EventLogEntryType type)
        {
            EventLog.WriteEntry(Source, message, type);
        }
    }
}
