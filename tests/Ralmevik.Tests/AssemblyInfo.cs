using Xunit;

// The add-in keeps its state in statics (ApplicationManager, the findings lists), as Office runs it on one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
