/*
 * Carries the outcome of releasing a storage bag: how many items were offered and accepted, and
 * which items and how many remain.
 */
using StardewValley;
using System;
using System.Collections.Generic;

namespace CommercializationOfStardewValley.Services;

public sealed class StorageBagReleaseResult
{
    public int OfferedCount { get; init; }
    public int AcceptedCount { get; init; }
    public IReadOnlyList<Item> RemainingItems { get; init; } = Array.Empty<Item>();
    public int RemainingCount { get; init; }
    public bool FullyReleased => RemainingCount <= 0;
}
