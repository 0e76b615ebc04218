/*
 * Cleans and numbers store branch records. Normalize copies and trims each record, drops those
 * with neither building id nor location, and merges duplicates into the first matching record by
 * filling its blanks. It then gives each branch a unique positive number, either across all
 * branches or per owner, and sorts the list. The GetFirstAvailableNumber overloads find the lowest
 * free positive number, with an optional upper limit, owner filter and a branch to ignore.
 */
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public static class StoreBranchAlgorithms
{
    public static List<StoreBranchState> Normalize(IEnumerable<StoreBranchState>? source, bool numbersScopedByOwner = false)
    {
        List<StoreBranchState> normalized = [];
        // A null source is treated as empty, and null entries are skipped.
        foreach (StoreBranchState? branch in source ?? [])
        {
            if (branch is null)
                continue;

            // Cloning leaves the inputs untouched. Clone also turns null strings into empty ones,
            // so the Trim calls are safe.
            var candidate = Clone(branch);
            candidate.BuildingId = candidate.BuildingId.Trim();
            candidate.LocationName = candidate.LocationName.Trim();
            candidate.CustomDisplayName = candidate.CustomDisplayName.Trim();
            if (string.IsNullOrWhiteSpace(candidate.BuildingId) && string.IsNullOrWhiteSpace(candidate.LocationName))
                continue;

            // Only already-kept branches are searched, so the first matching record wins and later
            // ones just fill its gaps.
            StoreBranchState? existing = normalized.FirstOrDefault(existing => IsSameBranch(existing, candidate));
            if (existing is null)
            {
                normalized.Add(candidate);
                continue;
            }

            if (string.IsNullOrWhiteSpace(existing.BuildingId))
                existing.BuildingId = candidate.BuildingId;
            if (string.IsNullOrWhiteSpace(existing.LocationName))
                existing.LocationName = candidate.LocationName;
            if (string.IsNullOrWhiteSpace(existing.CustomDisplayName))
                existing.CustomDisplayName = candidate.CustomDisplayName;
            // A positive number on the kept record is never replaced. OwnerPlayerId is not merged.
            if (existing.BranchNumber <= 0 && candidate.BranchNumber > 0)
                existing.BranchNumber = candidate.BranchNumber;
        }

        var usedByOwner = new Dictionary<long, HashSet<int>>();
        foreach (StoreBranchState branch in normalized)
        {
            // When numbering is not scoped by owner, every branch shares key 0, so numbers are
            // unique across all branches.
            long ownerKey = numbersScopedByOwner ? branch.OwnerPlayerId : 0L;
            if (!usedByOwner.TryGetValue(ownerKey, out HashSet<int>? used))
            {
                used = [];
                usedByOwner[ownerKey] = used;
            }

            // Earlier branches keep their numbers, and later duplicates or non-positive numbers
            // are renumbered. For numbers 2, 2, 0 in that order, the set becomes {2}; the second 2
            // gets 1 and the 0 gets 3.
            if (branch.BranchNumber <= 0 || !used.Add(branch.BranchNumber))
            {
                branch.BranchNumber = GetFirstAvailableNumber(used);
                used.Add(branch.BranchNumber);
            }
        }

        // When numbering is scoped by owner, equal numbers can occur; those ties are ordered by
        // location, ignoring case.
        return normalized
            .OrderBy(branch => branch.BranchNumber)
            .ThenBy(branch => branch.LocationName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns 0 when maximum is zero or less, or when every number from 1 to maximum is taken. For
    /// used {1, 2}, maximum 2 gives 0 and maximum 3 gives 3. except is matched by reference.
    /// </summary>
    public static int GetFirstAvailableNumber(IEnumerable<StoreBranchState>? branches, int maximum, StoreBranchState? except = null)
    {
        var used = (branches ?? [])
            .Where(branch => branch is not null && !ReferenceEquals(branch, except) && branch.BranchNumber > 0)
            .Select(branch => branch.BranchNumber)
            .ToHashSet();
        for (int candidate = 1; candidate <= Math.Max(0, maximum); candidate++)
        {
            if (!used.Contains(candidate))
                return candidate;
        }
        return 0;
    }

    public static int GetFirstAvailableNumber(
        IEnumerable<StoreBranchState>? branches,
        int maximum,
        long ownerPlayerId,
        bool numbersScopedByOwner,
        StoreBranchState? except = null)
    {
        IEnumerable<StoreBranchState> visibleBranches = branches ?? [];
        // Keeps only this owner's branches, so numbers used by other owners stay available.
        if (numbersScopedByOwner)
            visibleBranches = visibleBranches.Where(branch => branch.OwnerPlayerId == ownerPlayerId);

        return GetFirstAvailableNumber(visibleBranches, maximum, except);
    }

    /// <summary>
    /// This overload has no upper limit, so the result is always at least 1.
    /// </summary>
    public static int GetFirstAvailableNumber(
        IEnumerable<StoreBranchState>? branches,
        long ownerPlayerId,
        bool numbersScopedByOwner,
        StoreBranchState? except = null)
    {
        IEnumerable<StoreBranchState> visibleBranches = branches ?? [];
        if (numbersScopedByOwner)
            visibleBranches = visibleBranches.Where(branch => branch.OwnerPlayerId == ownerPlayerId);

        HashSet<int> used = visibleBranches
            .Where(branch => branch is not null && !ReferenceEquals(branch, except) && branch.BranchNumber > 0)
            .Select(branch => branch.BranchNumber)
            .ToHashSet();
        return GetFirstAvailableNumber(used);
    }

    public static StoreBranchState Clone(StoreBranchState source)
    {
        return new StoreBranchState
        {
            BuildingId = source.BuildingId ?? "",
            LocationName = source.LocationName ?? "",
            OwnerPlayerId = source.OwnerPlayerId,
            BranchNumber = source.BranchNumber,
            CustomDisplayName = source.CustomDisplayName ?? ""
        };
    }

    /// <summary>
    /// A match on either building id or location is enough, ignoring case, and blank values never
    /// match. Two records with different building ids but the same location count as one branch.
    /// </summary>
    public static bool IsSameBranch(StoreBranchState left, StoreBranchState right)
    {
        return (!string.IsNullOrWhiteSpace(left.BuildingId)
                && !string.IsNullOrWhiteSpace(right.BuildingId)
                && left.BuildingId.Equals(right.BuildingId, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(left.LocationName)
                && !string.IsNullOrWhiteSpace(right.LocationName)
                && left.LocationName.Equals(right.LocationName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the smallest positive integer not in the set; for example, {1, 2, 4} gives 3.
    /// </summary>
    private static int GetFirstAvailableNumber(IReadOnlySet<int> used)
    {
        int candidate = 1;
        while (used.Contains(candidate))
            candidate++;
        return candidate;
    }
}
