/*
 * Wires the library together in dependency order: the "main" queue is restored before the
 * LinkerMonitor that feeds it, and the concentrator is built before the terminal server that reads
 * through it. The main thread then blocks until Ctrl+C and shuts down in reverse order, stopping
 * the server and the monitor before the queue is unloaded.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using SYTAREXLib;
using SYTAREXLib.MIAT;
using COMPANYTECDT433Connector;

namespace SYTAREXExample
{
    /// <summary>
    /// The library's caller: restores the main queue with actions that print each finished item,
    /// watches the folder that example.json names, serves MT720 terminals on the stand-ins, and
    /// stops them all on Ctrl+C.
    /// </summary>
    internal class Program
    {
        private class PrintAction : SYTAREXQueueAction
        {
            private string outcome;

            public PrintAction(string outcome)
            {
                this.outcome = outcome;
            }

            public void Execute(SYTAREXQueueItem queueitem)
            {
                // Falls back to RawSource when an item has no file path.
                Console.WriteLine("{0}: [{1}] {2}", outcome, queueitem.format, queueitem.FilePath ?? queueitem.RawSource);
            }
        }

        private static void Main(string[] args)
        {
            string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(dir, "example.json")));
            PrintAction action = new PrintAction("processed");
            PrintAction erroraction = new PrintAction("failed");

            SYTAREXQueue.createAndLoadFromStore("main", new SYTAREXFlow(), action, erroraction);
            LinkerMonitor monitor = new LinkerMonitor(config, "main", null, action, erroraction);
            // A single concentrator object, at the config's "concentrator" address, is handed to
            // the terminal server.
            COMPANYTECDT433 companytec = new COMPANYTECDT433(dir + @"\Dll\companytec.dll", (string)config["concentrator"]);
            MIBCTerminalServer server = new MIBCTerminalServer(dir + @"\Dll\pmtg.dll", companytec);
            server.savedsalesdir = (string)config["savedsalesdir"];

            ManualResetEvent stop = new ManualResetEvent(false);
            // Cancelling the event keeps the process alive so the shutdown below runs; the handler
            // only signals the main thread.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            monitor.Start();
            server.Start();
            Console.WriteLine("Watching {0} for {1}, terminals on the MT720 server; Ctrl+C stops.", monitor.searchbasedir, monitor.searchwildcard);
            stop.WaitOne();

            // The queue is unloaded last, after both sources that add to it have stopped.
            server.Stop();
            monitor.Stop();
            SYTAREXQueue.Unload();
        }
    }
}
