/*
 * Finds standing tiles for shop customers and picks the shelf and stock batch a customer walks to
 * next. The tile finders search square rings of growing radius around a target. They differ in how
 * many rings they search, which extra checks a tile must pass (no non-customer character on it,
 * room to take a first step) and what they return when nothing fits. Demand-target selection is
 * spread over several calls: TryPickDemandTarget gets or builds a cached DemandTargetScanState in
 * demandTargetScans, AdvanceDemandTargetScan moves it along shelf by shelf and can stop with
 * Deferred, and only a finished scan leads to a deterministic, seeded choice. The cached scan and
 * the prepared path are removed once a target is chosen, when the purchase limit is reached, or
 * when nothing can be reached.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewCharacter = StardewValley.Character;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Checks rings of radius 1 to 5. Each ring keeps every tile whose Distance is within the
    /// radius; inner tiles already failed on the previous ring, so in practice only new tiles are
    /// added. OrderBy is stable, so tiles at the same distance keep scan order: lowest X first,
    /// then lowest Y. If all five rings fail it falls back to FindAnyWalkableTile, so this method
    /// never returns the Point.Zero "not found" value itself.
    /// </summary>
    private Point FindNearbyWalkable(GameLocation location, Point target, StardewCharacter character)
    {
        if (IsSafePlacementTile(location, target, character))
        {
            return target;
        }

        for (int radius = 1; radius <= 5; radius++)
        {
            List<Point> candidates = new();
            for (int x = target.X - radius; x <= target.X + radius; x++)
            {
                for (int y = target.Y - radius; y <= target.Y + radius; y++)
                {
                    Point candidate = new(x, y);
                    if (Distance(candidate, target) <= radius && IsSafePlacementTile(location, candidate, character))
                    {
                        candidates.Add(candidate);
                    }
                }
            }

            if (candidates.Count > 0)
            {
                return candidates.OrderBy(candidate => Distance(candidate, target)).First();
            }
        }

        return FindAnyWalkableTile(location, character);
    }

    private Point FindNearbyWalkableStrict(GameLocation location, Point target, StardewCharacter character, int maxRadius)
    {
        // Point.Zero means "no tile" to callers, so a zero target is treated as no request and
        // goes straight through.
        if (target == Point.Zero)
        {
            return Point.Zero;
        }

        if (IsSafePlacementTile(location, target, character))
        {
            return target;
        }

        // A maxRadius of zero or less skips the loop and returns Point.Zero. Unlike the other
        // finders, only tiles at exactly the current radius are tried, and the first one in row
        // order (lowest Y, then lowest X) is returned without sorting.
        for (int radius = 1; radius <= Math.Max(0, maxRadius); radius++)
        {
            for (int y = target.Y - radius; y <= target.Y + radius; y++)
            {
                for (int x = target.X - radius; x <= target.X + radius; x++)
                {
                    Point candidate = new(x, y);
                    if (Distance(candidate, target) != radius || !IsSafePlacementTile(location, candidate, character))
                    {
                        continue;
                    }

                    return candidate;
                }
            }
        }

        return Point.Zero;
    }

    private Point FindNearbyWalkableUnoccupied(GameLocation location, Point target, StardewCharacter character)
    {
        // Same ring search as FindNearbyWalkable, but a tile also fails if a farmer or a visible
        // non-customer NPC stands on it. With no FindAnyWalkableTile fallback, a failed search
        // returns Point.Zero.
        if (IsSafePlacementTile(location, target, character)
            && !IsCustomerTileBlockedByNonCustomerCharacter(location, target, character))
        {
            return target;
        }

        for (int radius = 1; radius <= 5; radius++)
        {
            List<Point> candidates = new();
            for (int x = target.X - radius; x <= target.X + radius; x++)
            {
                for (int y = target.Y - radius; y <= target.Y + radius; y++)
                {
                    Point candidate = new(x, y);
                    if (Distance(candidate, target) <= radius
                        && IsSafePlacementTile(location, candidate, character)
                        && !IsCustomerTileBlockedByNonCustomerCharacter(location, candidate, character))
                    {
                        candidates.Add(candidate);
                    }
                }
            }

            if (candidates.Count > 0)
            {
                return candidates.OrderBy(candidate => Distance(candidate, target)).First();
            }
        }

        return Point.Zero;
    }

    private Point FindNearbyWalkableUnoccupiedWithMovement(GameLocation location, Point target, StardewCharacter character)
    {
        if (IsSafePlacementTile(location, target, character)
            && !IsCustomerTileBlockedByNonCustomerCharacter(location, target, character)
            && CanStartMovingFromTile(location, target, character))
        {
            return target;
        }

        // Searches out to radius 7, two rings more than the other finders, because the movement
        // check below turns down more tiles. Ties at the same distance are broken by Y and then X,
        // so the result does not depend on scan order.
        for (int radius = 1; radius <= 7; radius++)
        {
            List<Point> candidates = new();
            for (int x = target.X - radius; x <= target.X + radius; x++)
            {
                for (int y = target.Y - radius; y <= target.Y + radius; y++)
                {
                    Point candidate = new(x, y);
                    if (Distance(candidate, target) <= radius
                        && IsSafePlacementTile(location, candidate, character)
                        && !IsCustomerTileBlockedByNonCustomerCharacter(location, candidate, character)
                        && CanStartMovingFromTile(location, candidate, character))
                    {
                        candidates.Add(candidate);
                    }
                }
            }

            if (candidates.Count > 0)
            {
                return candidates
                    .OrderBy(candidate => Distance(candidate, target))
                    .ThenBy(candidate => candidate.Y)
                    .ThenBy(candidate => candidate.X)
                    .First();
            }
        }

        return Point.Zero;
    }

    /// <summary>
    /// Only an NPC can be tested by simulated movement; any other character passes or fails on tile
    /// placement alone.
    /// </summary>
    private bool CanStartMovingFromTile(GameLocation location, Point tile, StardewCharacter character)
    {
        if (character is not NPC npc)
        {
            return IsSafePlacementTile(location, tile, character);
        }

        Vector2 oldPosition = npc.Position;
        GameLocation oldLocation = npc.currentLocation;
        int oldSpeed = npc.speed;
        int oldAddedSpeed = (int)npc.addedSpeed;

        // The NPC is moved to the tile for the probe only. The finally block puts back position,
        // location, speed and addedSpeed even if a collision check throws, so the live NPC is not
        // left on the tested tile.
        try
        {
            npc.currentLocation = location;
            // Speed is at least 1 so the probed step has a length; with zero speed nextPosition
            // would not leave the tile being tested.
            npc.speed = Math.Max(1, npc.speed);
            npc.setTileLocation(tile.ToVector2());
            return HasAnyClearMovementStep(location, npc);
        }
        finally
        {
            npc.Position = oldPosition;
            npc.currentLocation = oldLocation;
            npc.speed = oldSpeed;
            npc.addedSpeed = oldAddedSpeed;
        }
    }

    private bool HasAnyClearMovementStep(GameLocation location, NPC npc)
    {
        // Directions 0 to 3 cover the four step directions. The first direction where both
        // collision checks come back clear is enough; if all four collide, the NPC counts as boxed
        // in on that tile.
        for (int direction = 0; direction <= 3; direction++)
        {
            Rectangle nextPosition = npc.nextPosition(direction);
            bool hardCollision = location.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc);
            // The second check passes extra arguments to isCollidingPosition, and a direction
            // counts as clear only if both checks report no collision.
            bool pathCollision = location.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc, true, false, false, false);

            if (!hardCollision && !pathCollision)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true only for NPCs with the COS_NPC_ name prefix that match an active runtime
    /// customer, by reference or by case-insensitive name. If none matches live, a saved mirror
    /// customer whose runtime internal name equals the NPC name also counts.
    /// </summary>
    public bool ShouldSuppressControllerWarp(NPC npc)
    {
        if (!npc.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (runtimeCustomers.Values.Any(activeNpc => ReferenceEquals(activeNpc, npc)
            || activeNpc.Name.Equals(npc.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return services.Save.Current.MirrorCustomers.Any(state =>
            GetRuntimeCustomerInternalName(state).Equals(npc.Name, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsCustomerTileBlockedByNonCustomerCharacter(GameLocation location, Point tile, StardewCharacter customer)
    {
        // The tile rectangle is shrunk by one pixel on every side, so a bounding box that only
        // touches the tile edge does not block it. Example: with a 64-pixel tile, tile (3,4) gives
        // x=193, y=257, 62 by 62.
        Rectangle tileBounds = new(tile.X * Game1.tileSize + 1, tile.Y * Game1.tileSize + 1, Game1.tileSize - 2, Game1.tileSize - 2);
        if (location.farmers.Any(farmer => !ReferenceEquals(farmer, customer)
            && farmer.GetBoundingBox().Intersects(tileBounds)))
        {
            return true;
        }

        // Invisible characters and other customers (COS_NPC_ prefix) are ignored, so customers
        // never block each other here; only farmers and visible non-customer characters do. The
        // customer itself is left out by reference.
        return location.characters.Any(other => !ReferenceEquals(other, customer)
            && !other.IsInvisible
            && !other.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase)
            && other.GetBoundingBox().Intersects(tileBounds));
    }

    private bool IsSafePlacementTile(GameLocation location, Point tile, StardewCharacter character)
    {
        if (!services.Store.IsNpcPathTileWalkable(location, tile, character))
        {
            return false;
        }

        // Indoors, tiles on the map edge are turned down even when walkable; outdoors the edge is
        // allowed.
        return location.IsOutdoors || !IsMapEdgeTile(location, tile);
    }

    /// <summary>
    /// Builds a text list of the walkable tiles in the 5x5 square around the target, in row order,
    /// as "x,y" items joined by ";", or "none". It checks walkability only, not the map-edge rule
    /// of IsSafePlacementTile.
    /// </summary>
    private string DescribeNearbyWalkable(GameLocation location, Point target, StardewCharacter character)
    {
        List<string> tiles = new();
        for (int y = target.Y - 2; y <= target.Y + 2; y++)
        {
            for (int x = target.X - 2; x <= target.X + 2; x++)
            {
                Point tile = new(x, y);
                bool walkable = services.Store.IsNpcPathTileWalkable(location, tile, character);
                if (walkable)
                {
                    tiles.Add($"{x},{y}");
                }
            }
        }

        return tiles.Count == 0 ? "none" : string.Join(";", tiles);
    }

    private bool TryPickDemandTarget(MirrorCustomerState state, NPC npc, out ShelfRouteCandidate target, out DemandTargetSelectionStatus status)
    {
        target = default;
        // A MaxPurchaseCount of zero or less is treated as 1, so every customer can make at least
        // one purchase before the line limit applies.
        if (state.CurrentDemandPurchaseCount >= Math.Max(1, state.MaxPurchaseCount))
        {
            demandTargetScans.Remove(state.Id);
            status = DemandTargetSelectionStatus.LineLimitReached;
            return false;
        }

        DemandTargetScanState scan = GetOrCreateDemandTargetScan(state, npc);
        // While the scan is unfinished it stays in demandTargetScans, and the next call resumes it
        // instead of starting over.
        if (!AdvanceDemandTargetScan(state, npc, scan))
        {
            status = DemandTargetSelectionStatus.Deferred;
            return false;
        }

        List<DemandRouteCandidate> candidates = scan.Candidates;
        status = scan.Status;
        // The unzoned-fallback flag is set only for a non-entertainment visit with candidates in a
        // location that has no store areas at all, and not for a small shop.
        if (!scan.IsEntertainment && !scan.SelectedDemandArea && candidates.Count > 0 && !scan.HasAnyArea && !IsSmallShop(npc.currentLocation))
        {
            state.UsedUnzonedFallback = true;
        }

        if (candidates.Count == 0)
        {
            demandTargetScans.Remove(state.Id);
            preparedCustomerPaths.Remove(state.Id);
            // AreaShelfIds is kept even after the scan falls back, so the "in-area" reason means
            // an area was chosen when the scan was created.
            state.LastRouteFailureReason = scan.AreaShelfIds == null
                ? "no-reachable-demand-stock"
                : "no-reachable-demand-stock-in-area";
            return false;
        }

        status = DemandTargetSelectionStatus.Found;
        // Sorting by shelf id and then batch id, both case-insensitive, makes the pool order
        // independent of scan order, so the seeded index below always lands on the same candidate
        // for the same inputs.
        List<DemandRouteCandidate> provenCandidates = candidates
            .Where(candidate => !scan.RejectedCandidateKeys.Contains(GetDemandRouteCandidateKey(candidate)))
            .OrderBy(candidate => candidate.Route.Shelf.InstanceId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.Purchase.Batch.BatchId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (provenCandidates.Count == 0)
        {
            demandTargetScans.Remove(state.Id);
            preparedCustomerPaths.Remove(state.Id);
            status = DemandTargetSelectionStatus.StaticUnreachable;
            state.LastRouteFailureReason = "all-final-demand-targets-failed-vanilla-proof";
            return false;
        }

        List<DemandRouteCandidate> likedCandidates = provenCandidates
            .Where(candidate => candidate.Purchase.IsNpcLiked)
            .ToList();
        // Liked items are preferred: when any candidate is liked, unliked ones cannot be chosen.
        IReadOnlyList<DemandRouteCandidate> selectionPool = likedCandidates.Count > 0 ? likedCandidates : provenCandidates;
        // The seed mixes game id, day number, customer id and intent id, so a given customer with
        // the same intent on the same day makes the same pick again and again.
        int selectionSeed = ShopSimulationAlgorithms.StableSeed(
            Game1.uniqueIDForThisGame,
            Game1.Date.TotalDays,
            state.Id,
            $"stock-selection:{state.CurrentIntent?.Id}");
        // Casting to uint keeps a negative seed from giving a negative index. Example: seed -7
        // becomes 4294967289, and with 3 candidates 4294967289 % 3 = 0, so index 0 is picked.
        DemandRouteCandidate chosen = selectionPool[(int)((uint)selectionSeed % (uint)selectionPool.Count)];

        Stack<Point>? preparedPath = chosen.PreparedPath;
        if (preparedPath == null
            && npc.currentLocation != null)
        {
            preparedPath = TryFindCustomerPath(
                npc.currentLocation,
                npc.TilePoint,
                chosen.Route.StandTile,
                npc,
                GetCustomerPathSearchLimit(state, MirrorCustomerPhase.WalkingToShelf),
                state.Id,
                true,
                null,
                "final-demand-target");
            // If the NPC already stands on the stand tile, no path is needed and selection goes on
            // with a null path.
            if (preparedPath == null && !IsAtTile(npc, chosen.Route.StandTile))
            {
                // When the path build was deferred, the candidate is not rejected; it stays
                // available and the pick is simply retried later.
                if (lastRoutePathBuildDeferred)
                {
                    status = DemandTargetSelectionStatus.Deferred;
                    return false;
                }

                // The chosen candidate is added to the scan's rejected keys, and the scan stays
                // cached. A later call that reuses it picks from the remaining candidates and
                // reports StaticUnreachable once none are left.
                scan.RejectedCandidateKeys.Add(GetDemandRouteCandidateKey(chosen));
                status = DemandTargetSelectionStatus.Deferred;
                state.LastRouteFailureReason =
                    $"final-demand-target-vanilla-proof-failed shelf={chosen.Route.Shelf.InstanceId} stand={chosen.Route.StandTile}";
                return false;
            }
        }

        demandTargetScans.Remove(state.Id);
        preparedCustomerPaths.Remove(state.Id);
        // The route's score is set to zero, and so are TargetItemScore and LastTopItemScore below,
        // because selection here uses a seed and not scores.
        target = chosen.Route with { Score = 0 };

        state.TargetAreaId = scan.AreaId;
        // Entertainment intent comes first, then antique visit; any other visit is recorded as
        // Purchase.
        state.TargetVisitKind = state.CurrentIntent?.Type == CustomerIntentType.UseEntertainment
            ? "Entertainment"
            : scan.IsAntiqueVisit
            ? "AntiqueVisit"
            : "Purchase";
        state.TargetBatchId = chosen.Purchase.Batch.BatchId;
        state.TargetItemId = chosen.Purchase.Batch.ItemId;
        state.TargetItemScore = 0;
        state.LastTopItemScore = 0;
        if (preparedPath != null && npc.currentLocation != null)
        {
            StorePreparedCustomerPath(state, npc.currentLocation, npc.TilePoint, chosen.Route.StandTile, MirrorCustomerPhase.WalkingToShelf, preparedPath);
        }

        // The summary lists up to 8 candidates by shortest path, including rejected ones, each
        // with a shelf id cut to its first 8 characters.
        state.LastScoreSummary = string.Join("; ", candidates
            .OrderBy(candidate => candidate.Route.PathLength)
            .ThenBy(candidate => candidate.Route.Shelf.InstanceId, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .Select(candidate => $"{candidate.Purchase.Item.Id}@{candidate.Route.Shelf.InstanceId[..Math.Min(8, candidate.Route.Shelf.InstanceId.Length)]}:p{candidate.Route.PathLength}:liked={candidate.Purchase.IsNpcLiked}"));
        return true;
    }

    private DemandTargetScanState GetOrCreateDemandTargetScan(MirrorCustomerState state, NPC npc)
    {
        GameLocation location = npc.currentLocation;
        long storeIndexVersion = services.ShopSimulation.StoreIndex.Version;
        // A location of null gives fingerprint 0 and an empty shelf list, so the scan finishes
        // with no candidates.
        ulong topologyFingerprint = location == null ? 0 : services.RuntimeRoutes.GetRouteTopologyFingerprint(location);
        // An existing scan is reused only if it still matches the customer, the store index
        // version and the route topology fingerprint. Otherwise it is replaced, so a change to
        // stock or layout restarts the search.
        if (demandTargetScans.TryGetValue(state.Id, out DemandTargetScanState? existing)
            && existing.Matches(state, npc, storeIndexVersion, topologyFingerprint))
        {
            return existing;
        }

        bool isEntertainment = state.CurrentIntent?.Type == CustomerIntentType.UseEntertainment;
        bool isAntiqueVisit = IsAntiqueVisitOrderLine(state);
        bool hasAnyArea = !isEntertainment
            && location != null
            && services.Store.GetStoreAreasForLocation(location.NameOrUniqueName).Count > 0;
        HashSet<string>? areaShelfIds = null;
        string areaId = "";
        bool selectedDemandArea = !isEntertainment && TrySelectDemandArea(state, npc, out areaShelfIds, out areaId);

        // The scan holds copies of the intent, the need and the visited sets, so later changes to
        // the customer's live state do not change its snapshot.
        DemandTargetScanState created = new()
        {
            LocationName = location?.NameOrUniqueName ?? "",
            Start = npc.TilePoint,
            StoreIndexVersion = storeIndexVersion,
            TopologyFingerprint = topologyFingerprint,
            Intent = CloneCustomerIntent(state.CurrentIntent),
            Need = CloneCustomerNeed(state.Need),
            ActiveOrderLineIndex = state.Order?.ActiveLineIndex ?? -1,
            PurchaseCount = state.CurrentDemandPurchaseCount,
            MaxPurchaseCount = state.MaxPurchaseCount,
            VisitedShelfCount = state.RouteMemory.VisitedShelfIds.Count,
            VisitedItemCount = state.RouteMemory.VisitedShelfItemKeys.Count,
            IsEntertainment = isEntertainment,
            IsAntiqueVisit = isAntiqueVisit,
            HasAnyArea = hasAnyArea,
            SelectedDemandArea = selectedDemandArea,
            AreaShelfIds = areaShelfIds,
            AreaId = areaId,
            Stage = areaShelfIds == null ? DemandTargetScanStage.Fallback : DemandTargetScanStage.Area,
            RealNpc = GetRealNpcCached(state.RealNpcName),
            VisitedShelfIds = state.RouteMemory.VisitedShelfIds.ToHashSet(StringComparer.OrdinalIgnoreCase),
            VisitedItemKeys = state.RouteMemory.VisitedShelfItemKeys.ToHashSet(StringComparer.OrdinalIgnoreCase)
        };
        created.Shelves = location == null
            ? new List<ShelfState>()
            : BuildDemandTargetShelfSnapshot(state, location, created, areaShelfIds, null);
        demandTargetScans[state.Id] = created;
        return created;
    }

    private static CustomerIntent? CloneCustomerIntent(CustomerIntent? intent)
    {
        if (intent == null)
        {
            return null;
        }

        return new CustomerIntent
        {
            Id = intent.Id,
            Type = intent.Type,
            TargetCategoryId = intent.TargetCategoryId,
            TargetTagId = intent.TargetTagId,
            TargetItemId = intent.TargetItemId,
            TargetShelfId = intent.TargetShelfId,
            DemandProfileId = intent.DemandProfileId,
            DemandGroupId = intent.DemandGroupId,
            Priority = intent.Priority,
            IsForced = intent.IsForced,
            SourceId = intent.SourceId,
            ParentIntentId = intent.ParentIntentId,
            ChainDepth = intent.ChainDepth,
            TriggerCount = intent.TriggerCount,
            AttemptCount = intent.AttemptCount,
            MaxAttempts = intent.MaxAttempts,
            FailurePolicy = intent.FailurePolicy
        };
    }

    /// <summary>
    /// The accepted category and item arrays are copied with ToArray, so the snapshot does not
    /// share array instances with the live need.
    /// </summary>
    private static CustomerNeedState CloneCustomerNeed(CustomerNeedState need)
    {
        return new CustomerNeedState
        {
            TargetCategory = need.TargetCategory,
            TargetItemId = need.TargetItemId,
            TextKey = need.TextKey,
            DemandProfileId = need.DemandProfileId,
            DemandGroupId = need.DemandGroupId,
            AcceptedCategories = need.AcceptedCategories.ToArray(),
            AcceptedItemIds = need.AcceptedItemIds.ToArray(),
            RequiredStorageState = need.RequiredStorageState,
            AcceptAnyStockedItem = need.AcceptAnyStockedItem,
            MaxPurchaseCount = need.MaxPurchaseCount
        };
    }

    private bool AdvanceDemandTargetScan(MirrorCustomerState state, NPC npc, DemandTargetScanState scan)
    {
        // If the NPC has left the scanned location, the scan counts as finished and unreachable,
        // not deferred, so the caller stops waiting on it.
        if (npc.currentLocation == null || !npc.currentLocation.NameOrUniqueName.Equals(scan.LocationName, StringComparison.OrdinalIgnoreCase))
        {
            scan.Status = DemandTargetSelectionStatus.StaticUnreachable;
            return true;
        }

        // ShelfIndex and CurrentShelf hold the resume point between calls; a null CurrentShelf
        // means the shelf at ShelfIndex has not been prepared yet.
        while (scan.ShelfIndex < scan.Shelves.Count)
        {
            ShelfState shelf = scan.Shelves[scan.ShelfIndex];
            if (scan.CurrentShelf == null)
            {
                List<(ShelfStockBatchState, CosItemDef)> matchingStock = new();
                foreach ((ShelfStockBatchState stockBatch, CosItemDef stockItem) in services.Store.EnumerateShelfBatches(shelf))
                {
                    // Only batches that match the current intent and whose shelf-item key is not
                    // in the visited snapshot are kept; a shelf with none of these is skipped
                    // without a stand-tile search.
                    if (BatchMatchesCurrentIntent(state, stockBatch, stockItem)
                        && !scan.VisitedItemKeys.Contains(GetShelfItemVisitKey(shelf, stockBatch.ItemId)))
                    {
                        matchingStock.Add((stockBatch, stockItem));
                    }
                }

                if (matchingStock.Count == 0)
                {
                    scan.ShelfIndex++;
                    continue;
                }

                // Stand tiles are tried by priority, then alignment distance, then Y and X, which
                // gives a fixed order for the incremental stand search.
                List<Point> standTiles = services.Store.GetShelfStandCandidateTiles(shelf)
                    .OrderBy(tile => services.Store.GetShelfStandPriority(shelf, tile))
                    .ThenBy(tile => services.Store.GetShelfStandAlignmentDistance(shelf, tile))
                    .ThenBy(tile => tile.Y)
                    .ThenBy(tile => tile.X)
                    .ToList();
                scan.CurrentShelf = new DemandShelfStandScanState(shelf, matchingStock, standTiles);
            }

            // A false result means the stand search for this shelf is not done. Index and
            // CurrentShelf are left unchanged, so the next call continues on the same shelf.
            if (!AdvanceDemandShelfStandScan(state, npc, scan.CurrentShelf, out ShelfStandSearchStatus standStatus, out Stack<Point>? path))
            {
                scan.Status = DemandTargetSelectionStatus.Deferred;
                return false;
            }

            // Each shelf's outcome is merged into AggregateStatus, which becomes the final status
            // when the scan finds no candidates.
            scan.AggregateStatus = MergeDemandTargetSelectionStatus(
                scan.AggregateStatus,
                standStatus == ShelfStandSearchStatus.Selected
                    ? DemandTargetSelectionStatus.Found
                    : standStatus == ShelfStandSearchStatus.TemporarilyBlocked
                    ? DemandTargetSelectionStatus.TemporarilyBlocked
                    : DemandTargetSelectionStatus.StaticUnreachable);
            if (scan.CurrentShelf.Best is { } bestRoute)
            {
                ShelfRouteCandidate route = bestRoute;
                // All matching batches on a shelf share the one best route and path, so each
                // becomes its own candidate with the same stand tile.
                foreach ((ShelfStockBatchState batch, CosItemDef item) in scan.CurrentShelf.MatchingStock)
                {
                    string lifeState = services.Store.GetShelfLifeState(batch, item);
                    bool isNpcLiked = IsNpcLikedPurchaseCandidate(state, batch, item, scan);
                    CustomerPurchaseCandidate purchase = new(shelf, batch, item, lifeState, route.PathLength, isNpcLiked);
                    scan.Candidates.Add(new DemandRouteCandidate(route, purchase, path));
                }
            }

            scan.ShelfIndex++;
            scan.CurrentShelf = null;
        }

        // An area scan that found nothing restarts once over a rebuilt shelf snapshot in the
        // Fallback stage, with AreaId cleared. Since the stage is now Fallback, the recursive call
        // cannot fall back again.
        if (scan.Stage == DemandTargetScanStage.Area && scan.Candidates.Count == 0)
        {
            scan.Stage = DemandTargetScanStage.Fallback;
            scan.AreaId = "";
            scan.Shelves = BuildDemandTargetShelfSnapshot(state, npc.currentLocation, scan, null, scan.AreaShelfIds);
            scan.ShelfIndex = 0;
            scan.CurrentShelf = null;
            return AdvanceDemandTargetScan(state, npc, scan);
        }

        // Found whenever any candidate exists, even if some shelves were blocked; otherwise the
        // merged per-shelf status.
        scan.Status = scan.Candidates.Count > 0 ? DemandTargetSelectionStatus.Found : scan.AggregateStatus;
        return true;
    }
}
