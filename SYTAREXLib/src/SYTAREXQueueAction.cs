namespace SYTAREXLib
{
    /// <summary>
    /// What the queue's caller runs on an item once its flow has finished: the action on status 0,
    /// the error action on status 1.
    /// </summary>
    public interface SYTAREXQueueAction
    {
        void Execute(SYTAREXQueueItem queueitem);
    }
}
