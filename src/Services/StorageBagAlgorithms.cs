/*
 * Keeps a storage bag's contents as an ordered list of batches, each holding a count and a
 * snapshot of one item variant under a sequence number, and transforms them by returning new
 * states. The state-producing operations clone their input, edit the copy, and finish with Commit,
 * which restamps the version, recomputes CommittedTotal and keeps NextSequence above every batch
 * sequence. Display groups bundle batches under a caller-supplied key, and the index-based methods
 * find batches through the sequences those groups record. Merge, the split and extract methods and
 * the reorderings throw through EnsureConservation if the total before differs from the total
 * after.
 */
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public static class StorageBagAlgorithms
{
    /// <summary>
    /// Stamped on states by Clone, NewEmptyState and Commit.
    /// </summary>
    public const int CurrentVersion = 2;

    public static StorageBagStateV2 Create(StorageBagVariantSnapshot snapshot, int count)
    {
        // Negative counts clamp to zero, and zero yields a state with no batches rather than a
        // zero-count batch.
        var total = System.Math.Max(0, count);
        var state = NewEmptyState();
        if (total > 0)
            state.Batches.Add(new StorageBagBatchState { Sequence = state.NextSequence++, Count = total, Snapshot = Clone(snapshot) });
        Commit(state);
        return state;
    }

    /// <summary>
    /// A blank BagId is replaced with a fresh one and NextSequence is raised to at least 1. Null
    /// batches and batches with a null snapshot are dropped, so the clone may hold fewer batches
    /// than the input.
    /// </summary>
    public static StorageBagStateV2 Clone(StorageBagStateV2 state)
    {
        return new StorageBagStateV2
        {
            Version = CurrentVersion,
            BagId = string.IsNullOrWhiteSpace(state.BagId) ? System.Guid.NewGuid().ToString("N") : state.BagId,
            Revision = state.Revision,
            NextSequence = System.Math.Max(1, state.NextSequence),
            ManualOrder = state.ManualOrder,
            CommittedTotal = state.CommittedTotal,
            Batches = (state.Batches ?? new System.Collections.Generic.List<StorageBagBatchState>())
                .Where(batch => batch != null && batch.Snapshot != null)
                .Select(Clone)
                .ToList()
        };
    }

    /// <summary>
    /// Null strings become empty so ExactEquals treats them alike. ModData is copied into a new
    /// ordinal dictionary, or an empty one when null, so a clone never shares it with its source.
    /// </summary>
    public static StorageBagVariantSnapshot Clone(StorageBagVariantSnapshot snapshot)
    {
        return new StorageBagVariantSnapshot
        {
            RuntimeType = snapshot.RuntimeType ?? "",
            QualifiedItemId = snapshot.QualifiedItemId ?? "",
            Name = snapshot.Name ?? "",
            OrderData = snapshot.OrderData ?? "",
            Quality = snapshot.Quality,
            ObjectPrice = snapshot.ObjectPrice,
            ObjectEdibility = snapshot.ObjectEdibility,
            PreserveType = snapshot.PreserveType ?? "",
            PreservedItemId = snapshot.PreservedItemId ?? "",
            TintColor = snapshot.TintColor ?? "",
            ColorSameIndexAsParentSheetIndex = snapshot.ColorSameIndexAsParentSheetIndex,
            ClothingColor = snapshot.ClothingColor ?? "",
            ClothingIsPrismatic = snapshot.ClothingIsPrismatic,
            ModData = new System.Collections.Generic.Dictionary<string, string>(snapshot.ModData ?? new(), System.StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Only positive counts are summed; null batches and zero or negative counts add nothing, and a
    /// null list gives 0.
    /// </summary>
    public static int Total(StorageBagStateV2 state)
    {
        return (state.Batches ?? new System.Collections.Generic.List<StorageBagBatchState>())
            .Where(batch => batch != null && batch.Count > 0)
            .Sum(batch => batch.Count);
    }

    /// <summary>
    /// Brings a possibly null or damaged state into line with carrierStack: bad batches are
    /// dropped, sequences made unique, the total trimmed or topped up to match, and equal
    /// neighbours merged.
    /// </summary>
    public static StorageBagStateV2 ValidateAndRepair(
        StorageBagStateV2? state,
        int carrierStack,
        StorageBagVariantSnapshot fallbackSnapshot)
    {
        var safeCarrier = System.Math.Max(0, carrierStack);
        var repaired = state is null ? NewEmptyState() : Clone(state);
        repaired.Version = CurrentVersion;
        repaired.BagId = string.IsNullOrWhiteSpace(repaired.BagId) ? System.Guid.NewGuid().ToString("N") : repaired.BagId;
        // Clone has already removed null snapshots; this pass also removes zero and negative
        // counts.
        repaired.Batches = repaired.Batches
            .Where(batch => batch != null && batch.Count > 0 && batch.Snapshot != null)
            .Select(Clone)
            .ToList();

        // Example: sequences [1, 1, 2] with NextSequence 1. The first 1 is kept and next becomes
        // 2; the duplicate 1 takes 2, and next becomes 3; the later 2 is now a duplicate and takes
        // 3. NextSequence ends at 4. Adding each assigned number to seen keeps the result unique.
        var seen = new System.Collections.Generic.HashSet<long>();
        var next = System.Math.Max(1, repaired.NextSequence);
        foreach (var batch in repaired.Batches)
        {
            if (batch.Sequence <= 0 || !seen.Add(batch.Sequence))
            {
                while (!seen.Add(next)) next++;
                batch.Sequence = next++;
                continue;
            }

            next = System.Math.Max(next, batch.Sequence + 1);
        }
        repaired.NextSequence = next;

        // Example: a total of 12 against a carrier of 10 removes 2 units from the front, while a
        // total of 7 adds 3.
        var total = Total(repaired);
        if (total > safeCarrier)
            repaired = ConsumeFront(repaired, total - safeCarrier);
        else if (total < safeCarrier)
        {
            // When batches exist the snapshot is the first batch's own, so the test below passes
            // and the first batch grows; a new batch from fallbackSnapshot is inserted only when
            // no batches remain.
            var snapshot = repaired.Batches.FirstOrDefault()?.Snapshot ?? fallbackSnapshot;
            if (repaired.Batches.Count > 0 && ExactEquals(repaired.Batches[0].Snapshot, snapshot))
                repaired.Batches[0].Count += safeCarrier - total;
            else
                repaired.Batches.Insert(0, NewBatch(repaired, snapshot, safeCarrier - total));
        }

        // A merged batch keeps the earlier batch's sequence.
        CoalesceAdjacentExactBatches(repaired);
        Commit(repaired);
        return repaired;
    }

    /// <summary>
    /// Example: capacity 20 with 15 in the target and 8 in the source moves 5 units taken from the
    /// front of the source. Incoming batches get fresh target sequences and go to the end before
    /// coalescing and, unless the target is in manual order, default sorting.
    /// </summary>
    public static StorageBagMergeResult Merge(
        StorageBagStateV2 target,
        StorageBagStateV2 source,
        int targetCapacity,
        System.Func<StorageBagVariantSnapshot, int>? tagCount = null,
        System.Func<StorageBagVariantSnapshot, int>? expiry = null)
    {
        var workingTarget = Clone(target);
        var workingSource = Clone(source);
        var targetTotalBefore = Total(workingTarget);
        var sourceTotalBefore = Total(workingSource);
        var moved = System.Math.Min(System.Math.Max(0, targetCapacity - targetTotalBefore), sourceTotalBefore);
        // Even with nothing to move, both results are committed clones, not the inputs.
        if (moved <= 0)
        {
            Commit(workingTarget);
            Commit(workingSource);
            return new StorageBagMergeResult { Target = workingTarget, Source = workingSource, MovedCount = 0 };
        }

        var split = SplitPrefix(workingSource, moved);
        workingSource = split.Remaining;
        foreach (var extracted in split.Extracted.Batches)
        {
            var incoming = Clone(extracted);
            incoming.Sequence = workingTarget.NextSequence++;
            workingTarget.Batches.Add(incoming);
        }
        CoalesceAdjacentExactBatches(workingTarget);
        if (!workingTarget.ManualOrder)
            SortDefault(workingTarget, tagCount, expiry);
        Commit(workingTarget);
        Commit(workingSource);
        // Compares against totals of the clones taken before any change.
        EnsureConservation(targetTotalBefore + sourceTotalBefore, Total(workingTarget) + Total(workingSource));
        return new StorageBagMergeResult { Target = workingTarget, Source = workingSource, MovedCount = moved };
    }

    /// <summary>
    /// Example: batches of 3 and 5 with amount 4 remove the first batch and leave 4 in the second.
    /// The amount is clamped to 0 through the total, and Revision is not bumped.
    /// </summary>
    public static StorageBagStateV2 ConsumeFront(StorageBagStateV2 state, int amount)
    {
        var working = Clone(state);
        var remaining = System.Math.Clamp(amount, 0, Total(working));
        while (remaining > 0 && working.Batches.Count > 0)
        {
            var first = working.Batches[0];
            var take = System.Math.Min(first.Count, remaining);
            first.Count -= take;
            remaining -= take;
            if (first.Count <= 0) working.Batches.RemoveAt(0);
        }
        Commit(working);
        return working;
    }

    /// <summary>
    /// Example: batches [A:3, B:5] with amount 4 give extracted [A:3, B:1] renumbered from 1, and
    /// remaining [B:4] keeping B's sequence. The extracted state gets a new BagId and the source's
    /// ManualOrder.
    /// </summary>
    public static StorageBagSplitResult SplitPrefix(StorageBagStateV2 state, int amount)
    {
        var remainingState = Clone(state);
        var extracted = NewEmptyState();
        var total = System.Math.Clamp(amount, 0, Total(remainingState));
        var remaining = total;
        while (remaining > 0 && remainingState.Batches.Count > 0)
        {
            var first = remainingState.Batches[0];
            var take = System.Math.Min(first.Count, remaining);
            var copy = Clone(first);
            copy.Sequence = extracted.NextSequence++;
            copy.Count = take;
            extracted.Batches.Add(copy);
            first.Count -= take;
            remaining -= take;
            if (first.Count <= 0) remainingState.Batches.RemoveAt(0);
        }
        remainingState.Revision++;
        extracted.ManualOrder = remainingState.ManualOrder;
        CoalesceAdjacentExactBatches(extracted);
        Commit(remainingState);
        Commit(extracted);
        EnsureConservation(Total(state), Total(remainingState) + Total(extracted));
        return new StorageBagSplitResult { Remaining = remainingState, Extracted = extracted };
    }

    /// <summary>
    /// Groups come out in order of first appearance and gather each key's count and batch sequences
    /// in batch order; a null key becomes empty. The group's snapshot is taken from its first
    /// batch. state.Batches is read directly, so it must not be null.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<StorageBagDisplayGroup> BuildDisplayGroups(
        StorageBagStateV2 state,
        System.Func<StorageBagVariantSnapshot, string> displayKey)
    {
        var map = new System.Collections.Generic.Dictionary<string, StorageBagDisplayGroup>(System.StringComparer.Ordinal);
        var result = new System.Collections.Generic.List<StorageBagDisplayGroup>();
        foreach (var batch in state.Batches.Where(batch => batch.Count > 0))
        {
            var key = displayKey(batch.Snapshot) ?? "";
            if (!map.TryGetValue(key, out var group))
            {
                group = new StorageBagDisplayGroup { Key = key, Snapshot = Clone(batch.Snapshot) };
                map[key] = group;
                result.Add(group);
            }
            group.Count += batch.Count;
            group.BatchSequences.Add(batch.Sequence);
        }
        return result;
    }

    /// <summary>
    /// Removes one unit from the first batch of the chosen group. An index out of range, or a
    /// sequence no longer found, returns an unchanged clone and an empty extracted state.
    /// </summary>
    public static StorageBagSplitResult ExtractOneFromDisplayGroup(
        StorageBagStateV2 state,
        int displayIndex,
        System.Func<StorageBagVariantSnapshot, string> displayKey)
    {
        var groups = BuildDisplayGroups(state, displayKey);
        if (displayIndex < 0 || displayIndex >= groups.Count)
            return EmptyExtraction(state);

        var remaining = Clone(state);
        var extracted = NewEmptyState();
        // Groups are only created when a batch is added, so each has at least one sequence.
        var sequence = groups[displayIndex].BatchSequences[0];
        var batch = remaining.Batches.FirstOrDefault(candidate => candidate.Sequence == sequence);
        if (batch is null)
            return EmptyExtraction(state);

        extracted.Batches.Add(new StorageBagBatchState
        {
            Sequence = extracted.NextSequence++,
            Count = 1,
            Snapshot = Clone(batch.Snapshot)
        });
        batch.Count--;
        if (batch.Count <= 0) remaining.Batches.Remove(batch);
        remaining.Revision++;
        Commit(remaining);
        Commit(extracted);
        EnsureConservation(Total(state), Total(remaining) + Total(extracted));
        return new StorageBagSplitResult { Remaining = remaining, Extracted = extracted };
    }

    /// <summary>
    /// Moves every batch of the chosen group into a new state; batches from other groups stay where
    /// they were.
    /// </summary>
    public static StorageBagSplitResult ExtractDisplayGroup(
        StorageBagStateV2 state,
        int displayIndex,
        System.Func<StorageBagVariantSnapshot, string> displayKey)
    {
        var groups = BuildDisplayGroups(state, displayKey);
        if (displayIndex < 0 || displayIndex >= groups.Count)
            return EmptyExtraction(state);

        var sequences = groups[displayIndex].BatchSequences.ToHashSet();
        var remaining = Clone(state);
        var extracted = NewEmptyState();
        // The matches are copied to a list first because the loop removes from the same list,
        // which would otherwise break enumeration.
        foreach (var batch in remaining.Batches.Where(batch => sequences.Contains(batch.Sequence)).ToList())
        {
            var copy = Clone(batch);
            copy.Sequence = extracted.NextSequence++;
            extracted.Batches.Add(copy);
            remaining.Batches.Remove(batch);
        }
        remaining.Revision++;
        // Merge reads this flag to skip default sorting when this state is the target.
        extracted.ManualOrder = true;
        Commit(remaining);
        Commit(extracted);
        EnsureConservation(Total(state), Total(remaining) + Total(extracted));
        return new StorageBagSplitResult { Remaining = remaining, Extracted = extracted };
    }

    /// <summary>
    /// Example: groups [A, B, C] moved from 0 to 5 clamp the target to 2 and give [B, C, A]. Each
    /// group's batches end up contiguous, so batches A1, B1, A2 with B moved to 0 become B1, A1,
    /// A2.
    /// </summary>
    public static StorageBagStateV2 MoveDisplayGroup(
        StorageBagStateV2 state,
        int fromDisplayIndex,
        int toDisplayIndex,
        System.Func<StorageBagVariantSnapshot, string> displayKey)
    {
        var groups = BuildDisplayGroups(state, displayKey);
        if (fromDisplayIndex < 0 || fromDisplayIndex >= groups.Count || groups.Count <= 1)
            return Clone(state);

        var target = System.Math.Clamp(toDisplayIndex, 0, groups.Count - 1);
        if (fromDisplayIndex == target)
            return Clone(state);

        var reordered = groups.ToList();
        var moved = reordered[fromDisplayIndex];
        reordered.RemoveAt(fromDisplayIndex);
        reordered.Insert(target, moved);

        var result = Clone(state);
        // ToDictionary throws on repeated sequences, so sequences must be unique, as
        // ValidateAndRepair makes them.
        var bySequence = result.Batches.ToDictionary(batch => batch.Sequence);
        // Batches with zero or negative count belong to no group and are dropped here; Total
        // ignores them, so the total is unchanged.
        result.Batches = reordered
            .SelectMany(group => group.BatchSequences)
            .Where(bySequence.ContainsKey)
            .Select(sequence => bySequence[sequence])
            .ToList();
        result.ManualOrder = true;
        result.Revision++;
        Commit(result);
        EnsureConservation(Total(state), Total(result));
        return result;
    }

    /// <summary>
    /// Rebuilds batch order as MoveDisplayGroup does, exchanging two group positions instead of
    /// moving one.
    /// </summary>
    public static StorageBagStateV2 SwapDisplayGroups(
        StorageBagStateV2 state,
        int firstDisplayIndex,
        int secondDisplayIndex,
        System.Func<StorageBagVariantSnapshot, string> displayKey)
    {
        var groups = BuildDisplayGroups(state, displayKey);
        if (firstDisplayIndex < 0 || firstDisplayIndex >= groups.Count ||
            secondDisplayIndex < 0 || secondDisplayIndex >= groups.Count ||
            firstDisplayIndex == secondDisplayIndex)
            return Clone(state);

        var swapped = groups.ToList();
        (swapped[firstDisplayIndex], swapped[secondDisplayIndex]) = (swapped[secondDisplayIndex], swapped[firstDisplayIndex]);
        var result = Clone(state);
        var bySequence = result.Batches.ToDictionary(batch => batch.Sequence);
        result.Batches = swapped
            .SelectMany(group => group.BatchSequences)
            .Where(bySequence.ContainsKey)
            .Select(sequence => bySequence[sequence])
            .ToList();
        result.ManualOrder = true;
        result.Revision++;
        Commit(result);
        EnsureConservation(Total(state), Total(result));
        return result;
    }

    /// <summary>
    /// String fields compare ordinally, and ModData must match key for key.
    /// </summary>
    public static bool ExactEquals(StorageBagVariantSnapshot left, StorageBagVariantSnapshot right)
    {
        return left.RuntimeType == right.RuntimeType &&
               left.QualifiedItemId == right.QualifiedItemId &&
               left.Name == right.Name &&
               left.OrderData == right.OrderData &&
               left.Quality == right.Quality &&
               left.ObjectPrice == right.ObjectPrice &&
               left.ObjectEdibility == right.ObjectEdibility &&
               left.PreserveType == right.PreserveType &&
               left.PreservedItemId == right.PreservedItemId &&
               left.TintColor == right.TintColor &&
               left.ColorSameIndexAsParentSheetIndex == right.ColorSameIndexAsParentSheetIndex &&
               left.ClothingColor == right.ClothingColor &&
               left.ClothingIsPrismatic == right.ClothingIsPrismatic &&
               DictionaryEquals(left.ModData, right.ModData);
    }

    /// <summary>
    /// Orders by tag count, then expiry, then sequence. Missing functions default to 0 and
    /// int.MaxValue, so with neither supplied batches end up ordered by sequence alone.
    /// </summary>
    private static void SortDefault(
        StorageBagStateV2 state,
        System.Func<StorageBagVariantSnapshot, int>? tagCount,
        System.Func<StorageBagVariantSnapshot, int>? expiry)
    {
        tagCount ??= _ => 0;
        expiry ??= _ => int.MaxValue;
        state.Batches = state.Batches
            .OrderBy(batch => tagCount(batch.Snapshot))
            .ThenBy(batch => expiry(batch.Snapshot))
            .ThenBy(batch => batch.Sequence)
            .ToList();
    }

    /// <summary>
    /// Walks backwards so RemoveAt never shifts a batch still to be visited. Example: [A:2, A:3,
    /// B:1] first compares A:3 with B:1, then folds A:3 into A:2, giving [A:5, B:1]. Only
    /// neighbours merge.
    /// </summary>
    private static void CoalesceAdjacentExactBatches(StorageBagStateV2 state)
    {
        for (var index = state.Batches.Count - 1; index > 0; index--)
        {
            var previous = state.Batches[index - 1];
            var current = state.Batches[index];
            if (ExactEquals(previous.Snapshot, current.Snapshot))
            {
                previous.Count += current.Count;
                state.Batches.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Equal counts plus every left pair found in right means the same contents, whatever the
    /// insertion order.
    /// </summary>
    private static bool DictionaryEquals(
        System.Collections.Generic.Dictionary<string, string> left,
        System.Collections.Generic.Dictionary<string, string> right)
    {
        if (left.Count != right.Count)
            return false;
        foreach (var pair in left)
        {
            if (!right.TryGetValue(pair.Key, out var value) || value != pair.Value)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Snapshot is deep-copied so the batch shares no ModData with its source.
    /// </summary>
    private static StorageBagBatchState Clone(StorageBagBatchState batch) => new()
    {
        Sequence = batch.Sequence,
        Count = batch.Count,
        Snapshot = Clone(batch.Snapshot)
    };

    /// <summary>
    /// Takes the owner's next sequence and advances it.
    /// </summary>
    private static StorageBagBatchState NewBatch(
        StorageBagStateV2 owner,
        StorageBagVariantSnapshot snapshot,
        int count) => new()
    {
        Sequence = owner.NextSequence++,
        Count = count,
        Snapshot = Clone(snapshot)
    };

    /// <summary>
    /// Revision and ManualOrder keep their type defaults.
    /// </summary>
    private static StorageBagStateV2 NewEmptyState() => new()
    {
        Version = CurrentVersion,
        BagId = System.Guid.NewGuid().ToString("N"),
        NextSequence = 1,
        Batches = new()
    };

    /// <summary>
    /// Result for a request that extracts nothing.
    /// </summary>
    private static StorageBagSplitResult EmptyExtraction(StorageBagStateV2 state) => new()
    {
        Remaining = Clone(state),
        Extracted = NewEmptyState()
    };

    /// <summary>
    /// Never lowers NextSequence. Example: NextSequence 3 with a highest batch sequence of 7
    /// becomes 8.
    /// </summary>
    private static void Commit(StorageBagStateV2 state)
    {
        state.Version = CurrentVersion;
        state.CommittedTotal = Total(state);
        state.NextSequence = System.Math.Max(
            state.NextSequence,
            state.Batches.Count == 0 ? 1 : state.Batches.Max(batch => batch.Sequence) + 1);
    }

    /// <summary>
    /// A mismatch means units were created or lost, so the operation throws instead of returning a
    /// state.
    /// </summary>
    private static void EnsureConservation(int expected, int actual)
    {
        if (expected != actual)
            throw new System.InvalidOperationException($"Storage bag count conservation failed: expected {expected}, got {actual}.");
    }
}
