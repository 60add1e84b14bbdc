/*
 * Keeps, for each terminal ID from 0 to 254, a terminal object and its running flow in matching
 * slots of two parallel arrays. A new connection fills both slots and starts the flow. A
 * departure, or the end of the loop after Stop, stops the flow, calls DestroyTerminalFlow and
 * empties the slots, so the ID can connect again with a fresh flow.
 */
using System.Threading;
using ETUtil;

namespace GERTECMT720Connector
{
    /// <summary>
    /// Starts the DLL's terminal server and polls it every period ms: a terminal that connects
    /// gets a GERTECMT720 with its ID and the flow that CreateTerminalFlow gives, run until the
    /// terminal leaves; then the flow is stopped and DestroyTerminalFlow is called. Stop ends the
    /// flows of the terminals still connected the same way.
    /// </summary>
    public abstract class GERTECMT720Server : GERTECMT720RawServer
    {
        public bool isRunning { get; protected set; }
        public Thread thread { get; protected set; }
        public int period { get; set; }
        public GERTECMT720[] terminals { get; protected set; }
        public GERTECMT720Flow[] terminalflows { get; protected set; }

        public GERTECMT720Server(string pathToDll) : base(pathToDll)
        {
            this.isRunning = false;
            this.period = 500;
            // 255 slots indexed by ID; a slot is null while no terminal holds that ID.
            this.terminals = new GERTECMT720[255];
            this.terminalflows = new GERTECMT720Flow[255];
        }

        public abstract GERTECMT720Flow CreateTerminalFlow(GERTECMT720 terminal);

        public abstract bool DestroyTerminalFlow(GERTECMT720 terminal);

        public void Run()
        {
            while (this.isRunning)
            {
                for (int id = 0; id < 255; id++)
                {
                    bool connected = mt_connected(id) > 0;
                    // Only a change against the slot acts, so a terminal that stays connected
                    // keeps its one flow; CreateTerminalFlow must not return null, as Start is
                    // called on its result at once.
                    if (connected && this.terminals[id] == null)
                    {
                        // Level 1 meets the default threshold of 1, so this is written unless
                        // EventLogDebugLevel is set higher.
                        EventLogHelper.DebugLogEvent(1, 7201, System.Diagnostics.EventLogEntryType.Information, string.Format("MT720 TERMINAL CONNECTED: {0}", id));
                        this.terminals[id] = new GERTECMT720(this, id);
                        this.terminalflows[id] = CreateTerminalFlow(this.terminals[id]);
                        this.terminalflows[id].Start();
                    }
                    else if (!connected && this.terminals[id] != null)
                    {
                        EventLogHelper.DebugLogEvent(1, 7202, System.Diagnostics.EventLogEntryType.Information, string.Format("MT720 TERMINAL LEFT: {0}", id));
                        EndTerminal(id);
                    }
                }
                Thread.Sleep(this.period);
            }
            // Ends the terminals still connected when Stop clears isRunning, so Stop's join
            // returns only after their flows have finished.
            for (int id = 0; id < 255; id++)
            {
                if (this.terminals[id] != null)
                {
                    EndTerminal(id);
                }
            }
        }

        private void EndTerminal(int id)
        {
            // Stopping first makes the flow's WaitKey return '\0' and joins its thread, so
            // DestroyTerminalFlow runs after the flow's thread has ended; the slots are cleared
            // last.
            this.terminalflows[id].Stop();
            DestroyTerminalFlow(this.terminals[id]);
            this.terminalflows[id] = null;
            this.terminals[id] = null;
        }

        public void Start()
        {
            if (this.isRunning)
                return;
            // A negative status is only logged; polling starts anyway.
            int status = mt_startserver();
            if (status < 0)
            {
                EventLogHelper.LogEvent(7200, System.Diagnostics.EventLogEntryType.Error, string.Format("MT720 SERVER NOT STARTED: {0}", status));
            }
            this.isRunning = true;
            this.thread = new Thread(new ThreadStart(Run));
            this.thread.Start();
        }

        public void Stop()
        {
            this.isRunning = false;
            this.Join();
        }

        public void Join()
        {
            if (this.thread != null)
            {
                this.thread.Join();
            }
        }
    }
}
