/*
 * Pure decision helpers for persistence: they choose between a primary and a durable snapshot,
 * advance revision counters, gate daily steps and takeout-order saves, and plan how transient cart
 * lines return to shelves. The class holds no fields, so callers pass in what they have read and
 * act on the returned values.
 */
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public readonly record struct TransientCartLine(
    int LineIndex,
    string? ShelfInstanceId,
    string? BatchId,
    int Quantity,
    bool IsServiceFee);

public readonly record struct TransientCartReturnOperation(
    int LineIndex,
    string ShelfInstanceId,
    string? BatchId,
    int Quantity,
    bool CreateBatch);

public sealed record TransientCartReturnPlan(
    TransientCartReturnOperation[] Returns,
    int[] MissingShelfLineIndexes);

public static class PersistenceLifecycleAlgorithms
{
    public static bool ShouldPersistTakeoutOrder(TakeoutOrderStatus status)
    {
        // Any status except the enum's default value is saved.
        return status != default;
    }

    public static int SelectProgressSnapshotIndex(PersistenceSnapshotStamp primary, PersistenceSnapshotStamp durable)
    {
        // Differing revisions decide, unless both are zero or below; for example, primary 3 and
        // durable 5 picks the durable snapshot (1).
        if (primary.Revision != durable.Revision && (primary.Revision > 0L || durable.Revision > 0L))
        {
            return (durable.Revision > primary.Revision) ? 1 : 0;
        }

        // Equal revisions fall back to save time, and a tie picks the primary snapshot (0).
        return (durable.PersistedUtcTicks > primary.PersistedUtcTicks) ? 1 : 0;
    }

    public static bool ShouldRunDailyStep(int lastProcessedDay, int currentDay)
    {
        // A negative day never runs; any change of day, including a backward one, runs once.
        return currentDay >= 0 && lastProcessedDay != currentDay;
    }

    public static long NextRevision(long currentRevision)
    {
        // Saturates instead of overflowing.
        if (currentRevision >= long.MaxValue)
        {
            return long.MaxValue;
        }

        // Negative revisions restart from zero, so -5 gives 1.
        return Math.Max(0L, currentRevision) + 1L;
    }

    public static bool ShouldUsePrimaryShelves(bool primarySnapshotExists)
    {
        return primarySnapshotExists;
    }

    public static bool DidAnyPersistenceWriteSucceed(bool primaryWriteSucceeded, bool durableWriteSucceeded)
    {
        return primaryWriteSucceeded || durableWriteSucceeded;
    }

    public static TransientCartReturnPlan PlanTransientCartReturns(
        IEnumerable<PersistentShelfInventory> shelves,
        IEnumerable<TransientCartLine> cartLines)
    {
        // Case-insensitive map from shelf id to its known batch ids; repeated shelf entries merge
        // into one set.
        Dictionary<string, HashSet<string>> shelfBatches = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (PersistentShelfInventory shelf in shelves)
        {
            if (string.IsNullOrWhiteSpace(shelf.ShelfInstanceId))
            {
                continue;
            }

            if (!shelfBatches.TryGetValue(shelf.ShelfInstanceId, out HashSet<string>? batchIds))
            {
                batchIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                shelfBatches[shelf.ShelfInstanceId] = batchIds;
            }

            foreach (string batchId in shelf.BatchIds)
            {
                if (!string.IsNullOrWhiteSpace(batchId))
                {
                    batchIds.Add(batchId);
                }
            }
        }

        List<TransientCartReturnOperation> returns = new List<TransientCartReturnOperation>();
        List<int> missingShelfLineIndexes = new List<int>();
        foreach (TransientCartLine cartLine in cartLines)
        {
            // Fee lines and empty quantities are dropped silently, not reported as missing.
            if (cartLine.IsServiceFee || cartLine.Quantity <= 0)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(cartLine.ShelfInstanceId) || !shelfBatches.TryGetValue(cartLine.ShelfInstanceId, out HashSet<string>? shelfBatchIds))
            {
                missingShelfLineIndexes.Add(cartLine.LineIndex);
                continue;
            }

            // HashSet.Add is true only the first time, so with two lines for new batch "A" on one
            // shelf, the first creates it and the second joins it; a blank batch id always
            // creates.
            bool createBatch = string.IsNullOrWhiteSpace(cartLine.BatchId) || shelfBatchIds.Add(cartLine.BatchId);
            returns.Add(new TransientCartReturnOperation(cartLine.LineIndex, cartLine.ShelfInstanceId, cartLine.BatchId, cartLine.Quantity, createBatch));
        }

        return new TransientCartReturnPlan(returns.ToArray(), missingShelfLineIndexes.ToArray());
    }
}
