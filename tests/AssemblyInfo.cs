// The mod keeps static state and the game's graphics device lives on one thread: no parallel tests.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
