namespace SYTAREXLib
{
    /// <summary>
    /// The form in which an item is kept in the queue's JSON store.
    /// </summary>
    public class SYTAREXSimpleQueueItem
    {
        public string format { get; set; }
        public string FilePath { get; set; }
        public string Source { get; set; }
    }
}
