/*
 * Declares what a flow device must offer: accepting queue items, an integer-returning join, a
 * settable queue, and five attachment slots.
 */
using System.Windows.Forms;

namespace SYTAREXLib
{
    public interface SYTAREXFlowUIDevice
    {
        // call
        void callFlow(SYTAREXQueueItem queueitem);
        // join
        int joinFlow();
        // SYTAREXQueue
        SYTAREXQueue queue { get; set; }

        /// <summary>
        /// Slots are typed object, so readers must cast stored values back.
        /// </summary>
        object Attachment1 { get; set; }

        object Attachment2 { get; set; }

        object Attachment3 { get; set; }

        object Attachment4 { get; set; }

        object Attachment5 { get; set; }
    }
}
