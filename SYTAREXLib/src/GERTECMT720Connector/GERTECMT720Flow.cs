using System.Text;
using System.Threading;

namespace GERTECMT720Connector
{
    /// <summary>
    /// A terminal's flow, run on its own thread from Start until Stop. Derived flows put the
    /// terminal's dialogue in Run.
    /// </summary>
    public class GERTECMT720Flow
    {
        public GERTECMT720 terminal { get; protected set; }
        public bool isRunning { get; protected set; }
        public Thread thread { get; protected set; }

        public GERTECMT720Flow(GERTECMT720 terminal)
        {
            this.terminal = terminal;
            this.isRunning = false;
        }

        public virtual void Run()
        {
        }

        public void Start()
        {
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

        /// <summary>
        /// Clears the line and writes text at its start; negative when the terminal is gone.
        /// </summary>
        protected int Show(int line, string text)
        {
            terminal.server.mt_dispclrln(terminal.ID, line);
            terminal.server.mt_gotoxy(terminal.ID, line, 1);
            return terminal.server.mt_dispstr(terminal.ID, text);
        }

        /// <summary>
        /// Polls the keypad every 100 ms for the next key; '\0' once the flow is stopped or the
        /// terminal is gone.
        /// </summary>
        protected char WaitKey()
        {
            StringBuilder buffer = new StringBuilder(1);
            while (this.isRunning)
            {
                int key_pressed = terminal.server.mt_getkey(terminal.ID, buffer);
                if (key_pressed > 0)
                {
                    return buffer.ToString()[0];
                }
                if (key_pressed < 0)
                {
                    break;
                }
                Thread.Sleep(100);
            }
            return '\0';
        }
    }
}
