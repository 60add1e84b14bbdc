/*
 * Shared test helpers: polling until a condition holds or times out, counting matching event log
 * entries, and a queue action that only keeps its items.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SYTAREXLib;

namespace Tests
{
    /// <summary>Records the items it is run on.</summary>
    public class RecordingAction : SYTAREXQueueAction
    {
        /// <summary>
        /// A ConcurrentQueue, so a test can read the items while another thread adds them.
        /// </summary>
        public ConcurrentQueue<SYTAREXQueueItem> items = new ConcurrentQueue<SYTAREXQueueItem>();

        public void Execute(SYTAREXQueueItem queueitem)
        {
            items.Enqueue(queueitem);
        }
    }

    public static class Helpers
    {
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked every 100 ms; true is returned as soon as it holds, false
            // once more than the limit has passed, 10 s by default.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Event log entries since a time (MONO_EVENTLOG_TYPE=local:dir under Mono) that hold text.</summary>
        public static int EventLogCount(DateTime since, string text)
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Count(e => e.TimeGenerated >= since && e.Message.Contains(text));
        }
    }
}
