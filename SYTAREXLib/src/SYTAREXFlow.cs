using System;
using System.Threading;
using ETUtil;

namespace SYTAREXLib
{
    /// <summary>
    /// The flow a queue runs each item through, on the flow's own thread. The plain flow hands the
    /// item to its UI device (callFlow, then joinFlow gives the status); an item without a device
    /// succeeds. Status 0 is success and 1 is error; an exception in the flow gives 1.
    /// </summary>
    public class SYTAREXFlow
    {
        public MarkaBunkerConnector.MarkaBunker bunker { get; set; }
        public Thread thread { get; protected set; }
        public SYTAREXQueueItem queueitem { get; protected set; }
        public int status { get; protected set; }

        public void Start(SYTAREXQueueItem queueitem)
        {
            this.queueitem = queueitem;
            this.thread = new Thread(new ThreadStart(Run));
            this.thread.Start();
        }

        public int Join()
        {
            this.thread.Join();
            return this.status;
        }

        public void Run()
        {
            try
            {
                this.status = Execute(this.queueitem);
            }
            catch (Exception ex)
            {
                EventLogHelper.LogEvent(3120, System.Diagnostics.EventLogEntryType.Error, string.Format("FLOW ERROR: {0}\r\n{1}", ex.Message, ex.StackTrace));
                this.status = 1;
            }
        }

        protected virtual int Execute(SYTAREXQueueItem queueitem)
        {
            if (queueitem.device == null)
            {
                return 0;
            }
            queueitem.device.callFlow(queueitem);
            return queueitem.device.joinFlow();
        }
    }
}
