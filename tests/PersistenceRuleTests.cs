/*
 * Checks the pure rules behind the mod's saving lifecycle without a running game: when the daily
 * step runs, which of two saved progress snapshots is loaded, how the revision counter advances,
 * and how cart lines that were never bought are planned back onto their shelves.
 */
using CommercializationOfStardewValley.Services;
using Xunit;

namespace Tests;

public class PersistenceRuleTests
{
    [Fact]
    public void DailyStepRunsOnceADayAndRetriesAfterAFailedDay()
    {
        // The first argument is the last processed day and the second the current one; with no day
        // processed yet, day 0 runs.
        Assert.True(PersistenceLifecycleAlgorithms.ShouldRunDailyStep(-1, 0));
        Assert.False(PersistenceLifecycleAlgorithms.ShouldRunDailyStep(5, 5));
        // A day whose step failed left lastProcessedDay behind: the next check runs it again.
        Assert.True(PersistenceLifecycleAlgorithms.ShouldRunDailyStep(4, 5));
        // A current day earlier than the last processed one does not run the step.
        Assert.False(PersistenceLifecycleAlgorithms.ShouldRunDailyStep(4, -1));
    }

    [Fact]
    public void NewerRevisionWinsThenLaterWriteAndTiesKeepPrimary()
    {
        // Revision 5 beats revision 3 even though it was written earlier (100 against 900).
        Assert.Equal(1, PersistenceLifecycleAlgorithms.SelectProgressSnapshotIndex(new(3, 900), new(5, 100)));
        Assert.Equal(0, PersistenceLifecycleAlgorithms.SelectProgressSnapshotIndex(new(0, 100), new(0, 100)));
        Assert.Equal(1, PersistenceLifecycleAlgorithms.SelectProgressSnapshotIndex(new(0, 100), new(0, 200)));
        // A negative revision advances to 1, and the largest revision stays where it is instead of
        // wrapping to a negative number.
        Assert.Equal(1L, PersistenceLifecycleAlgorithms.NextRevision(-4));
        Assert.Equal(long.MaxValue, PersistenceLifecycleAlgorithms.NextRevision(long.MaxValue));
    }

    [Fact]
    public void CartReturnsGoBackToTheirShelfAndCreateAMissingBatchOnce()
    {
        // Only one shelf exists, "shelf-a", and it already holds batch b1.
        var shelves = new[] { new PersistentShelfInventory("shelf-a", new[] { "b1" }) };
        var lines = new[]
        {
            new TransientCartLine(0, "SHELF-A", "b1", 2, false),
            new TransientCartLine(1, "shelf-a", "b2", 1, false),
            new TransientCartLine(2, "shelf-a", "b2", 1, false),
            new TransientCartLine(3, "gone", "b3", 1, false),
            new TransientCartLine(4, "shelf-a", null, 1, true),
        };

        var plan = PersistenceLifecycleAlgorithms.PlanTransientCartReturns(shelves, lines);

        // Five lines give three returns: "SHELF-A" still finds "shelf-a" and b1 needs no new
        // batch, while the first b2 line creates the batch and the second reuses it.
        Assert.Equal(new[] { false, true, false }, plan.Returns.Select(r => r.CreateBatch));
        // Only the line naming shelf "gone" is reported as missing; the batchless line with its
        // flag set yields neither a return nor a missing entry.
        Assert.Equal(new[] { 3 }, plan.MissingShelfLineIndexes);
    }
}
