/*
 * Chooses which shelves a shop customer should head for and which stand tile beside a shelf it
 * should walk to. Shelf lists are built from the store index by visit kind (exhibition shelves for
 * an exhibit-visit order line, otherwise shelves matching the current intent and need). They are
 * widened to every shelf when a needed item id carries the "vanilla-" prefix, then filtered by
 * target shelf, area and visited sets. Stand selection walks a shelf's stand tiles, skipping tiles
 * that are occupied, reserved, unsafe or statically unreachable, and keeps the lowest priority,
 * then lowest alignment distance, then shortest straight-line distance. Each candidate also
 * carries a bonus penalised by how many other customers are heading to or inspecting that shelf.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Resumable form of the stand search: progress lives in scan.StandIndex, scan.Best and
    /// scan.TemporarilyBlocked, so repeated calls continue where the last one stopped. Returns
    /// false only when a reachability probe is deferred; true means the scan finished and status is
    /// final.
    /// </summary>
    private bool AdvanceDemandShelfStandScan(
        MirrorCustomerState state,
        StardewValley.NPC npc,
        DemandShelfStandScanState scan,
        out ShelfStandSearchStatus status,
        out Stack<Point>? preparedPath)
    {
        preparedPath = null;

        // The early stop below only skips the right tiles if StandTiles is in ascending priority
        // order; the one-shot search sorts its tiles that way.
        while (scan.StandIndex < scan.StandTiles.Count)
        {
            var standTile = scan.StandTiles[scan.StandIndex];
            var priority = services.Store.GetShelfStandPriority(scan.Shelf, standTile);
            if (scan.Best is not null && priority > scan.Best.Value.Priority)
            {
                break;
            }

            // A tile held by another character or reserved for another runtime NPC may free up
            // later, so it records TemporarilyBlocked rather than being treated as unreachable.
            if (IsShelfStandOccupiedByCharacter(npc.currentLocation, standTile, npc)
                || services.RuntimeRoutes.IsRuntimeNpcTileReserved(
                    npc.currentLocation.NameOrUniqueName,
                    standTile,
                    npc.Name,
                    state.Id))
            {
                scan.TemporarilyBlocked = true;
                scan.StandIndex++;
                continue;
            }

            if (!IsSafePathEndpoint(npc.currentLocation, standTile, npc))
            {
                scan.StandIndex++;
                continue;
            }

            var reachability = services.RuntimeRoutes.ProbeStaticReachability(
                npc,
                npc.currentLocation,
                npc.TilePoint,
                standTile);
            // StandIndex is deliberately not advanced here, so the next call probes this same tile
            // again instead of skipping it.
            if (reachability == StaticRouteReachability.Deferred)
            {
                status = ShelfStandSearchStatus.Deferred;
                return false;
            }

            if (reachability == StaticRouteReachability.Unreachable)
            {
                scan.StandIndex++;
                continue;
            }

            // The index advances only after the tile has passed every check, so any early exit
            // above leaves a deferred tile to be retried.
            scan.StandIndex++;
            var interactionTile = services.Store.GetShelfInteractionTile(scan.Shelf, standTile);
            var facingDirection = GetFacingTowardTile(standTile, interactionTile);
            var alignmentDistance = services.Store.GetShelfStandAlignmentDistance(scan.Shelf, standTile);
            var pathLength = Distance(npc.TilePoint, standTile);
            var shelfRouteTuning = services.Effects.ApplyBeforeShelfRouteSelect(
                state,
                scan.Shelf,
                new CustomerRouteTuning { AdditiveScore = 0f, ScoreMultiplier = 1f });
            // Crowding lowers the bonus before the effect multiplier scales it; a negative
            // multiplier is clamped to 0. Example: additive 0, two other customers,
            // CrowdingPenalty 1.5, multiplier 1 gives (0 - 3) * 1 = -3; with multiplier -2 the
            // bonus becomes 0.
            var bonus = (shelfRouteTuning.AdditiveScore
                         - CountCustomersTargetingShelf(scan.Shelf.InstanceId, state.Id) * state.BehaviorSnapshot.RouteWeights.CrowdingPenalty)
                        * Math.Max(0, shelfRouteTuning.ScoreMultiplier);
            var candidate = new ShelfRouteCandidate(
                scan.Shelf,
                standTile,
                interactionTile,
                facingDirection,
                priority,
                alignmentDistance,
                pathLength,
                bonus);
            // The candidate is kept if it has lower priority, or equal priority with smaller
            // alignment distance, or equal alignment with a strictly shorter path. Ties keep the
            // earlier tile.
            if (scan.Best is not null
                && candidate.Priority >= scan.Best.Value.Priority
                && (candidate.Priority != scan.Best.Value.Priority
                    || candidate.AlignmentDistance > scan.Best.Value.AlignmentDistance
                    || (candidate.AlignmentDistance == scan.Best.Value.AlignmentDistance
                        && candidate.PathLength >= scan.Best.Value.PathLength)))
            {
                continue;
            }

            scan.Best = candidate;
            // Any path prepared for the previous best no longer fits the new tile, so it is
            // cleared.
            scan.BestPath = null;
        }
        preparedPath = scan.BestPath;
        // Precedence is Selected, then TemporarilyBlocked, then StaticUnreachable.
        status = scan.Best is not null ? ShelfStandSearchStatus.Selected : scan.TemporarilyBlocked ? ShelfStandSearchStatus.TemporarilyBlocked : ShelfStandSearchStatus.StaticUnreachable;
        return true;
    }

    /// <summary>
    /// Builds a deterministic shelf list for a demand scan. Duplicates are dropped by instance id
    /// (case-insensitive, first kept), then the shelves are filtered and sorted by id so repeated
    /// scans see the same order.
    /// </summary>
    private List<ShelfState> BuildDemandTargetShelfSnapshot(
        MirrorCustomerState state,
        GameLocation location,
        DemandTargetScanState scan,
        HashSet<string>? areaShelfIds,
        HashSet<string>? excludedShelfIds)
    {
        var candidateShelves = scan.IsAntiqueVisit
            ? services.ShopSimulation.StoreIndex.GetShelves(location.NameOrUniqueName)
                .Where(StoreService.IsExhibitionShelf)
                .ToList()
            : services.ShopSimulation.StoreIndex.GetCandidateShelves(
                location.NameOrUniqueName,
                state.CurrentIntent,
                state.Need);
        var shelves = candidateShelves.ToList();
        // When an item id has the "vanilla-" prefix, shelves indexed for the need may miss it, so
        // all shelves in the location are appended. Entertainment intents never get this widening.
        if (!scan.IsAntiqueVisit && NeedsItemAliasShelfFallback(state))
        {
            if (state.CurrentIntent?.Type != CustomerIntentType.UseEntertainment)
            {
                shelves.AddRange(services.ShopSimulation.StoreIndex.GetShelves(location.NameOrUniqueName));
            }
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The seen.Add filter has a side effect and must run before the others; ToList forces a
        // single evaluation. Null area or exclusion sets mean no restriction. The exhibition check
        // also removes exhibition shelves that the fallback added to a normal visit.
        return shelves
            .Where(shelf => seen.Add(shelf.InstanceId))
            .Where(shelf => scan.IsAntiqueVisit == StoreService.IsExhibitionShelf(shelf))
            .Where(shelf => string.IsNullOrWhiteSpace(state.CurrentIntent?.TargetShelfId)
                            || shelf.InstanceId.Equals(state.CurrentIntent.TargetShelfId, StringComparison.OrdinalIgnoreCase))
            .Where(shelf => areaShelfIds is null || areaShelfIds.Contains(shelf.InstanceId))
            .Where(shelf => excludedShelfIds is null || !excludedShelfIds.Contains(shelf.InstanceId))
            .Where(shelf => !scan.VisitedShelfIds.Contains(shelf.InstanceId))
            .OrderBy(shelf => shelf.InstanceId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// LineLimitReached always wins. Otherwise the status with the higher underlying enum value
    /// wins, so the result depends on the enum's declaration order.
    /// </summary>
    private static DemandTargetSelectionStatus MergeDemandTargetSelectionStatus(
        DemandTargetSelectionStatus current,
        DemandTargetSelectionStatus next)
    {
        if (current == DemandTargetSelectionStatus.LineLimitReached
            || next == DemandTargetSelectionStatus.LineLimitReached)
        {
            return DemandTargetSelectionStatus.LineLimitReached;
        }

        return (DemandTargetSelectionStatus)Math.Max((int)current, (int)next);
    }

    /// <summary>
    /// Identifies a route plus purchase as shelf id, stand tile and batch id. Example: shelf S,
    /// tile (3,7), batch B gives "S|3,7|B".
    /// </summary>
    private static string GetDemandRouteCandidateKey(DemandRouteCandidate candidate)
        => $"{candidate.Route.Shelf.InstanceId}|{candidate.Route.StandTile.X},{candidate.Route.StandTile.Y}|{candidate.Purchase.Batch.BatchId}";

    /// <summary>
    /// Reports whether any not-yet-visited shelf still holds a batch matching the current intent
    /// whose shelf-item key is unvisited. It picks shelves the same way as the snapshot builder but
    /// uses the customer's RouteMemory, ignores area and exclusion sets, and stops at the first
    /// hit. A null location returns false.
    /// </summary>
    private bool HasUnvisitedDemandStock(
        MirrorCustomerState state,
        StardewValley.GameLocation? location)
    {
        if (location is null)
        {
            return false;
        }

        var isAntiqueVisit = IsAntiqueVisitOrderLine(state);
        var candidateShelves = isAntiqueVisit
            ? services.ShopSimulation.StoreIndex.GetShelves(location.NameOrUniqueName)
                .Where(StoreService.IsExhibitionShelf)
                .ToList()
            : services.ShopSimulation.StoreIndex.GetCandidateShelves(
                location.NameOrUniqueName,
                state.CurrentIntent,
                state.Need);
        IEnumerable<ShelfState> shelves = candidateShelves;
        if (!isAntiqueVisit && NeedsItemAliasShelfFallback(state))
        {
            if (state.CurrentIntent?.Type != CustomerIntentType.UseEntertainment)
            {
                // GroupBy then First keeps the earliest occurrence, so the intent-specific shelf
                // object is preferred over the copy from the full shelf list.
                shelves = candidateShelves
                    .Concat(services.ShopSimulation.StoreIndex.GetShelves(location.NameOrUniqueName))
                    .GroupBy(shelf => shelf.InstanceId, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First());
            }
        }

        foreach (var shelf in shelves)
        {
            if (isAntiqueVisit != StoreService.IsExhibitionShelf(shelf))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(state.CurrentIntent?.TargetShelfId)
                && !shelf.InstanceId.Equals(state.CurrentIntent.TargetShelfId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (state.RouteMemory.VisitedShelfIds.Contains(shelf.InstanceId, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var (batch, item) in services.Store.EnumerateShelfBatches(shelf))
            {
                if (BatchMatchesCurrentIntent(state, batch, item)
                    && !state.RouteMemory.VisitedShelfItemKeys.Contains(
                        GetShelfItemVisitKey(shelf, batch.ItemId),
                        StringComparer.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True when the target item id or any accepted item id has the "vanilla-" prefix.
    /// </summary>
    private bool NeedsItemAliasShelfFallback(MirrorCustomerState state)
    {
        if (HasExternalItemAlias(state.Need.TargetItemId))
        {
            return true;
        }

        foreach (var itemId in state.Need.AcceptedItemIds)
        {
            if (HasExternalItemAlias(itemId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// False when there is no active order line; the product form comparison ignores case.
    /// </summary>
    private bool IsAntiqueVisitOrderLine(MirrorCustomerState state)
        => services.ShopProfiles.GetActiveLine(state.Order)?.ProductForm.Equals("ExhibitVisit", StringComparison.OrdinalIgnoreCase) ?? false;

    private static bool HasExternalItemAlias(string itemId)
        => itemId.StartsWith("vanilla-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Used when no demand stock matches. It picks a random reachable stocked shelf to browse.
    /// Customers who have already been rejected never browse, and entertainment shelves are
    /// skipped. A shelf with no index summary counts as browsable.
    /// </summary>
    private bool TryPickFallbackBrowseShelfTarget(
        MirrorCustomerState state,
        StardewValley.NPC npc,
        out ShelfRouteCandidate target)
    {
        target = default;
        if (state.RejectionVisitCount > 0 || npc.currentLocation is null)
        {
            return false;
        }

        var candidates = new List<ShelfRouteCandidate>();
        // Only shelves whose slot quantity is above zero count as stocked here. The index summary
        // is checked just to drop entertainment shelves.
        var shelves = services.ShopSimulation.StoreIndex.GetShelves(npc.currentLocation.NameOrUniqueName)
            .Where(shelf => services.Store.GetShelfSlot(shelf).Quantity > 0
                            && !state.RouteMemory.VisitedShelfIds.Contains(shelf.InstanceId, StringComparer.OrdinalIgnoreCase)
                            && (!services.ShopSimulation.StoreIndex.TryGetSummary(shelf.InstanceId, out var summary)
                                || summary?.IsEntertainmentShelf != true));
        foreach (var shelf in shelves)
        {
            var candidate = GetBestReachableStandForShelf(state, npc, shelf);
            if (candidate is not null)
            {
                candidates.Add(candidate.Value);
            }
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        // Each candidate gets a fresh random key, so the pick is effectively random. Path length
        // only orders candidates whose random keys collide.
        target = candidates
            .OrderBy(_ => random.Next())
            .ThenBy(candidate => candidate.PathLength)
            .First();
        // Target area, batch and item are cleared so the browse carries no purchase target; the
        // visit kind and reason mark it as a no-match browse.
        state.TargetAreaId = "";
        state.TargetVisitKind = "NoMatch";
        state.TargetBatchId = "";
        state.TargetItemId = "";
        state.TargetItemScore = -999;
        state.LastDecisionReason = "fallback-browse-no-demand-stock";
        return true;
    }

    /// <summary>
    /// Same selection as the no-match browse above, with the same rejection, visited and
    /// entertainment filters, but without requiring stock on the shelf. It marks the visit as
    /// "NoStock" with its own decision reason.
    /// </summary>
    private bool TryPickEmptyShelfBrowseTarget(
        MirrorCustomerState state,
        StardewValley.NPC npc,
        out ShelfRouteCandidate target)
    {
        target = default;
        if (state.RejectionVisitCount > 0 || npc.currentLocation is null)
        {
            return false;
        }

        var candidates = new List<ShelfRouteCandidate>();
        var shelves = services.ShopSimulation.StoreIndex.GetShelves(npc.currentLocation.NameOrUniqueName, false)
            .Where(shelf => !state.RouteMemory.VisitedShelfIds.Contains(shelf.InstanceId, StringComparer.OrdinalIgnoreCase)
                            && (!services.ShopSimulation.StoreIndex.TryGetSummary(shelf.InstanceId, out var summary)
                                || summary?.IsEntertainmentShelf != true));
        foreach (var shelf in shelves)
        {
            var candidate = GetBestReachableStandForShelf(state, npc, shelf);
            if (candidate is not null)
            {
                candidates.Add(candidate.Value);
            }
        }

        if (candidates.Count == 0)
        {
            return false;
        }

        target = candidates
            .OrderBy(_ => random.Next())
            .ThenBy(candidate => candidate.PathLength)
            .First();
        state.TargetAreaId = "";
        state.TargetVisitKind = "NoStock";
        state.TargetBatchId = "";
        state.TargetItemId = "";
        state.TargetItemScore = -999;
        state.LastDecisionReason = "fallback-browse-empty-store";
        return true;
    }

    /// <summary>
    /// Convenience overload that discards the search status.
    /// </summary>
    private ShelfRouteCandidate? GetBestReachableStandForShelf(
        MirrorCustomerState state,
        StardewValley.NPC npc,
        ShelfState shelf,
        bool frontOnly = false,
        bool includeFallbackProbe = false)
        => GetBestReachableStandForShelf(state, npc, shelf, out _, frontOnly, includeFallbackProbe);

    /// <summary>
    /// One-shot stand search for a single shelf. Tiles are sorted by priority, alignment distance,
    /// then Y and X, so the first valid tile in each priority tier is usually the best of that
    /// tier. Returns null with a status of Deferred, TemporarilyBlocked or StaticUnreachable when
    /// no tile is chosen.
    /// </summary>
    private ShelfRouteCandidate? GetBestReachableStandForShelf(
        MirrorCustomerState state,
        StardewValley.NPC npc,
        ShelfState shelf,
        out ShelfStandSearchStatus status,
        bool frontOnly = false,
        bool includeFallbackProbe = false)
    {
        if (npc.currentLocation is null)
        {
            status = ShelfStandSearchStatus.StaticUnreachable;
            return null;
        }

        ShelfRouteCandidate? best = null;
        var budgetExceeded = false;
        var temporarilyBlocked = false;
        var standTiles = services.Store.GetShelfStandCandidateTiles(shelf)
            .OrderBy(tile => services.Store.GetShelfStandPriority(shelf, tile))
            .ThenBy(tile => services.Store.GetShelfStandAlignmentDistance(shelf, tile))
            .ThenBy(tile => tile.Y)
            .ThenBy(tile => tile.X);
        foreach (var standTile in standTiles)
        {
            var priority = services.Store.GetShelfStandPriority(shelf, standTile);
            // With frontOnly set, only priority-0 tiles are considered.
            if (frontOnly && priority != 0)
            {
                continue;
            }

            if (best is not null && priority > best.Value.Priority)
            {
                break;
            }

            // If a better-priority tile was deferred and nothing has been chosen yet, the search
            // defers rather than settle for a worse tier whose result might change once that probe
            // completes.
            if (best is null && priority > 0 && budgetExceeded)
            {
                status = ShelfStandSearchStatus.Deferred;
                return null;
            }

            var occupied = IsShelfStandOccupiedByCharacter(npc.currentLocation, standTile, npc);
            var reserved = services.RuntimeRoutes.IsRuntimeNpcTileReserved(
                npc.currentLocation.NameOrUniqueName,
                standTile,
                npc.Name,
                state.Id);
            if (occupied || reserved)
            {
                temporarilyBlocked = true;
                continue;
            }

            if (!IsSafePathEndpoint(npc.currentLocation, standTile, npc))
            {
                continue;
            }

            var reachability = services.RuntimeRoutes.ProbeStaticReachability(
                npc,
                npc.currentLocation,
                npc.TilePoint,
                standTile);
            // includeFallbackProbe: a tile the static probe put off is tried with a path search before it counts as deferred.
            if (reachability == StaticRouteReachability.Deferred
                && !(includeFallbackProbe && TryFindCustomerPath(npc.currentLocation, npc.TilePoint, standTile, npc, MaxPathSearchIterations, state.Id) is not null))
            {
                // Deferred tiles are skipped for now but remembered. A deferred tile that the
                // fallback path search reaches falls through and is treated as reachable.
                budgetExceeded = true;
                continue;
            }

            if (reachability == StaticRouteReachability.Unreachable)
            {
                continue;
            }

            var interactionTile = services.Store.GetShelfInteractionTile(shelf, standTile);
            var facingDirection = GetFacingTowardTile(standTile, interactionTile);
            var alignmentDistance = services.Store.GetShelfStandAlignmentDistance(shelf, standTile);
            var pathLength = Distance(npc.TilePoint, standTile);
            var shelfRouteTuning = services.Effects.ApplyBeforeShelfRouteSelect(
                state,
                shelf,
                new CustomerRouteTuning { AdditiveScore = 0f, ScoreMultiplier = 1f });
            // Same crowding and effect tuning as in the resumable scan; the multiplier is clamped
            // at 0f.
            var bonus = (shelfRouteTuning.AdditiveScore
                         - CountCustomersTargetingShelf(shelf.InstanceId, state.Id) * state.BehaviorSnapshot.RouteWeights.CrowdingPenalty)
                        * Math.Max(0f, shelfRouteTuning.ScoreMultiplier);
            var candidate = new ShelfRouteCandidate(
                shelf,
                standTile,
                interactionTile,
                facingDirection,
                priority,
                alignmentDistance,
                pathLength,
                bonus);
            if (best is not null
                && candidate.Priority >= best.Value.Priority
                && (candidate.Priority != best.Value.Priority
                    || candidate.AlignmentDistance > best.Value.AlignmentDistance
                    || (candidate.AlignmentDistance == best.Value.AlignmentDistance
                        && candidate.PathLength >= best.Value.PathLength)))
            {
                continue;
            }

            best = candidate;
        }

        // Precedence: a chosen tile wins, then Deferred, then TemporarilyBlocked, and
        // StaticUnreachable only when nothing else applies.
        status = best is not null
            ? ShelfStandSearchStatus.Selected
            : budgetExceeded
                ? ShelfStandSearchStatus.Deferred
                : temporarilyBlocked
                    ? ShelfStandSearchStatus.TemporarilyBlocked
                    : ShelfStandSearchStatus.StaticUnreachable;
        return best;
    }

    private bool IsShelfStandOccupiedByCharacter(GameLocation location, Point tile, StardewValley.NPC customer)
    {
        // Covers the tile's 64-pixel square inset by one pixel, so a box that only touches the
        // tile's edge does not count. Example: tile (3,5) gives x 193, y 321, size 62.
        var bounds = new Rectangle(tile.X * 64 + 1, tile.Y * 64 + 1, 62, 62);
        if (location.farmers.Any(farmer => farmer.GetBoundingBox().Intersects(bounds)))
        {
            return true;
        }

        // Only the moving customer itself, invisible characters and names with the "COS_NPC_"
        // prefix are ignored; any other overlapping character blocks the tile.
        return location.characters.Any(other =>
            other != customer
            && !other.IsInvisible
            && !other.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase)
            && other.GetBoundingBox().Intersects(bounds));
    }

    /// <summary>
    /// Any farmer in the location counts regardless of position; characters are filtered as in the
    /// occupancy check but without a tile test.
    /// </summary>
    private bool HasOtherCharacterInLocation(GameLocation location, StardewValley.NPC customer)
        => location.farmers.Any()
           || location.characters.Any(other =>
               other != customer
               && !other.IsInvisible
               && !other.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Counts other saved customers (ids compared case-insensitively) whose target is this shelf
    /// and who are walking to it or inspecting it. The result feeds the crowding penalty in the
    /// route bonus.
    /// </summary>
    private int CountCustomersTargetingShelf(string shelfInstanceId, string exceptCustomerId)
    {
        return services.Save.Current.MirrorCustomers.Count(customer =>
            !customer.Id.Equals(exceptCustomerId, StringComparison.OrdinalIgnoreCase)
            && customer.TargetShelfInstanceId.Equals(shelfInstanceId, StringComparison.OrdinalIgnoreCase)
            && customer.Phase is MirrorCustomerPhase.WalkingToShelf or MirrorCustomerPhase.InspectingShelf);
    }
}
