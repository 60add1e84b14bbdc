using System;
using System.IO;
using System.Threading;
using COMPANYTECDT433Connector;
using GERTECMT720Connector;
using ETUtil;

namespace SYTAREXLib
{
    /// <summary>
    /// The flow of a terminal's queue. An item's RawSource is "option;nozzle". After the device
    /// part, the nozzle's volume totals are read from the concentrator and the sale is saved as
    /// &lt;savedsalesdir&gt;\&lt;savedsalesprefix&gt;&lt;time&gt;.txt holding "option;nozzle;volume".
    /// A failed device part or reading gives status 1.
    /// </summary>
    public class ICCGERTECFlow : SYTAREXFlow
    {
        public COMPANYTECDT433 companytec { get; protected set; }
        public string savedsalesprefix { get; protected set; }
        public string savedsalesdir { get; protected set; }

        public ICCGERTECFlow(COMPANYTECDT433 companytec, string savedsalesprefix, string savedsalesdir)
        {
            this.companytec = companytec;
            this.savedsalesprefix = savedsalesprefix;
            this.savedsalesdir = savedsalesdir;
        }

        protected override int Execute(SYTAREXQueueItem queueitem)
        {
            int status = base.Execute(queueitem);
            if (status != 0)
            {
                return status;
            }
            string[] sale = queueitem.RawSource.Split(';');
            int volume = this.companytec.ReadTotalsVolume(sale[1]);
            if (volume < 0)
            {
                EventLogHelper.LogEvent(7210, System.Diagnostics.EventLogEntryType.Error, string.Format("CONCENTRATOR ERROR {0} ON NOZZLE {1}", volume, sale[1]));
                return 1;
            }
            string filepath = Path.Combine(this.savedsalesdir, string.Format("{0}{1:yyyyMMddHHmmssfff}.txt", this.savedsalesprefix, DateTime.Now));
            File.WriteAllText(filepath, string.Format("{0};{1}", queueitem.RawSource, volume));
            return 0;
        }
    }

    /// <summary>
    /// A terminal's dialogue: the loyalty menu, then the nozzle, then the sale goes into the
    /// terminal's queue with this flow as its device, and the menu returns once the queue is done
    /// with it. callFlow shows "Aguarde..." from the queue's flow; joinFlow is 1 when the terminal
    /// could not be written to.
    /// </summary>
    public class ICCGERTECMIBCFlow : GERTECMT720Flow, SYTAREXFlowUIDevice
    {
        public COMPANYTECDT433 companytec { get; protected set; }
        public SYTAREXQueue queue { get; set; }
        public object Attachment1 { get; set; }
        public object Attachment2 { get; set; }
        public object Attachment3 { get; set; }
        public object Attachment4 { get; set; }
        public object Attachment5 { get; set; }
        private int joinstatus;

        public ICCGERTECMIBCFlow(GERTECMT720 terminal, COMPANYTECDT433 companytec, SYTAREXQueue queue) : base(terminal)
        {
            this.companytec = companytec;
            this.queue = queue;
        }

        public override void Run()
        {
            while (this.isRunning)
            {
                Show(1, "1 - Com Fidelização");
                Show(2, "2 - Sem Fidelização");
                char key;
                do
                {
                    key = WaitKey();
                } while (key != '\0' && key != '1' && key != '2');
                if (key == '\0')
                {
                    break;
                }
                Show(1, string.Format("Opção {0}", key));
                string nozzle = "";
                Show(2, "Bico: ");
                while (nozzle.Length < 2)
                {
                    char digit = WaitKey();
                    if (digit == '\0')
                    {
                        return;
                    }
                    if (char.IsDigit(digit))
                    {
                        nozzle += digit;
                        Show(2, "Bico: " + nozzle);
                    }
                }
                this.queue.EnqueueStr("txt/venda", null, string.Format("{0};{1}", key, nozzle), this);
                while (this.isRunning && this.queue.Size() > 0)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void callFlow(SYTAREXQueueItem queueitem)
        {
            this.joinstatus = Show(2, "Aguarde...") < 0 ? 1 : 0;
        }

        public int joinFlow()
        {
            return this.joinstatus;
        }
    }
}
