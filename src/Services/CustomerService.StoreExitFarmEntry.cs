/*
 * Picks the tiles a mirror customer moves between: a reachable exit tile around the store door,
 * the landing and walk-start tiles outside the store, the tile where customers arrive on the farm
 * from neighbouring outdoor maps, and the register tile and queue slot. Point.Zero is the "no
 * tile" result throughout, so callers must treat it as failure and never as a real tile.
 * Per-customer state is kept between calls in shared dictionaries: a rotating candidate offset for
 * exit targets and cooldowns for diagnostic logs. Farm entry candidates are cached per farm
 * topology. Joining a register queue changes the customer's phase, satisfaction and register
 * fields, then relies on queue reconciliation to hand out the actual slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Menus;
using StardewValley.Tools;

namespace CommercializationOfStardewValley.Services
{
    /// <summary>Controls mirror customer lifecycle, pathfinding, dialogue, purchase behavior, and encounter flow.</summary>
    public sealed partial class CustomerService
    {
        /// <summary>
        /// Builds candidate tiles around the store door in order: the door, its four neighbours,
        /// then rings at Manhattan distance 2 to 4. It returns the first one that passes the edge,
        /// occupancy, walkability and static reachability checks, or Point.Zero if none does. When
        /// Point.Zero comes back, transientlyBlocked tells the caller whether a character or a
        /// deferred probe caused it, so a retry may succeed.
        /// </summary>
        private Point ResolveLeavingStoreTarget(MirrorCustomerState state, NPC npc, out bool transientlyBlocked)
        {
            transientlyBlocked = false;
            if (npc.currentLocation == null)
            {
                return Point.Zero;
            }

            List<Point> candidates = new()
            {
                state.DoorTile,
                new Point(state.DoorTile.X, state.DoorTile.Y + 1),
                new Point(state.DoorTile.X - 1, state.DoorTile.Y),
                new Point(state.DoorTile.X + 1, state.DoorTile.Y),
                new Point(state.DoorTile.X, state.DoorTile.Y - 1)
            };
            // Each ring holds the points where |dx|+|dy| equals distance. For distance 2 with the
            // door at (10,5), x=8 adds only (8,5), and x=10 adds both (10,3) and (10,7). That
            // makes 4·distance points per ring.
            for (int distance = 2; distance <= 4; distance++)
            {
                for (int x = state.DoorTile.X - distance; x <= state.DoorTile.X + distance; x++)
                {
                    int dy = distance - Math.Abs(x - state.DoorTile.X);
                    candidates.Add(new Point(x, state.DoorTile.Y - dy));
                    if (dy > 0)
                    {
                        candidates.Add(new Point(x, state.DoorTile.Y + dy));
                    }
                }
            }

            candidates = candidates.Distinct().ToList();
            // Resumes scanning where the previous call for this customer left off, so a failing
            // candidate is not retested first every tick. The clamp keeps a stored index valid if
            // the list shrinks, and a customer with no stored index starts at 0.
            int offset = Math.Clamp(leavingTargetCandidateIndexes.GetValueOrDefault(state.Id), 0, Math.Max(0, candidates.Count - 1));
            List<string> candidateDiagnostics = new();
            for (int index = 0; index < candidates.Count; index++)
            {
                // Wraps around the list. With offset 39 and 41 candidates, the order is 39, 40, 0,
                // 1 and so on, so every candidate is tried once per call.
                int candidateIndex = (offset + index) % candidates.Count;
                Point candidate = candidates[candidateIndex];
                // Point.Zero is the failure sentinel, so it can never be returned as a real
                // target, and map-edge tiles are rejected alongside it.
                if (candidate == Point.Zero || IsMapEdgeTile(npc.currentLocation, candidate))
                {
                    candidateDiagnostics.Add($"target={candidate},status=map-edge-or-zero");
                    // Moves the stored start past this candidate, so the next call begins at the
                    // following one even if this call later returns nothing.
                    leavingTargetCandidateIndexes[state.Id] = (candidateIndex + 1) % candidates.Count;
                    continue;
                }

                // A non-customer character standing on the tile is a temporary condition. The call
                // is flagged as transiently blocked, but scanning continues in case another tile
                // works. Standing on the tile yourself does not count as blocking.
                if (IsCustomerTileBlockedByNonCustomerCharacter(npc.currentLocation, candidate, npc) && !IsAtTile(npc, candidate))
                {
                    transientlyBlocked = true;
                    candidateDiagnostics.Add($"target={candidate},status=character-blocked,blockers={DescribeLeavingTargetBlockers(npc.currentLocation, candidate, npc)}");
                    leavingTargetCandidateIndexes[state.Id] = (candidateIndex + 1) % candidates.Count;
                    continue;
                }

                if (!services.Store.IsNpcPathTileWalkable(npc.currentLocation, candidate, npc) && !IsAtTile(npc, candidate))
                {
                    candidateDiagnostics.Add($"target={candidate},status=tile-not-walkable,collision={services.RuntimeRoutes.DescribeTileCollision(npc.currentLocation, candidate, npc)}");
                    leavingTargetCandidateIndexes[state.Id] = (candidateIndex + 1) % candidates.Count;
                    continue;
                }

                // Probes a route from the customer's current tile. Being already on the candidate
                // is accepted even when the probe fails.
                StaticRouteReachability staticReachability = services.RuntimeRoutes.ProbeStaticReachability(npc, npc.currentLocation, npc.TilePoint, candidate);
                if (staticReachability == StaticRouteReachability.Reachable || IsAtTile(npc, candidate))
                {
                    candidateDiagnostics.Add($"target={candidate},status=static-reachable");
                    LogLeavingTargetDiagnostics(state, npc, candidates, offset, candidateDiagnostics, $"selected={candidate}");
                    // Clears the rotation so the next departure starts again from the door tile.
                    leavingTargetCandidateIndexes.Remove(state.Id);
                    return candidate;
                }

                // A deferred probe stops the whole scan rather than moving on. The stored index
                // stays on this candidate so the same tile is probed first on the next call.
                if (staticReachability == StaticRouteReachability.Deferred)
                {
                    transientlyBlocked = true;
                    candidateDiagnostics.Add($"target={candidate},status=static-reachability-deferred");
                    // Keep the current candidate queued so it is tested again.
                    leavingTargetCandidateIndexes[state.Id] = candidateIndex;
                    break;
                }

                candidateDiagnostics.Add($"target={candidate},status=path-failed,collision={services.RuntimeRoutes.DescribeTileCollision(npc.currentLocation, candidate, npc)}");
                leavingTargetCandidateIndexes[state.Id] = (candidateIndex + 1) % candidates.Count;
            }

            // Reached after a full pass with no success, or after a deferral break. The outcome
            // text reflects transientlyBlocked so logs separate "try again later" from "nothing
            // reachable".
            LogLeavingTargetDiagnostics(state, npc, candidates, offset, candidateDiagnostics, transientlyBlocked ? "deferred=character-or-path-budget" : "result=no-reachable-candidate");
            return Point.Zero;
        }

        /// <summary>
        /// Writes the candidate list and per-candidate results only when detailed logs are enabled.
        /// Output is throttled to once per 60 simulation ticks per customer, so a customer stuck
        /// every tick does not flood the log.
        /// </summary>
        private void LogLeavingTargetDiagnostics(MirrorCustomerState state, NPC npc, IReadOnlyList<Point> candidates, int startIndex, IReadOnlyList<string> candidateDiagnostics, string outcome)
        {
            if (!services.Config.ShowDetailedLogs)
            {
                return;
            }

            const int logCooldownTicks = 60;
            int now = services.WorldSimulationClock.Tick;
            if (nextLeavingTargetDiagnosticLogTicks.TryGetValue(state.Id, out int nextLogTick) && now < nextLogTick)
            {
                return;
            }

            nextLeavingTargetDiagnosticLogTicks[state.Id] = now + logCooldownTicks;
            // The id is cut to its first 8 characters, or fewer for shorter ids, to keep the line
            // readable.
            services.Monitor.Log($"COS customer leaving-target diagnostics: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, runtime={npc.Name}, phase={state.Phase}, location={npc.currentLocation?.NameOrUniqueName}, from={npc.TilePoint}, door={state.DoorTile}, candidateStart={startIndex}, candidates=[{string.Join(";", candidates)}], outcome={outcome}, checks=[{string.Join(";", candidateDiagnostics)}]");
        }

        /// <summary>
        /// Lists the farmers and visible characters overlapping a tile, for diagnostics. The
        /// customer itself, invisible characters and characters whose names start with COS_NPC_ are
        /// excluded.
        /// </summary>
        private string DescribeLeavingTargetBlockers(GameLocation location, Point tile, NPC customer)
        {
            // The tile rectangle is inset by one pixel on each side, so a character merely
            // touching the tile edge is not counted. Tile (3,5) becomes pixels 193–254 by 321–382.
            Rectangle bounds = new(tile.X * 64 + 1, tile.Y * 64 + 1, 62, 62);
            List<string> blockers = new();
            blockers.AddRange(location.farmers.Where(farmer => !ReferenceEquals(farmer, customer) && farmer.GetBoundingBox().Intersects(bounds)).Select(farmer => $"farmer:{farmer.Name}@{farmer.TilePoint}"));
            blockers.AddRange(location.characters.Where(other => other != customer && !other.IsInvisible && !other.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase) && other.GetBoundingBox().Intersects(bounds)).Select(other => $"npc:{other.Name}@{other.TilePoint}"));
            return blockers.Count == 0 ? "none" : string.Join("|", blockers);
        }
        /// <summary>
        /// Returns the exterior door from the store's route anchor, or Point.Zero when the store
        /// has no anchor.
        /// </summary>
        private Point GetStoreExteriorDoorTile(GameLocation storeLocation)
        {
            if (!TryGetStoreRouteAnchor(storeLocation.NameOrUniqueName, out StoreRouteAnchor anchor))
            {
                return Point.Zero;
            }

            return anchor.StoreExteriorDoor;
        }

        /// <summary>
        /// Lookup order: the exterior name saved on the customer, then the store's route anchor,
        /// then the farm. A saved name that no longer resolves gives null rather than falling
        /// through.
        /// </summary>
        private GameLocation GetStoreExteriorLocation(MirrorCustomerState state)
        {
            if (!string.IsNullOrWhiteSpace(state.StoreExteriorLocationName))
            {
                return Game1.getLocationFromName(state.StoreExteriorLocationName);
            }

            GameLocation? storeLocation = Game1.getLocationFromName(state.LocationName);
            if (storeLocation != null && TryGetStoreRouteAnchor(storeLocation.NameOrUniqueName, out StoreRouteAnchor anchor))
            {
                return anchor.ExteriorLocation;
            }

            return Game1.getFarm();
        }

        /// <summary>
        /// Uses the saved exterior door, or derives one from the store when none is saved. The
        /// landing tile is one tile below that door, so a door at (10,8) lands at (10,9). If that
        /// tile is unsafe, the nearest walkable tile is used instead.
        /// </summary>
        private Point ResolveStoreExteriorLandingTile(MirrorCustomerState state, Character character)
        {
            Point doorTile = state.StoreExteriorDoorTile;
            if (doorTile == Point.Zero)
            {
                GameLocation? storeLocation = Game1.getLocationFromName(state.LocationName);
                if (storeLocation != null)
                {
                    doorTile = GetStoreExteriorDoorTile(storeLocation);
                }
            }

            if (doorTile == Point.Zero)
            {
                return Point.Zero;
            }

            GameLocation? exteriorLocation = GetStoreExteriorLocation(state);
            if (exteriorLocation == null)
            {
                return Point.Zero;
            }

            Point landingTile = new(doorTile.X, doorTile.Y + 1);
            return IsSafePlacementTile(exteriorLocation, landingTile, character)
                ? landingTile
                : FindNearbyWalkable(exteriorLocation, landingTile, character);
        }

        /// <summary>
        /// Chooses where the customer starts walking outside the store. The landing tile and its
        /// four neighbours are tried first, and a tile must be placeable, free of non-customer
        /// characters and allow movement to start. Otherwise the code falls back to a nearby
        /// unoccupied movable tile, and finally to any nearby walkable tile.
        /// </summary>
        private Point ResolveStoreExteriorWalkStartTile(MirrorCustomerState state, Character character)
        {
            GameLocation? exteriorLocation = GetStoreExteriorLocation(state);
            if (exteriorLocation == null)
            {
                return Point.Zero;
            }

            Point landingTile = ResolveStoreExteriorLandingTile(state, character);
            if (landingTile == Point.Zero)
            {
                return Point.Zero;
            }

            Point[] candidates = new[]
            {
                landingTile,
                new Point(landingTile.X, landingTile.Y + 1),
                new Point(landingTile.X - 1, landingTile.Y),
                new Point(landingTile.X + 1, landingTile.Y),
                new Point(landingTile.X, landingTile.Y - 1)
            };

            foreach (Point candidate in candidates.Distinct())
            {
                if (IsSafePlacementTile(exteriorLocation, candidate, character)
                    && !IsCustomerTileBlockedByNonCustomerCharacter(exteriorLocation, candidate, character)
                    && CanStartMovingFromTile(exteriorLocation, candidate, character))
                {
                    return candidate;
                }
            }

            Point unoccupiedMovable = FindNearbyWalkableUnoccupiedWithMovement(exteriorLocation, landingTile, character);
            if (unoccupiedMovable != Point.Zero)
            {
                return unoccupiedMovable;
            }

            return FindNearbyWalkable(exteriorLocation, landingTile, character);
        }

        private Point GetFarmEntryTile(Point preferredTarget)
        {
            Farm farm = Game1.getFarm();
            IReadOnlyList<FarmInboundLandingCandidate> landingCandidates = GetFarmInboundLandingCandidates(farm, Game1.player);
            foreach (FarmInboundLandingCandidate entrance in landingCandidates
                .OrderBy(entrance => entrance.Score)
                .ThenBy(entrance => preferredTarget == Point.Zero ? 0 : Distance(entrance.LandingTile, preferredTarget)))
            {
                Point candidate = entrance.LandingTile;
                if (candidate != Point.Zero && IsSafePlacementTile(farm, candidate, Game1.player) && CanStartMovingFromTile(farm, candidate, Game1.player))
                {
                    services.Monitor.Log($"COS customer farm inbound landing selected: farm={farm.NameOrUniqueName}, preferred={preferredTarget}, entrance={entrance.Id}, source={entrance.SourceLocationName}, sourceExit={entrance.SourceExitTile}, landing={entrance.LandingTile}, reason=inbound-warp-target");
                    return candidate;
                }
            }

            // The miss is logged at most every 900 ticks per farm topology and preferred tile, so
            // repeated failures each tick stay quiet while a change in layout or target logs
            // again.
            string missKey = $"{farm.NameOrUniqueName}:topology={services.RuntimeRoutes.GetRouteTopologyFingerprint(farm):X16}:preferred={preferredTarget.X},{preferredTarget.Y}";
            int now = services.WorldSimulationClock.Tick;
            if (!nextFarmEntryUnavailableLogTicks.TryGetValue(missKey, out int nextLogTick) || now >= nextLogTick)
            {
                nextFarmEntryUnavailableLogTicks[missKey] = now + 900;
                services.Monitor.Log($"COS customer farm inbound landing unavailable: farm={farm.NameOrUniqueName}, preferred={preferredTarget}, reason=no-valid-inbound-warp-target", LogLevel.Warn);
            }

            return Point.Zero;
        }

        /// <summary>
        /// Collects every tile on the farm reachable by a warp or door from another outdoor
        /// location. The list is cached under a key that includes the route topology fingerprint
        /// and the number of game locations, so a layout change or a new location rebuilds it.
        /// </summary>
        private IReadOnlyList<FarmInboundLandingCandidate> GetFarmInboundLandingCandidates(Farm farm, Character character)
        {
            string cacheKey = $"{farm.NameOrUniqueName}:topology={services.RuntimeRoutes.GetRouteTopologyFingerprint(farm):X16}:locations={Game1.locations.Count}";
            if (farmEntranceCache.TryGetValue(cacheKey, out IReadOnlyList<FarmInboundLandingCandidate>? cached))
            {
                return cached;
            }

            List<FarmInboundLandingCandidate> candidates = new();
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (GameLocation source in Game1.locations.Where(location => location.IsOutdoors && location is not Farm))
            {
                // Sources the farm warps back to score 0 and others 100. Door entries add 10. A
                // door from a linked source scores 10, and a door from an unlinked one scores 110,
                // so direct warps from linked maps come first.
                int score = farm.warps.Any(warp => warp.TargetName.Equals(source.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) || warp.TargetName.Equals(source.Name, StringComparison.OrdinalIgnoreCase)) ? 0 : 100;
                foreach (Warp warp in source.warps)
                {
                    if (IsFarmWarpTarget(warp.TargetName, farm))
                    {
                        TryAddFarmInboundLandingCandidate(farm, character, candidates, seen, $"warp:{source.NameOrUniqueName}:{warp.X},{warp.Y}", source.NameOrUniqueName, new Point(warp.X, warp.Y), services.RuntimeRoutes.ResolveVanillaWarpTargetTile(source, farm, warp), score);
                    }
                }

                foreach (KeyValuePair<Point, string> door in source.doors.Pairs)
                {
                    Warp? doorWarp = source.getWarpFromDoor(door.Key, character);
                    if (doorWarp != null && IsFarmWarpTarget(doorWarp.TargetName, farm))
                    {
                        TryAddFarmInboundLandingCandidate(farm, character, candidates, seen, $"door:{source.NameOrUniqueName}:{door.Key.X},{door.Key.Y}", source.NameOrUniqueName, door.Key, services.RuntimeRoutes.ResolveVanillaWarpTargetTile(source, farm, doorWarp), score + 10);
                    }
                }
            }

            // The extra sort keys make the order deterministic when scores tie, so the same layout
            // always yields the same preferred entrance.
            IReadOnlyList<FarmInboundLandingCandidate> ordered = candidates
                .OrderBy(candidate => candidate.Score)
                .ThenBy(candidate => candidate.SourceLocationName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.SourceExitTile.Y)
                .ThenBy(candidate => candidate.SourceExitTile.X)
                .ToList();
            farmEntranceCache[cacheKey] = ordered;
            services.Monitor.Log($"COS customer farm inbound landing graph built: farm={farm.NameOrUniqueName}, map={farm.map.Layers[0].LayerWidth}x{farm.map.Layers[0].LayerHeight}, candidates={ordered.Count}");
            return ordered;
        }

        /// <summary>
        /// Skips Point.Zero, off-map and unplaceable landing tiles. Entries with the same source,
        /// exit tile and landing tile are added only once.
        /// </summary>
        private void TryAddFarmInboundLandingCandidate(Farm farm, Character character, List<FarmInboundLandingCandidate> candidates, HashSet<string> seen, string id, string sourceLocationName, Point sourceExitTile, Point landingTile, int score)
        {
            if (landingTile == Point.Zero || !farm.isTileOnMap(landingTile.ToVector2()) || !IsSafePlacementTile(farm, landingTile, character))
            {
                return;
            }

            string key = $"{sourceLocationName}:{sourceExitTile.X},{sourceExitTile.Y}:{landingTile.X},{landingTile.Y}";
            if (!seen.Add(key))
            {
                return;
            }

            candidates.Add(new FarmInboundLandingCandidate(id, sourceLocationName, sourceExitTile, landingTile, score));
        }

        /// <summary>
        /// Matches either the farm's unique name or its plain name, case-insensitively. A null or
        /// blank target is never a match.
        /// </summary>
        private bool IsFarmWarpTarget(string? targetLocationName, Farm farm)
        {
            return !string.IsNullOrWhiteSpace(targetLocationName)
                && (targetLocationName.Equals(farm.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                    || targetLocationName.Equals(farm.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the customer-side tile of the location's register, moved to a nearby walkable
        /// tile if it is unsafe. If the location cannot be loaded, the raw register tile is
        /// returned without checks.
        /// </summary>
        private Point GetRegisterTile(string storeLocationName)
        {
            ShelfState? register = services.Store.GetRegisterForLocation(storeLocationName);
            if (register == null)
            {
                return Point.Zero;
            }

            GameLocation? location = Game1.getLocationFromName(storeLocationName);
            Point registerCustomerTile = services.Store.GetRegisterCustomerTile(register);
            if (location == null)
            {
                return registerCustomerTile;
            }

            return IsSafePlacementTile(location, registerCustomerTile, Game1.player)
                ? registerCustomerTile
                : FindNearbyWalkable(location, registerCustomerTile, Game1.player);
        }

        /// <summary>
        /// Returns true when the customer either got into a queue or can keep waiting for one. It
        /// returns false only if it failed to join and has an empty cart or is not allowed to wait.
        /// </summary>
        private bool TryEnterOrWaitForRegisterQueue(MirrorCustomerState state, NPC npc)
        {
            // Reset before the join attempt so the flag reflects only route work deferred during
            // this attempt, which picks the failure reason below.
            lastRoutePathBuildDeferred = false;
            if (TryBeginRegisterQueue(state, npc))
            {
                return true;
            }

            if (state.Cart.Count == 0 || !CanWaitForRegisterQueue(state))
            {
                return false;
            }

            state.Phase = MirrorCustomerPhase.WalkingToRegister;
            // A negative value means not yet queued. The first queue time is kept across retries.
            if (state.QueuedAtRegisterTick < 0)
            {
                state.QueuedAtRegisterTick = services.WorldSimulationClock.Tick;
            }

            state.LastRouteFailureReason = lastRoutePathBuildDeferred ? "register-queue-route-work-deferred" : "register-queue-awaiting-reachable-slot";
            MarkRegisterQueueDirty(state.LocationName);
            // Clears the path so the customer does not keep walking toward a slot it does not
            // hold.
            ClearPath(state);
            return true;
        }

        /// <summary>
        /// Assigns the customer to the register with the shortest queue that is still below the
        /// length limit. Every failed attempt applies the QueueBlocked satisfaction change, so
        /// retrying each tick adds it each time.
        /// </summary>
        private bool TryBeginRegisterQueue(MirrorCustomerState state, NPC npc)
        {
            IReadOnlyList<ShelfState> registers = services.Store.GetRegistersForLocation(state.LocationName);
            GameLocation? location = Game1.getLocationFromName(state.LocationName);
            if (registers.Count == 0 || location == null)
            {
                state.Satisfaction += state.BehaviorSnapshot.SatisfactionRules.QueueBlocked;
                return false;
            }

            // Registered effects can adjust the maximum queue length before the choice is made.
            CustomerQueueTuning queueTuning = services.Effects.ApplyBeforeRegisterQueueJoin(state, new CustomerQueueTuning { MaxQueueLength = state.BehaviorSnapshot.MaxRegisterQueueLength });
            ShelfState? best = registers
                .Select(candidate => new
                {
                    Register = candidate,
                    QueueCount = services.Save.Current.MirrorCustomers.Count(customer => !customer.Id.Equals(state.Id, StringComparison.OrdinalIgnoreCase)
                        && customer.LocationName.Equals(state.LocationName, StringComparison.OrdinalIgnoreCase)
                        && customer.RegisterInstanceId.Equals(candidate.InstanceId, StringComparison.OrdinalIgnoreCase)
                        && customer.Phase is MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout
                        && customer.RegisterQueueIndex >= 0)
                })
                .Where(candidate => candidate.QueueCount < Math.Max(1, queueTuning.MaxQueueLength))
                .OrderBy(candidate => candidate.QueueCount)
                .ThenBy(candidate => candidate.Register.TileY)
                .ThenBy(candidate => candidate.Register.TileX)
                .Select(candidate => candidate.Register)
                .FirstOrDefault();

            // Either all registers are full or the filter removed every one. A limit of 0 or less
            // still allows one queued customer because of the Math.Max(1, …) floor.
            if (best == null)
            {
                state.Satisfaction += state.BehaviorSnapshot.SatisfactionRules.QueueBlocked;
                return false;
            }

            if (state.QueuedAtRegisterTick < 0)
            {
                state.QueuedAtRegisterTick = services.WorldSimulationClock.Tick;
            }
            state.Phase = MirrorCustomerPhase.WalkingToRegister;
            state.RegisterInstanceId = best.InstanceId;
            state.RegisterTile = services.Store.GetRegisterCustomerTile(best);
            state.Satisfaction += state.BehaviorSnapshot.SatisfactionRules.QueueJoin;
            services.Reviews.EnsureInStoreReview(state, npc);
            MarkRegisterQueueDirty(state.LocationName);

            // The unzoned-layout remark is shown at most once per customer.
            if (state.UsedUnzonedFallback && !state.LayoutCommentShown)
            {
                QueueCustomerBubble(state, npc, GetShoppingText("customer.layout.unzoned_checkout"));
                state.LayoutCommentShown = true;
            }

            // Reconciliation hands out the queue index and tile. This method succeeds only if that
            // gave this customer a slot, while the register, phase and QueueJoin satisfaction stay
            // set either way.
            ReconcileRegisterQueues();
            ClearPath(state, true);
            return state.RegisterQueueIndex >= 0 && state.RegisterQueueTile != Point.Zero;
        }

    }
}
