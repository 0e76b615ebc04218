using Xunit;
using Xunit.Abstractions;

// The mod keeps static state and the game's graphics device lives on one thread: no parallel tests,
// and the test classes run in one fixed order (by name), so what one leaves behind is the same each run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.CollectionsByName", "Tests")]

namespace Tests;

public sealed class CollectionsByName : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        => testCollections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);
}
