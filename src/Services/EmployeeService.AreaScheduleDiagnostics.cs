/*
 * Writes two diagnostic reports to the mod's monitor: one on the store work areas of a location,
 * one on the schedule state of selected employees. Both stop with a warning when the world is not
 * ready. The area audit picks a location, then for each area gathers the shelves, chests and
 * furniture inside it, plus those lying within one tile outside it, along with table food, seat
 * counts and seat-adjacent tiles. The schedule audit sorts the matched employees by name and logs
 * one line for each. It then logs critical observations at the lunch start and end times.
 */
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using Netcode;
using StardewValley.Delegates;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using StardewValley.Quests;
using System.Collections;
using CommercializationOfStardewValley.Models;
using StardewFurniture = StardewValley.Objects.Furniture;
namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// A blank or whitespace selector means the location is picked automatically rather than looked
    /// up by name.
    /// </summary>
    public void LogWorkAreaDiagnostics(string locationSelector = "")
    {
        if (!Context.IsWorldReady)
        {
            services.Monitor.Log("COS work area audit failed: world-not-ready", LogLevel.Warn);
            return;
        }

        // Only the automatic path can be redirected. An explicit name is used as given, even when
        // a store cannot open there.
        bool autoSelectedLocation = string.IsNullOrWhiteSpace(locationSelector);
        GameLocation? location = autoSelectedLocation
            ? Game1.currentLocation
            : Game1.getLocationFromName(locationSelector.Trim());
        // When the player's current location is missing or cannot host a store, the first employee
        // store candidate is used instead. If there is no candidate, the location stays as it was,
        // possibly null.
        if (autoSelectedLocation
            && (location is null || !services.Store.CanOpenStoreInLocation(location.NameOrUniqueName)))
        {
            string? workplaceName = GetEmployeeStoreCandidates(includeCurrentLocation: true)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(workplaceName))
                location = Game1.getLocationFromName(workplaceName);
        }

        // Null means an unknown explicit name, or automatic selection that found nothing usable.
        // In the automatic case the logged selector is the blank input.
        if (location is null)
        {
            services.Monitor.Log($"COS work area audit failed: location={locationSelector}, reason=location-not-found", LogLevel.Warn);
            return;
        }

        IReadOnlyList<StoreAreaState> areas = services.Store.GetStoreAreasForLocation(location.NameOrUniqueName);
        services.Monitor.Log(
            $"COS work area audit: location={location.NameOrUniqueName}, baseName={location.Name}, autoSelected={autoSelectedLocation}, playerLocation={Game1.currentLocation?.NameOrUniqueName ?? "none"}, areas={areas.Count}, shelves={services.Store.GetPlacedShelves(location.NameOrUniqueName).Count}, objects={location.objects.Count()}, furniture={location.furniture.Count}",
            LogLevel.Info);
        foreach (StoreAreaState area in areas)
        {
            Rectangle bounds = StoreService.GetAreaBounds(area);
            // Rectangle is a struct, so inflating the copy leaves bounds untouched. Inflate(1,1)
            // adds one tile on every side: bounds at 10,5 sized 4x3 become 9,4 sized 6x5.
            Rectangle nearbyBounds = bounds;
            nearbyBounds.Inflate(1, 1);
            // Shelves and chests inside the area come from the store service. Furniture is
            // filtered here by footprint overlap with the area's tiles.
            IReadOnlyList<ShelfState> shelves = services.Store.GetShelvesInArea(area);
            IReadOnlyList<(Point TilePoint, Chest Chest)> chests = services.Store.GetChestEntriesInArea(area);
            List<StardewFurniture> furniture = location.furniture
                .Where(item => FurnitureIntersectsTileArea(item, bounds))
                .ToList();
            // Shelves, chests, and furniture that sit just outside the area
            // are reported separately by source.
            List<ShelfState> outsideShelves = services.Store.GetPlacedShelves(location.NameOrUniqueName)
                .Where(shelf => !bounds.Intersects(services.Store.GetShelfFootprintTiles(shelf))
                    && nearbyBounds.Intersects(services.Store.GetShelfFootprintTiles(shelf)))
                .ToList();
            // Outside chests are read straight from the location's objects. Delivery packages are
            // skipped, and a chest must touch the one-tile ring without overlapping the area
            // itself.
            List<(Point TilePoint, Chest Chest)> outsideChests = location.objects.Pairs
                .Where(pair => pair.Value is Chest chest && !StoreService.IsCosDeliveryPackage(chest) && !bounds.Intersects(StoreService.GetObjectFootprintTiles(chest, pair.Key))
                    && nearbyBounds.Intersects(StoreService.GetObjectFootprintTiles(chest, pair.Key)))
                .Select(pair => (pair.Key.ToPoint(), (Chest)pair.Value))
                .ToList();
            List<StardewFurniture> outsideFurniture = location.furniture
                .Where(item => !FurnitureIntersectsTileArea(item, bounds)
                    && FurnitureIntersectsTileArea(item, nearbyBounds))
                .ToList();
            List<StardewFurniture> tables = furniture.Where(item => item.IsTable()).ToList();
            // An item counts as food when its Edibility is above -300. Each such table adds its
            // held stack, clamped at zero: tables holding 3 and 5 edible items give 8, and a table
            // holding a non-edible item adds nothing.
            int edibleTableUnits = tables
                .Where(table => table.heldObject.Value is { Edibility: > -300 })
                .Sum(table => Math.Max(0, table.heldObject.Value?.Stack ?? 0));
            // Negative seat capacities are clamped to zero so they cannot reduce the total.
            int seatCapacity = furniture.Sum(item => Math.Max(0, item.GetSeatCapacity()));
            // Distinct on the tile means a tile next to two pieces of furniture is counted once.
            int adjacentRestTargets = furniture
                .SelectMany(GetFurnitureAdjacentSeatCandidates)
                .Select(candidate => candidate.Tile)
                .Distinct()
                .Count();
            string shelfText = shelves.Count == 0 ? "none"
                : string.Join(";", shelves.Select(shelf => $"{shelf.ShelfDefId}@{shelf.TileX},{shelf.TileY}/footprint={services.Store.GetShelfFootprintTiles(shelf)}/full={services.Store.IsShelfFull(shelf)}"));
            string chestText = chests.Count == 0 ? "none"
                : string.Join(";", chests.Select(entry => $"{entry.TilePoint}/footprint={StoreService.GetObjectFootprintTiles(entry.Chest, entry.TilePoint.ToVector2())}/items={string.Join(",", entry.Chest.Items.Where(item => item is not null).Select(item => $"{item.QualifiedItemId}x{item.Stack}"))}"));
            string furnitureText = furniture.Count == 0 ? "none"
                : string.Join(";", furniture.Select(item => $"{item.QualifiedItemId}@{item.TileLocation.ToPoint()}/footprint={GetFurnitureTileFootprint(item)}/table={item.IsTable()}/seat={item.GetSeatCapacity()}/held={item.heldObject.Value?.QualifiedItemId ?? "none"}x{item.heldObject.Value?.Stack ?? 0}"));
            // With no shelves, chests or furniture nearby, the join yields an empty string, which
            // is then replaced by "none".
            string outsideText = string.Join(";",
                outsideShelves.Select(shelf => $"shelf:{shelf.ShelfDefId}@{shelf.TileX},{shelf.TileY}/footprint={services.Store.GetShelfFootprintTiles(shelf)}")
                    .Concat(outsideChests.Select(entry => $"chest:{entry.TilePoint}/footprint={StoreService.GetObjectFootprintTiles(entry.Chest, entry.TilePoint.ToVector2())}"))
                    .Concat(outsideFurniture.Select(item => $"furniture:{item.QualifiedItemId}@{item.TileLocation.ToPoint()}/footprint={GetFurnitureTileFootprint(item)}")));
            if (string.IsNullOrWhiteSpace(outsideText)) outsideText = "none";
            // Only the first eight characters of the id are logged; shorter ids appear whole.
            services.Monitor.Log(
                $"COS work area: id={area.Id[..Math.Min(8, area.Id.Length)]}, group={area.DemandGroupId}, savedLocation={area.LocationName}, bounds={bounds}, shelves={shelves.Count}[{shelfText}], chests={chests.Count}[{chestText}], furniture={furniture.Count}[{furnitureText}], tables={tables.Count}, edibleTableUnits={edibleTableUnits}, seatCapacity={seatCapacity}, adjacentRestTargets={adjacentRestTargets}, nearbyOutsideArea=[{outsideText}]",
                LogLevel.Info);
        }
    }

    /// <summary>
    /// The selector is passed on to SelectEmployees, which decides which employees match.
    /// </summary>
    public void LogScheduleDiagnostics(string selector = "all")
    {
        if (!Context.IsWorldReady)
        {
            services.Monitor.Log("COS employee schedule audit failed: world-not-ready", LogLevel.Warn);
            return;
        }

        // Blank input is normalized to "all" so the logged selector always shows what was applied.
        string normalizedSelector = string.IsNullOrWhiteSpace(selector)
            ? "all"
            : selector.Trim();
        // Sorting ignores case, so the log order stays stable from one run to the next.
        List<EmployeeState> employees = SelectEmployees(normalizedSelector)
            .OrderBy(employee => employee.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (employees.Count == 0)
        {
            services.Monitor.Log(
                $"COS employee schedule audit: selector={normalizedSelector}, result=no-match",
                LogLevel.Warn);
            return;
        }

        // The total day count is read once, so the active-today check and the header use the same
        // day.
        int day = Game1.Date.TotalDays;
        services.Monitor.Log(
            $"COS employee schedule audit: selector={normalizedSelector}, day={day}, time={Game1.timeOfDay}, tick={services.WorldSimulationClock.Tick}, employees={employees.Count}, runtime={runtimeEmployees.Count}, expected1200=non-cashier-lunch-break/cashier-service, expected1400=return-to-work/cashier-service",
            LogLevel.Info);
        // Each employee is logged at Info when no schedule issues are found, otherwise at Warn.
        foreach (EmployeeState employee in employees)
        {
            // An employee with no spawned runtime NPC keeps runtime as null. That shows as
            // "missing" or "-" below and is still passed to the issue check.
            runtimeEmployees.TryGetValue(employee.Id, out NPC? runtime);
            string runtimeName = GetRuntimeName(employee);
            List<string> scheduleRegistrations = GetRuntimeEmployeeRegistrations(runtimeName);
            List<string> issues = GetEmployeeScheduleIssues(
                employee,
                runtime,
                scheduleRegistrations);
            // The source NPC is resolved separately from the runtime copy, so the log can show
            // where the original character is and whether it is hidden.
            bool activeToday = IsActiveEmployeeOnDay(employee, day);
            NPC? sourceNpc = ResolveSourceNpc(employee);
            GameLocation? workLocation = string.IsNullOrWhiteSpace(employee.WorkLocationName)
                ? null
                : Game1.getLocationFromName(employee.WorkLocationName);
            // All three area counts fall back to zero when the employee has no work location name
            // or the name resolves to nothing.
            int warehouseAreaCount = workLocation is null
                ? 0
                : services.Store.GetAreasByGroup(
                    workLocation.NameOrUniqueName,
                    WarehouseAreaGroupId).Count;
            int foodAreaCount = workLocation is null
                ? 0
                : services.Store.GetAreasByGroup(
                    workLocation.NameOrUniqueName,
                    StaffFoodAreaGroupId).Count;
            int restAreaCount = workLocation is null
                ? 0
                : services.Store.GetAreasByGroup(
                    workLocation.NameOrUniqueName,
                    StaffRestAreaGroupId).Count;
            // The path count and end point fall back to 0 and an empty value when the controller
            // has no path list.
            string controllerText = runtime?.controller is null
                ? "none"
                : $"active(count={runtime.controller.pathToEndPoint?.Count ?? 0},schedule={runtime.controller.NPCSchedule},nonDestructive={runtime.controller.nonDestructivePathing},end={runtime.controller.pathToEndPoint?.LastOrDefault()})";
            // hiddenByCos tells whether the source NPC's name is among the sources this service
            // has hidden.
            string sourceText = sourceNpc is null
                ? "missing"
                : $"{sourceNpc.currentLocation?.NameOrUniqueName ?? "null"}@{sourceNpc.TilePoint}/key={sourceNpc.ScheduleKey ?? "none"}/entries={sourceNpc.Schedule?.Count ?? 0}/hiddenByCos={hiddenEmployeeSources.ContainsKey(sourceNpc.Name)}/invisible={sourceNpc.IsInvisible}";
            string issueText = issues.Count == 0 ? "none" : string.Join("|", issues);
            string roleWorkText = DescribeEmployeeRoleWorkStatus(employee);
            // nextRoutineIn is clamped at zero, so an overdue routine shows 0 rather than a
            // negative tick count.
            services.Monitor.Log(
                $"COS employee schedule: id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, npc={employee.NpcName}, role={employee.Role}, activeToday={activeToday}, expected={DescribeExpectedEmployeeSchedule(employee)}, actual={employee.Phase}, status={(issues.Count == 0 ? "ok" : "issue")}, issues={issueText}, roleWork={roleWorkText}, hiredDay={employee.HiredDay}, contractDays={employee.ContractDays}, remainingDays={GetRemainingContractDays(employee)}, work={employee.WorkLocationName}, storeOpen={workLocation is not null && services.Store.IsStoreOpenInLocation(workLocation.NameOrUniqueName)}, runtime={runtimeName}, runtimeLoc={runtime?.currentLocation?.NameOrUniqueName ?? "missing"}@{runtime?.TilePoint.ToString() ?? "-"}, registrations={scheduleRegistrations.Count}[{string.Join(";", scheduleRegistrations)}], target={employee.TargetTile}, controller={controllerText}, commute={employee.CommuteSourceLocationName}@{employee.CommuteSourceTile}->{employee.StoreExteriorLocationName}@{employee.StoreExteriorDoorTile}->{employee.WorkLocationName}@{employee.StoreInteriorDoorTile}, nextRoutineIn={Math.Max(0, employee.NextRoutineTick - services.WorldSimulationClock.Tick)}, override={employee.RoutineOverride}, lunch={employee.LastLunchDay}/{employee.LastLunchMissedDay}, dinner={employee.LastDinnerDay}/{employee.LastDinnerMissedDay}, sleep={employee.LastSleepDay}, shiftEnd={employee.LastShiftEndDay}, areas=warehouse:{warehouseAreaCount}/food:{foodAreaCount}/rest:{restAreaCount}, source={sourceText}",
                issues.Count == 0 ? LogLevel.Info : LogLevel.Warn);
            // Both lunch boundaries are checked for every employee, after its summary line,
            // whatever time of day the audit runs.
            LogCriticalScheduleObservation(employee, LunchBreakStartTime);
            LogCriticalScheduleObservation(employee, LunchBreakEndTime);
        }
    }
}
