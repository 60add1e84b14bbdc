using Xunit;

// The tests share SYTAREXQueue.mainQueue and the Work folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
