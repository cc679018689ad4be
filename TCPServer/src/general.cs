using System;
using System.Diagnostics;

namespace TCP_Server
{
    public static class general
    {
        /// <summary>
        /// Writes the error to the Application event log under the source EPOS-WISE.
        /// </summary>
        public static void ErrorHandler(Exception ex)
        {
            if (!EventLog.SourceExists("EPOS-WISE"))
            {
                EventLog.CreateEventSource("EPOS-WISE", "Application");
            }
            EventLog.WriteEntry("EPOS-WISE", ex.ToString(), EventLogEntryType.Error);
        }
    }
}
