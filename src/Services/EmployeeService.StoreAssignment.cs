/*
 * Spreads active employees over store branches and drives each employee's daily walk into its
 * store. RebalanceEmployeeWorkLocations visits employees in role-priority order and pins contract
 * store choices. Every other employee gets the candidate store with the lowest overflow score, and
 * the per-store counts fill up as it goes, so each later employee sees the earlier picks.
 * AssignEmployeeToStore rewrites the saved route data and can reset a spawned NPC so it walks from
 * where it stands. BeginEmployeeCommute starts the per-day commute. UpdateEmployeeEntryRoute then
 * moves the NPC from walking_store_door through the door into walking_work, where role routines
 * take over, and restockers with nothing to do spread out from the doorway using a per-employee
 * cursor.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Menus;
using StardewValley.Pathfinding;
using StardewValley.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.Services;
public sealed partial class EmployeeService
{
    /// <summary>
    /// Returns true only when at least one unpinned employee was moved to a different store.
    /// Correcting a pinned employee's WorkLocationName to its contract choice does not set the
    /// result.
    /// </summary>
    private bool RebalanceEmployeeWorkLocations(bool preferOpenStores = true, bool routeActiveEmployees = false, bool assignGaps = true, bool warpExisting = true)
    {
        // assignGaps: false leaves an employee whose store is still a candidate where it is; warpExisting: false routes
        // spawned employees from where they stand, as routeActiveEmployees does (otherwise only the saved assignment
        // changes, and the next runtime sync puts an employee at work straight into its new store).
        if (!Context.IsWorldReady)
        {
            // Before a save is loaded nothing is touched and false is returned.
            return false;
        }

        // With preferOpenStores, candidates are today's open stores when any exist, otherwise the
        // planned branches. No candidates means no employee can be placed, so nothing changes.
        List<string> candidates = GetEmployeeStoreCandidates(preferOpenStores);
        if (candidates.Count == 0)
        {
            return false;
        }

        // Each counter starts with that store's register count, which the cashier score treats as
        // the number of free cashier slots. The case-insensitive comparer lets lookups by
        // employee.WorkLocationName match whatever case was saved.
        Dictionary<string, EmployeeStoreAssignmentCounts> counts = candidates.ToDictionary(
            locationName => locationName,
            locationName => new EmployeeStoreAssignmentCounts(services.Store.GetRegistersForLocation(locationName).Count),
            StringComparer.OrdinalIgnoreCase);
        bool changed = false;
        // Managers are placed first, then restockers, guides, cashiers and pet managers, so
        // higher-priority roles claim empty stores before lower ones. Earlier hires win ties, and
        // Id makes the order the same on every run.
        foreach (EmployeeState employee in GetActiveEmployees()
            .OrderBy(employee => GetEmployeeAssignmentRolePriority(employee.Role))
            .ThenBy(employee => employee.HiredDay)
            .ThenBy(employee => employee.Id, StringComparer.OrdinalIgnoreCase))
        {
            // A store branch chosen in the contract is pinned. It is still counted so the employees
            // after it see that store as occupied, but it is never moved by the balancer.
            string contractStoreChoice = NormalizeContractStoreChoice(employee.ContractStoreChoice);
            // NormalizeContractStoreChoice returns an empty string when the chosen branch is no
            // longer planned. Such an employee falls through to normal balancing instead of being
            // pinned to a store that is gone.
            if (!string.IsNullOrWhiteSpace(contractStoreChoice))
            {
                if (!employee.WorkLocationName.Equals(contractStoreChoice, StringComparison.OrdinalIgnoreCase))
                {
                    employee.WorkLocationName = contractStoreChoice;
                }

                // When open stores are preferred, a pinned branch may be closed today and so
                // missing from counts. In that case the employee is simply not counted anywhere.
                if (counts.TryGetValue(contractStoreChoice, out EmployeeStoreAssignmentCounts? contractCount))
                {
                    contractCount.Add(employee.Role);
                }

                continue;
            }

            // With assignGaps false, an employee already in a candidate store keeps it. An
            // employee whose store is not a candidate is still placed by score, which is why the
            // indexer on the next line can never miss.
            string selectedLocationName = assignGaps || !counts.ContainsKey(employee.WorkLocationName) ? SelectEmployeeStoreForAssignment(employee, candidates, counts) : employee.WorkLocationName;
            // The employee is counted before the same-store check, so employees who stay still
            // fill a slot for everyone after them.
            counts[selectedLocationName].Add(employee.Role);
            if (employee.WorkLocationName.Equals(selectedLocationName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // If the selected store cannot be resolved, the employee stays counted there but keeps
            // its saved assignment.
            GameLocation? selectedStore = Game1.getLocationFromName(selectedLocationName);
            if (selectedStore is null)
            {
                continue;
            }

            // A spawned NPC is reset to walk from its position when routing is requested or when
            // warping is disabled.
            AssignEmployeeToStore(employee, selectedStore, routeActiveEmployee: routeActiveEmployees || !warpExisting);
            changed = true;
        }

        if (changed)
        {
            services.Monitor.Log(
                $"COS employee store assignment rebalanced: stores={string.Join(",", candidates)}, active={GetActiveEmployees().Count()}",
                StardewModdingAPI.LogLevel.Info);
        }

        return changed;
    }

    /// <summary>
    /// Candidates are ranked by overflow score, then by fewest employees already assigned, then the
    /// employee's current store to avoid needless moves, then by name for determinism. Example for
    /// a cashier: store A has 2 registers and 1 cashier, scoring 1; store B has 1 register and no
    /// cashier, scoring 0; B is chosen.
    /// </summary>
    private string SelectEmployeeStoreForAssignment(
        EmployeeState employee,
        IReadOnlyList<string> candidates,
        IReadOnlyDictionary<string, EmployeeStoreAssignmentCounts> counts)
    {
        string current = employee.WorkLocationName;
        return candidates
            .OrderBy(locationName => GetEmployeeAssignmentOverflowScore(employee.Role, counts[locationName]))
            .ThenBy(locationName => counts[locationName].Total)
            .ThenBy(locationName => current.Equals(locationName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(locationName => locationName, StringComparer.OrdinalIgnoreCase)
            .First();
    }

    /// <summary>
    /// Zero means a free slot for this role. For single-slot roles, an occupied store scores the
    /// MinimumEmployeeSalary offset plus the existing count, so among occupied stores the one with
    /// fewer of that role ranks first.
    /// </summary>
    private int GetEmployeeAssignmentOverflowScore(string role, EmployeeStoreAssignmentCounts counts)
    {
        if (role.Equals("manager", StringComparison.OrdinalIgnoreCase))
        {
            return counts.Managers <= 0 ? 0 : MinimumEmployeeSalary + counts.Managers;
        }

        if (role.Equals("restocker", StringComparison.OrdinalIgnoreCase))
        {
            return counts.Restockers <= 0 ? 0 : MinimumEmployeeSalary + counts.Restockers;
        }

        if (role.Equals("guide", StringComparison.OrdinalIgnoreCase))
        {
            return counts.Guides <= 0 ? 0 : MinimumEmployeeSalary + counts.Guides;
        }

        if (role.Equals("cashier", StringComparison.OrdinalIgnoreCase) ||
            role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase))
        {
            // A negative register count is treated as zero, so in a store with no registers every
            // cashier lands in the overflow branch.
            int registerCount = Math.Max(0, counts.RegisterCount);
            // Below the register count the score is just the number of cashiers, so stores with
            // more free registers come first. Example: 3 registers and 1 cashier gives 1, while 3
            // registers and 4 cashiers gives MinimumEmployeeSalary + 1.
            if (counts.Cashiers < registerCount)
            {
                return counts.Cashiers;
            }

            return MinimumEmployeeSalary + (counts.Cashiers - registerCount);
        }

        // Roles outside the known set are spread by total headcount alone.
        return counts.Total;
    }

    /// <summary>
    /// Trims the requested name and returns the spelling used in the planned branch list, matched
    /// case-insensitively, or an empty string when there is no match. preferOpenStores is false
    /// here, so a branch that is closed today still counts as a valid pin.
    /// </summary>
    private string NormalizeContractStoreChoice(string workLocationName)
    {
        if (string.IsNullOrWhiteSpace(workLocationName))
        {
            return "";
        }

        string requested = workLocationName.Trim();
        return GetEmployeeStoreCandidates(preferOpenStores: false)
            .FirstOrDefault(locationName => locationName.Equals(requested, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>
    /// Stores the choice as given, then reassigns through AssignEmployeeToStore without routing
    /// when the location exists. If the location does not exist, only the name is saved. If
    /// AssignEmployeeToStore bails out, the choice is still recorded and a later rebalance pins it.
    /// </summary>
    private void AssignContractStoreChoice(EmployeeState employee, string workLocationName)
    {
        if (string.IsNullOrWhiteSpace(workLocationName))
        {
            return;
        }

        employee.ContractStoreChoice = workLocationName;
        GameLocation? store = Game1.getLocationFromName(workLocationName);
        if (store is not null)
        {
            AssignEmployeeToStore(employee, store, routeActiveEmployee: false);
            return;
        }

        employee.WorkLocationName = workLocationName;
    }

    private string GetEmployeeStoreDisplayName(string locationName)
    {
        return services.Store.GetBranchDisplayName(locationName);
    }

    /// <summary>
    /// The lower number is placed first during rebalancing, and any unlisted role sorts last.
    /// </summary>
    private int GetEmployeeAssignmentRolePriority(string role)
    {
        return role switch
        {
            "manager" => 0,
            "restocker" => 1,
            "guide" => 2,
            "cashier" => 3,
            "pet_manager" => 4,
            _ => 5
        };
    }

    /// <summary>
    /// When the employee's restock plan cannot be cancelled, the method returns without changing
    /// any saved field.
    /// </summary>
    private void AssignEmployeeToStore(EmployeeState employee, GameLocation store, bool routeActiveEmployee)
    {
        if (!CancelEmployeeRestockPlan(employee, "store-reassignment"))
        {
            return;
        }

        string previousStoreLocationName = employee.WorkLocationName;
        employee.WorkLocationName = store.NameOrUniqueName;
        // The exterior anchor tells the commute where the store's outside door is. When no anchor
        // is found, it is cleared to an empty name and Point.Zero, which
        // EnsureEmployeeRouteDefaults later treats as missing and tries to resolve again.
        if (TryGetStoreRouteAnchor(store, out GameLocation? anchorLocation, out Point anchorTile))
        {
            employee.StoreExteriorLocationName = anchorLocation.NameOrUniqueName;
            employee.StoreExteriorDoorTile = anchorTile;
        }
        else
        {
            employee.StoreExteriorLocationName = "";
            employee.StoreExteriorDoorTile = Point.Zero;
        }

        employee.StoreInteriorDoorTile = GetInteriorDoorTile(store);
        employee.TargetTile = Point.Zero;
        // Cached work tiles are keyed "id:location". Both the old and the new store's entries are
        // dropped so the employee does not reuse a spot chosen under earlier conditions.
        stableIndoorWorkTiles.Remove(employee.Id + ":" + previousStoreLocationName);
        stableIndoorWorkTiles.Remove(employee.Id + ":" + store.NameOrUniqueName);
        ReleaseRestAreaAssignment(employee);

        // Without routing, or when the employee has no spawned NPC with a location, only the saved
        // data changes.
        if (!routeActiveEmployee || !runtimeEmployees.TryGetValue(employee.Id, out StardewValley.NPC? npc) || npc.currentLocation is null)
        {
            return;
        }

        // The NPC's action state, commute route plan and path are cleared so no movement aimed at
        // the old store carries on.
        ClearEmployeeActionState(npc);
        ClearEmployeeCommuteRoutePlan(employee);
        ClearEmployeePath(employee);

        bool npcCurrentlyInTargetStore = npc.currentLocation.NameOrUniqueName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase);
        // An NPC already standing in the new store becomes idle on its current tile instead of
        // commuting.
        if (npcCurrentlyInTargetStore)
        {
            employee.Phase = "idle";
            employee.RouteLocationName = store.NameOrUniqueName;
            employee.RouteTile = npc.TilePoint;
            employee.RouteUpdatedTick = services.WorldSimulationClock.Tick;
            return;
        }

        // Otherwise the NPC walks to the new store's door, and the route start is recorded as its
        // present location and tile.
        employee.Phase = "walking_store_door";
        employee.StatusTextKey = "employee.dialogue.commuting";
        employee.RouteLocationName = npc.currentLocation.NameOrUniqueName;
        employee.RouteTile = npc.TilePoint;
        employee.RouteUpdatedTick = services.WorldSimulationClock.Tick;
    }

    /// <summary>
    /// Open stores come from the save, keeping only non-blank names that can still host a store;
    /// they are de-duplicated and sorted by name. The planned-branch fallback keeps the branch
    /// order as given.
    /// </summary>
    private List<string> GetEmployeeStoreCandidates(bool preferOpenStores = false, bool requireOpen = false, bool includeCurrentLocation = false)
    {
        // requireOpen: only today's open stores, even when there are none; includeCurrentLocation: the player's current
        // location comes first when a store can open there.
        if (preferOpenStores || requireOpen)
        {
            List<string> openStoreLocations = services.Save.Current.OpenStores
                .Where(openStore => !string.IsNullOrWhiteSpace(openStore.LocationName) &&
                    services.Store.CanOpenStoreInLocation(openStore.LocationName))
                .Select(openStore => openStore.LocationName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(locationName => locationName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An empty open list falls through to planned branches unless requireOpen demands open
            // stores only.
            if (openStoreLocations.Count > 0 || requireOpen)
            {
                return openStoreLocations;
            }
        }

        return services.Store.GetPlannedStoreBranches()
            .Where(branch => !string.IsNullOrWhiteSpace(branch.LocationName))
            .Select(branch => branch.LocationName)
            .Prepend(includeCurrentLocation && Game1.currentLocation is { } current && services.Store.CanOpenStoreInLocation(current.NameOrUniqueName) ? current.NameOrUniqueName : null)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reconciles the employee's saved route fields with the given store, filling or repairing door
    /// tiles as needed.
    /// </summary>
    private void EnsureEmployeeRouteDefaults(EmployeeState employee, StardewValley.GameLocation store)
    {
        if (!employee.WorkLocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            // A commute already started today keeps its phase and route progress when only the
            // store name is corrected.
            bool preserveMeetTodayFromLegacySameLocation =
                employee.CommuteStartDay == Game1.Date.TotalDays;
            employee.WorkLocationName = store.NameOrUniqueName;
            if (TryGetStoreRouteAnchor(store, out GameLocation? anchorLocation, out Point anchorTile))
            {
                employee.StoreExteriorLocationName = anchorLocation.NameOrUniqueName;
                employee.StoreExteriorDoorTile = anchorTile;
            }
            else
            {
                employee.StoreExteriorLocationName = "";
                employee.StoreExteriorDoorTile = Point.Zero;
            }

            employee.StoreInteriorDoorTile = GetInteriorDoorTile(store);
            // Otherwise the commute resets to the start: walking to the door, with no target,
            // route or start day.
            if (!preserveMeetTodayFromLegacySameLocation)
            {
                employee.Phase = "walking_store_door";
                employee.TargetTile = Point.Zero;
                employee.CommuteStartDay = -1;
                employee.RouteLocationName = "";
                employee.RouteTile = Point.Zero;
                employee.RouteUpdatedTick = -1;
            }
        }

        // Retries a missing exterior anchor. If none is found again, the empty values stay.
        if (employee.StoreExteriorDoorTile == Point.Zero || string.IsNullOrWhiteSpace(employee.StoreExteriorLocationName))
        {
            if (TryGetStoreRouteAnchor(store, out GameLocation? anchorLocation, out Point anchorTile))
            {
                employee.StoreExteriorLocationName = anchorLocation.NameOrUniqueName;
                employee.StoreExteriorDoorTile = anchorTile;
            }
        }

        // The interior door tile is recomputed when it is unset, is a player warp tile, or fails
        // the safe-entry check.
        if (employee.StoreInteriorDoorTile == Point.Zero ||
            IsPlayerWarpTile(store, employee.StoreInteriorDoorTile) ||
            !IsSafeIndoorEntryTile(store, employee.StoreInteriorDoorTile, Game1.player))
        {
            employee.StoreInteriorDoorTile = GetInteriorDoorTile(store);
        }

        // An idle employee whose commute has not started today is moved to walking_store_door.
        if (employee.CommuteStartDay != Game1.Date.TotalDays && employee.Phase == "idle")
        {
            employee.Phase = "walking_store_door";
        }
    }

    /// <summary>
    /// Returns false only when a commute already started today and neither force nor fromSleep is
    /// set. In every other case the commute state is rewritten and true is returned.
    /// </summary>
    private bool BeginEmployeeCommute(EmployeeState employee, StardewValley.GameLocation store, bool force = false, bool fromSleep = false)
    {
        int today = Game1.Date.TotalDays;
        // Only one commute may start per game day unless it is forced or starts the day after a sleep.
        if (!force && !fromSleep && employee.CommuteStartDay == today)
        {
            return false;
        }

        // The start point is the source NPC's position when it has a location and a nonzero tile.
        // Otherwise it falls back to the store exterior near the door, or to the farm entry tile
        // when no exterior resolves.
        StardewValley.NPC? sourceNpc = ResolveSourceNpc(employee);
        StardewValley.GameLocation? sourceLocation = sourceNpc?.currentLocation;
        Point sourceTile = sourceNpc?.TilePoint ?? Point.Zero;
        if (sourceLocation is null || sourceTile == Point.Zero)
        {
            StardewValley.GameLocation? exteriorLocation = GetStoreExteriorLocation(employee, store);
            sourceLocation = exteriorLocation ?? Game1.getFarm();
            sourceTile = sourceLocation is StardewValley.Farm
                ? GetFarmEntryTile(employee.StoreExteriorDoorTile)
                : FindNearbyWalkable(sourceLocation, employee.StoreExteriorDoorTile, Game1.player);
        }

        employee.CommuteSourceLocationName = sourceLocation.NameOrUniqueName;
        // The start tile is snapped to a walkable tile, checked against the source NPC or, when
        // there is none, against the player.
        employee.CommuteSourceTile = FindNearbyWalkable(sourceLocation, sourceTile, sourceNpc ?? (StardewValley.Character)Game1.player);
        employee.CommuteStartDay = today;
        employee.RouteLocationName = sourceLocation.NameOrUniqueName;
        employee.RouteTile = employee.CommuteSourceTile;
        employee.RouteUpdatedTick = services.WorldSimulationClock.Tick;
        employee.TargetTile = Point.Zero;
        ClearEmployeeCommuteRoutePlan(employee);
        ClearEmployeePath(employee);
        employee.StatusTextKey = "employee.dialogue.commuting";
        // When the start is already the store location, the door step is skipped and the employee
        // goes straight to walking_work.
        employee.Phase = sourceLocation.NameOrUniqueName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            ? "walking_work"
            : "walking_store_door";
        // For a door walk, a route from the start tile to the store exterior is queued for
        // prewarming, tagged commute-start. This only happens when the exterior resolves.
        if (employee.Phase.Equals("walking_store_door", StringComparison.OrdinalIgnoreCase) &&
            GetStoreExteriorLocation(employee, store) is { } storeExterior)
        {
            EnqueueEmployeeCommuteRoutePrewarm(
                employee,
                sourceLocation,
                employee.CommuteSourceTile,
                storeExterior,
                "walking_store_door",
                "commute-start");
        }
        // The source NPC is hidden only after all commute state is set.
        HideEmployeeSource(employee, sourceNpc);
        return true;
    }

    /// <summary>
    /// Moves the NPC into the location its phase expects, but only when it is not already
    /// registered there.
    /// </summary>
    private void EnsureEmployeeRegisteredForPhase(EmployeeState employee, StardewValley.NPC npc, StardewValley.GameLocation store)
    {
        if (employee.Phase.Equals("walking_store_door", StringComparison.OrdinalIgnoreCase) ||
            employee.Phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase))
        {
            // For the outdoor phases, the NPC goes to the route location, then the commute source,
            // then the farm.
            StardewValley.GameLocation location = ResolveEmployeeRouteLocation(employee)
                ?? ResolveCommuteSourceLocation(employee)
                ?? Game1.getFarm();
            if (npc.currentLocation != location || !location.characters.Contains(npc))
            {
                services.RuntimeRoutes.RemoveFromAllLocations(npc);
                // The saved RouteTile is used only when it belongs to the chosen location,
                // otherwise the commute source tile. A zero tile falls back to the farm entry or
                // to a walkable tile near the door, and a nonzero tile is snapped to the nearest
                // walkable one.
                Point point = employee.RouteLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) && employee.RouteTile != Point.Zero
                    ? employee.RouteTile
                    : employee.CommuteSourceTile;
                if (point == Point.Zero)
                {
                    point = location is StardewValley.Farm
                        ? GetFarmEntryTile(employee.StoreExteriorDoorTile)
                        : FindNearbyWalkable(location, employee.StoreExteriorDoorTile, npc);
                }
                else
                {
                    point = FindNearbyWalkable(location, point, npc);
                }

                ClearEmployeeMovementController(npc);
                npc.currentLocation = location;
                npc.setTileLocation(point.ToVector2());
                // A returning NPC faces its commute source, and any other NPC faces the store's
                // exterior door.
                ForceEmployeeFacing(
                    npc,
                    GetFacingToward(
                        point,
                        employee.Phase.Equals("returning_home", StringComparison.OrdinalIgnoreCase)
                            ? employee.CommuteSourceTile
                            : employee.StoreExteriorDoorTile));
                EnsureCharacterRegistered(npc, location);
                TrackEmployeeRoutePosition(employee, npc);
            }

            return;
        }

        // Every other phase expects the NPC inside the store itself.
        if (npc.currentLocation != store || !store.characters.Contains(npc))
        {
            services.RuntimeRoutes.RemoveFromAllLocations(npc);
            Point inward = employee.StoreInteriorDoorTile == Point.Zero
                ? GetInteriorDoorTile(store)
                : employee.StoreInteriorDoorTile;
            if (inward == Point.Zero)
            {
                // As a last resort the centre of the first map layer is used, clamped to at least
                // (1,1). Example: a 20x15 map gives (10,7).
                int width = store.map.Layers[0].LayerWidth;
                int height = store.map.Layers[0].LayerHeight;
                inward = new Point(Math.Max(1, width / 2), Math.Max(1, height / 2));
            }

            Point point = FindNearbySafeIndoorWalkable(store, inward, npc);
            // Without a safe indoor tile the NPC is left where it is and the miss is logged. The
            // next call tries again.
            if (point == Point.Zero)
            {
                LogEmployeeRouteTrace("indoor-register-no-safe-tile", employee, npc, store, inward, "registration-deferred");
                return;
            }
            ClearEmployeeMovementController(npc);
            npc.currentLocation = store;
            npc.setTileLocation(point.ToVector2());
            ForceEmployeeFacing(npc, Game1.down);
            EnsureCharacterRegistered(npc, store);
            TrackEmployeeRoutePosition(employee, npc);
        }
    }

    /// <summary>
    /// Returns true when an entry phase handled this tick, including ticks that only logged a
    /// failure or are waiting. Returns false when the store is missing, the phase is not an entry
    /// phase, or a non-cashier, non-restocker employee is ready for its default routine.
    /// </summary>
    private bool UpdateEmployeeEntryRoute(EmployeeState employee, StardewValley.NPC npc)
    {
        StardewValley.GameLocation? store = Game1.getLocationFromName(employee.WorkLocationName);
        if (store is null)
        {
            return false;
        }

        if (employee.Phase.Equals("walking_store_door", StringComparison.OrdinalIgnoreCase))
        {
            StardewValley.GameLocation? storeExterior = GetStoreExteriorLocation(employee, store);
            if (storeExterior is null)
            {
                LogEmployeeRouteFailure(
                    employee,
                    npc,
                    npc.currentLocation,
                    employee.StoreExteriorDoorTile,
                    "walking_store_door",
                    "missing-store-exterior store=" + store.NameOrUniqueName);
                return true;
            }

            // Outside the exterior location, the NPC takes a route step toward it. An NPC with no
            // location is re-placed by EnsureEmployeeRegisteredForPhase instead.
            if (npc.currentLocation != storeExterior)
            {
                if (npc.currentLocation is null)
                {
                    EnsureEmployeeRegisteredForPhase(employee, npc, store);
                    return true;
                }

                if (!TryRouteEmployeeTowardLocation(employee, npc, storeExterior, "walking_store_door"))
                {
                    LogEmployeeRouteFailure(
                        employee,
                        npc,
                        npc.currentLocation,
                        employee.StoreExteriorDoorTile,
                        "walking_store_door",
                        "route-step-failed from=" + npc.currentLocation.NameOrUniqueName + " to=" + storeExterior.NameOrUniqueName);
                }

                return true;
            }

            // Uses the saved exterior door tile, or recomputes it from the store when unset.
            Point doorTile = employee.StoreExteriorDoorTile == Point.Zero
                ? GetStoreExteriorDoorTile(store)
                : employee.StoreExteriorDoorTile;
            if (doorTile == Point.Zero)
            {
                LogEmployeeRouteFailure(
                    employee,
                    npc,
                    storeExterior,
                    doorTile,
                    "walking_store_door",
                    "missing-store-exterior-door store=" + store.NameOrUniqueName);
                return true;
            }

            // Standing on the door or one tile away counts as arrival, and the NPC warps into the
            // store.
            if (IsAtTile(npc, doorTile) || Distance(npc.TilePoint, doorTile) <= 1)
            {
                if (!TryWarpEmployeeThroughExit(
                    employee,
                    npc,
                    storeExterior,
                    doorTile,
                    store.NameOrUniqueName))
                {
                    LogEmployeeRouteFailure(
                        employee,
                        npc,
                        storeExterior,
                        doorTile,
                        "walking_store_door",
                        "store-door-warp-failed store=" + store.NameOrUniqueName);
                    return true;
                }

                employee.Phase = "walking_work";
                employee.TargetTile = Point.Zero;
                // An arriving restocker gets a restock plan scheduled for the current tick and
                // loses any old dispersal cursor.
                if (employee.Role.Equals("restocker", StringComparison.OrdinalIgnoreCase))
                {
                    nextRestockPlanTicks[employee.Id] = services.WorldSimulationClock.Tick;
                    restockerDoorwayDispersalCursors.Remove(employee.Id);
                }
                ShowEmployeeBubble(npc, "employee.bubble.arrived", employee);
                return true;
            }

            // Until a prepared approach tile is ready, the NPC waits with the commuting status.
            if (!TryGetPreparedEmployeeDoorApproach(employee, npc, storeExterior, doorTile, out Point approachTile))
            {
                employee.StatusTextKey = "employee.dialogue.commuting";
                return true;
            }

            employee.StatusTextKey = "employee.dialogue.commuting";
            MoveEmployeeTo(
                employee,
                npc,
                storeExterior,
                approachTile,
                3,
                "walking_store_door");
            return true;
        }

        if (employee.Phase.Equals("walking_work", StringComparison.OrdinalIgnoreCase))
        {
            // A restocker resumes a dispersal already in progress, otherwise tries restocking,
            // otherwise starts a new dispersal.
            if (employee.Role.Equals("restocker", StringComparison.OrdinalIgnoreCase))
            {
                if (TryContinueRestockerDoorwayDispersal(employee, npc, store))
                {
                    return true;
                }

                if (TryRunRestockRoutine(employee, npc, force: false))
                {
                    return true;
                }

                return TryRunRestockerDoorwayDispersal(employee, npc, store);
            }

            if (employee.Role.Equals("cashier", StringComparison.OrdinalIgnoreCase) ||
                employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase))
            {
                // Reaching a cashier station switches the phase to cashiering. Otherwise, when no
                // indoor route is active, a deferred path build retries next tick and anything
                // else waits for a station retry.
                if (TryMoveToCashierStation(employee, npc))
                {
                    employee.Phase = "cashiering";
                    employee.StatusTextKey = employee.Role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase)
                        ? "employee.dialogue.pet_working"
                        : "employee.dialogue.cashiering";
                }
                else if (!IsEmployeeFollowingActiveIndoorRoute(employee, npc))
                {
                    LogEmployeeRouteTrace("work-target-none", employee, npc, store, npc.TilePoint, "entry-route");
                    if (lastEmployeeRoutePathBuildDeferred)
                    {
                        ScheduleEmployeeRouteRetryNextTick(employee, npc, "walking_work");
                        employee.StatusTextKey = "employee.dialogue.commuting";
                    }
                    else
                    {
                        WaitForCashierStationRetry(employee, npc, "entry-route");
                    }
                }

                return true;
            }

            // Other roles become idle, try the full-store fallback, and otherwise make their
            // routine due immediately.
            employee.Phase = "idle";
            employee.TargetTile = Point.Zero;
            if (TryRunFullStoreFallbackRoutine(employee, npc))
            {
                return true;
            }

            employee.NextRoutineTick = services.WorldSimulationClock.Tick;
            LogEmployeeRouteTrace("work-default-wander-ready", employee, npc, store, npc.TilePoint, "entry-route");
            return false;
        }

        return false;
    }

    /// <summary>
    /// Only continues when a cursor exists, so a restocker with no dispersal under way tries
    /// restocking first.
    /// </summary>
    private bool TryContinueRestockerDoorwayDispersal(
        EmployeeState employee,
        StardewValley.NPC npc,
        StardewValley.GameLocation store)
    {
        return restockerDoorwayDispersalCursors.ContainsKey(employee.Id) &&
            TryRunRestockerDoorwayDispersal(employee, npc, store);
    }

    /// <summary>
    /// Returns true on every path, so dispersal claims the tick even while it waits or finds
    /// nothing.
    /// </summary>
    private bool TryRunRestockerDoorwayDispersal(
        EmployeeState employee,
        StardewValley.NPC npc,
        StardewValley.GameLocation store)
    {
        int currentTick = services.WorldSimulationClock.Tick;
        Point doorAnchor = employee.StoreInteriorDoorTile == Point.Zero
            ? GetInteriorDoorTile(store)
            : employee.StoreInteriorDoorTile;
        ulong topologyFingerprint = services.RuntimeRoutes.GetRouteTopologyFingerprint(store);
        // Without an interior door anchor the cursor is dropped and the next routine is delayed by
        // 60 ticks.
        if (doorAnchor == Point.Zero)
        {
            restockerDoorwayDispersalCursors.Remove(employee.Id);
            employee.NextRoutineTick = currentTick + 60;
            return true;
        }

        // A cursor is rebuilt at radius 2 when it is missing, or when its store, door anchor or
        // route topology fingerprint no longer match.
        if (!restockerDoorwayDispersalCursors.TryGetValue(employee.Id, out RestockerDoorwayDispersalCursor? cursor) ||
            !cursor.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) ||
            cursor.DoorAnchor != doorAnchor ||
            cursor.TopologyFingerprint != topologyFingerprint)
        {
            cursor = new RestockerDoorwayDispersalCursor
            {
                LocationName = store.NameOrUniqueName,
                DoorAnchor = doorAnchor,
                TopologyFingerprint = topologyFingerprint,
                Radius = 2
            };
            restockerDoorwayDispersalCursors[employee.Id] = cursor;
        }

        employee.StatusTextKey = "employee.dialogue.commuting";
        // With a target chosen, the NPC waits while an indoor route or controller is active. It
        // finishes only when standing on the target with TargetTile still equal to it; otherwise
        // the route restarts once RetryTick passes.
        if (cursor.RouteTarget != Point.Zero)
        {
            if (IsEmployeeFollowingActiveIndoorRoute(employee, npc))
            {
                return true;
            }

            if (npc.controller is not null)
            {
                return true;
            }

            if (npc.TilePoint == cursor.RouteTarget && employee.TargetTile == cursor.RouteTarget)
            {
                Point completedTarget = cursor.RouteTarget;
                restockerDoorwayDispersalCursors.Remove(employee.Id);
                employee.TargetTile = Point.Zero;
                employee.Phase = "wandering";
                employee.NextRoutineTick = currentTick;
                employee.StatusTextKey = "employee.dialogue.wandering";
                LogEmployeeRouteTrace(
                    "restocker-doorway-dispersal-completed",
                    employee,
                    npc,
                    store,
                    completedTarget,
                    "exact-controller-completion");
                return true;
            }

            if (currentTick < cursor.RetryTick)
            {
                return true;
            }

            TryStartRestockerDoorwayDispersalRoute(employee, npc, store, cursor);
            return true;
        }

        if (currentTick < cursor.RetryTick)
        {
            return true;
        }

        // At most RestockerDoorwayDispersalCandidatesPerTick candidates are checked per tick.
        // Running out resets the radius and perimeter and waits
        // RestockerDoorwayDispersalExhaustedRetryTicks before scanning again.
        for (int attempt = 0; attempt < RestockerDoorwayDispersalCandidatesPerTick; attempt++)
        {
            if (!TryGetRestockerDoorwayDispersalCandidate(store, cursor, out Point candidate))
            {
                cursor.Radius = 2;
                cursor.PerimeterIndex = 0;
                cursor.RetryTick = currentTick + RestockerDoorwayDispersalExhaustedRetryTicks;
                return true;
            }

            // Boundary tiles and tiles the availability check does not report as "ok" are skipped.
            if (IsIndoorBoundaryTile(store, candidate) ||
                !DescribeIndoorEmployeeTileAvailability(employee, npc, store, candidate, allowOccupiedTiles: false).Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                AdvanceRestockerDoorwayDispersalCandidate(cursor);
                continue;
            }

            StaticRouteReachability reachability = services.RuntimeRoutes.ProbeStaticReachability(
                npc,
                store,
                npc.TilePoint,
                candidate);
            // A deferred probe sets the shared deferral flag and retries next tick without
            // advancing, so the same candidate is probed again.
            if (reachability == StaticRouteReachability.Deferred)
            {
                lastEmployeeRoutePathBuildDeferred = true;
                cursor.RetryTick = currentTick + 1;
                return true;
            }

            if (reachability == StaticRouteReachability.Unreachable)
            {
                AdvanceRestockerDoorwayDispersalCandidate(cursor);
                continue;
            }

            // The first reachable candidate becomes the route target, and its route starts this
            // tick.
            cursor.RouteTarget = candidate;
            cursor.RetryTick = currentTick;
            TryStartRestockerDoorwayDispersalRoute(employee, npc, store, cursor);
            return true;
        }

        // The tick's budget is spent without a target. The cursor keeps its place, so the next
        // tick continues from there.
        return true;
    }

}
