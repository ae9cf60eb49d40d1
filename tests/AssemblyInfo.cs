using Xunit;

// The window tests share one display and one Windows Forms thread model: run the tests one at a
// time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
