using System;
using System.Configuration;
using System.Diagnostics;

namespace ETUtil
{
    /// <summary>
    /// Writes the library's notices to the event log, under a source named after the running
    /// program. Under Mono, MONO_EVENTLOG_TYPE=local:&lt;dir&gt; keeps the entries as files.
    /// </summary>
    public static class EventLogHelper
    {
        public static void LogEvent(int id, EventLogEntryType type, string message)
        {
            try
            {
                string source = AppDomain.CurrentDomain.FriendlyName;
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
                EventLog.WriteEntry(source, message, type, id);
            }
            catch (Exception ex)
            {
                TxtLog.Debug(string.Format("EVENTLOG {0} {1}: {2} ({3})", id, type, message, ex.Message));
            }
        }

        /// <summary>
        /// Writes only when level reaches the threshold in the program's appSettings key
        /// "EventLogDebugLevel" (1 when absent), so level 0 ticks stay out by default.
        /// </summary>
        public static void DebugLogEvent(int level, int id, EventLogEntryType type, string message)
        {
            int threshold;
            if (!int.TryParse(ConfigurationManager.AppSettings["EventLogDebugLevel"], out threshold))
            {
                threshold = 1;
            }
            if (level >= threshold)
            {
                LogEvent(id, type, message);
            }
        }
    }
}
