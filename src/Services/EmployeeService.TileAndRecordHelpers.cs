/*
 * Helpers for the employee service: tile and path checks that decide where an employee may stand
 * or walk indoors, and record helpers that create, filter, pay and prune employee state. The tile
 * checks layer map bounds, the Back floor layer, store walkability, physical collision and
 * customer reservations, with one exception for a cashier at its own stand. Employee records come
 * from either the shared progression or every per-player progression, and activity, contract
 * expiry and welfare levels are checked per game day. Real villagers backing employees are hidden,
 * with their old visibility recorded in hiddenEmployeeSources so the restore methods can put it
 * back.
 */
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.TerrainFeatures;
using StardewValley.Objects;
using StardewValley.Delegates;
using StardewValley.Extensions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Reflection;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Returns a diagnostic reason for the first check the step fails, in a fixed order: off-map,
    /// then missing indoor floor, then store walkability, then physical collision. "ok" means every
    /// check passed. The floor check applies only indoors, and both blocked checks are waived for a
    /// cashier standing on its stand tile.
    /// </summary>
    private string DescribeIndoorPathStepAvailability(NPC npc, GameLocation location, Point step)
    {
        if (!location.isTileOnMap(step.ToVector2()))
            return "off-map";

        if (!location.IsOutdoors && !this.HasIndoorFloorTile(location, step))
            return "no-indoor-floor";

        // Computed once so that both the store-walkability and physical-collision checks can waive
        // the same cashier endpoint.
        bool cashierBoundsEndpoint = this.IsCashierCharacterBoundsEndpoint(npc, location, step);
        if (!this.services.Store.IsNpcPathTileWalkable(location, step, npc) && !cashierBoundsEndpoint)
            return $"tile-blocked collision={this.services.RuntimeRoutes.DescribeTileCollision(location, step, npc)}";

        if (!this.IsIndoorPhysicalMoveTileWalkable(location, step, npc) && !cashierBoundsEndpoint)
            return $"tile-blocked physical={this.services.RuntimeRoutes.DescribeTileCollision(location, step, npc)}";

        return "ok";
    }

    /// <summary>
    /// True only when npc is the runtime NPC of a cashier-like employee assigned to this location's
    /// branch and work location, the tile is a cashier stand tile, and the character's bounds fit
    /// there.
    /// </summary>
    private bool IsCashierCharacterBoundsEndpoint(NPC npc, GameLocation location, Point tile)
    {
        var cashier = this.services.ProgressScopes.GetForBranch(location.NameOrUniqueName)
            .Employees.FirstOrDefault(candidate => IsCashierLikeRole(candidate) &&
                                                   candidate.WorkLocationName.Equals(location.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) &&
                                                   this.runtimeEmployees.TryGetValue(candidate.Id, out var runtime) && runtime == npc);
        return cashier is not null && IsCashierStandTile(location, tile) && this.services.RuntimeRoutes.IsCharacterBoundsWalkableAtTile(location, tile, npc);
    }

    /// <summary>
    /// Outdoors this always passes. Indoors it tests a rectangle inset one pixel on every side, so
    /// a neighbour that only touches the tile edge is not counted. With a tile size of 64, tile
    /// (3,4) gives the rectangle x=193, y=257, 62 by 62.
    /// </summary>
    private bool IsIndoorPhysicalMoveTileWalkable(GameLocation location, Point tile, Character character)
    {
        if (location.IsOutdoors)
            return true;

        if (!location.isTileOnMap(tile.ToVector2()))
            return false;

        var candidateBounds = new Rectangle(
            tile.X * Game1.tileSize + 1,
            tile.Y * Game1.tileSize + 1,
            Game1.tileSize - 2,
            Game1.tileSize - 2);
        // The third argument is true only when the character is a Farmer.
        bool collides = location.isCollidingPosition(
            candidateBounds,
            Game1.viewport,
            character is Farmer,
            0,
            false,
            character);
        return !collides;
    }

    /// <summary>
    /// A tile counts as floor when the Back layer has a tile at that position. A map with no Back
    /// layer yields false.
    /// </summary>
    private bool HasIndoorFloorTile(GameLocation location, Point tile)
    {
        if (!location.isTileOnMap(tile.ToVector2()))
            return false;

        var backLayer = location.map.GetLayer("Back");
        return backLayer?.Tiles[tile.X, tile.Y] is not null;
    }

    /// <summary>
    /// Employees should not stand on tiles that customers need. A tile is blocked if an active
    /// customer targets it, or if it is one of the first five queue slots of any register here. It
    /// is also blocked if it lies within one step of the interior door. Shelf stand tiles also
    /// block when an NPC is given, unless allowUnreservedShelfStand is set.
    /// </summary>
    private bool IsEmployeeTileBlockingCustomerFlow(GameLocation location, Point target, NPC? npc, bool allowUnreservedShelfStand = false)
    {
        string locationName = location.NameOrUniqueName;
        if (this.IsTileUsedByActiveCustomer(locationName, target))
            return true;

        foreach (var register in this.services.Save.Current.Shelves
                     .Where(shelf => StoreService.IsRegister(shelf) && shelf.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)))
        {
            // Queue indices 0 through 4 are reserved for every register in this location.
            for (int index = 0; index < 5; index++)
            {
                if (this.services.Store.GetRegisterQueueTile(register, index) == target)
                    return true;
            }
        }

        if (npc is not null && !allowUnreservedShelfStand)
        {
            foreach (var shelf in this.services.Save.Current.Shelves
                         .Where(shelf => !StoreService.IsRegister(shelf) && shelf.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)))
            {
                if (this.services.Store.GetShelfStandTiles(shelf, location, npc).Contains(target))
                    return true;
            }
        }

        // Point.Zero is taken to mean no door was found. A Manhattan distance of at most 1 covers
        // the door tile and its four orthogonal neighbours.
        var interiorDoorTile = this.GetInteriorDoorTile(location);
        if (interiorDoorTile != Point.Zero && Distance(interiorDoorTile, target) <= 1)
            return true;

        return false;
    }

    /// <summary>
    /// A customer counts here if either its current location or its route location matches. This
    /// lets a customer still walking in reserve tiles in the destination.
    /// </summary>
    private bool IsTileUsedByActiveCustomer(string locationName, Point target)
    {
        foreach (var customer in this.services.Save.Current.MirrorCustomers)
        {
            if (!locationName.Equals(customer.LocationName, StringComparison.OrdinalIgnoreCase) &&
                !locationName.Equals(customer.RouteLocationName, StringComparison.OrdinalIgnoreCase))
                continue;

            if (customer.TargetShelfStandTile == target ||
                customer.ReservedStandTile == target ||
                customer.RegisterQueueTile == target)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Maps a facing direction to a one-tile step: 0 up, 1 right, 2 down, 3 left. Any other value
    /// gives no movement.
    /// </summary>
    private static Point GetDirectionOffset(int direction)
    {
        return direction switch
        {
            0 => new Point(0, -1),
            1 => new Point(1, 0),
            2 => new Point(0, 1),
            3 => new Point(-1, 0),
            _ => Point.Zero
        };
    }

    /// <summary>
    /// Converts the pixel bounding box into a tile rectangle, rounding the right and bottom edges
    /// up so partly covered tiles are included. For example, Left 64 and Right 164 give tiles 1 to
    /// (164+63)/64=3, so the width is 2. An empty box falls back to a 1x1 footprint at
    /// TileLocation, and each side is at least 1.
    /// </summary>
    private static Rectangle GetFurnitureTileFootprint(Furniture furniture)
    {
        var bounds = furniture.boundingBox.Value;
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return new Rectangle(furniture.TileLocation.ToPoint(), new Point(1, 1));

        int left = bounds.Left / Game1.tileSize;
        int top = bounds.Top / Game1.tileSize;
        int right = (bounds.Right + Game1.tileSize - 1) / Game1.tileSize;
        int bottom = (bounds.Bottom + Game1.tileSize - 1) / Game1.tileSize;
        return new Rectangle(
            left,
            top,
            Math.Max(1, right - left),
            Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Clears route-end behaviour, the movement controller, animation and end-of-route flags and
    /// messages, so the next route or action starts without leftover state.
    /// </summary>
    private void ClearEmployeeActionState(NPC npc)
    {
        npc.EndActivityRouteEndBehavior();
        ClearEmployeeMovementController(npc);
        npc.Sprite?.StopAnimation();
        npc.doingEndOfRouteAnimation.Value = false;
        npc.goingToDoEndOfRouteAnimation.Value = false;
        npc.endOfRouteMessage.Value = string.Empty;
        npc.endOfRouteBehaviorName.Value = string.Empty;
    }

    /// <summary>
    /// Accepts either the exact tile or a position within a quarter tile of it, so an NPC still
    /// sliding onto the tile counts as arrived.
    /// </summary>
    private bool IsAtTile(NPC npc, Point tile)
    {
        return npc.TilePoint == tile || Vector2.Distance(npc.Tile, tile.ToVector2()) <= 0.25f;
    }

    /// <summary>
    /// Uses the first map layer's size. With width 20 and margin 1, any X of 1 or less or 18 or
    /// more counts as near the edge. A margin of 0 means only the outer border.
    /// </summary>
    private bool IsNearMapEdgeTile(GameLocation location, Point tile, int margin)
    {
        int width = location.map.Layers[0].LayerWidth;
        int height = location.map.Layers[0].LayerHeight;
        return tile.X <= margin ||
               tile.Y <= margin ||
               tile.X >= width - 1 - margin ||
               tile.Y >= height - 1 - margin;
    }

    /// <summary>
    /// Manhattan distance, which matches four-direction tile movement.
    /// </summary>
    private static int Distance(Point a, Point b)
    {
        return Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
    }

    /// <summary>
    /// Lunch is the half-open window from LunchBreakStartTime to LunchBreakEndTime. Dinner is any
    /// time from ShiftEndTime on, and other times return an empty string.
    /// </summary>
    private string GetMealPeriod()
    {
        int time = Game1.timeOfDay;
        if (time >= LunchBreakStartTime && time < LunchBreakEndTime)
            return "lunch";
        if (time >= ShiftEndTime)
            return "dinner";
        return "";
    }

    /// <summary>
    /// Only a customer at the front of a register queue (index 0) who is waiting for checkout
    /// counts.
    /// </summary>
    private bool HasWaitingCheckout()
    {
        return this.services.Save.Current.MirrorCustomers.Any(candidate =>
            candidate.Phase == MirrorCustomerPhase.WaitingForCheckout &&
            candidate.RegisterQueueIndex == 0);
    }

    private void ShowEmployeeBubble(NPC npc, string key, EmployeeState employee)
    {
        this.services.EmployeeDialogue.QueueBubble(npc, employee, key);
    }

    /// <summary>
    /// Hides the real villager that an Npc-kind employee stands in for. Debug stress employees,
    /// non-Npc kinds, sources that are themselves runtime or COS_NPC_ characters, and missing
    /// sources are left alone.
    /// </summary>
    private void HideEmployeeSource(EmployeeState employee, NPC? source)
    {
        if (IsDebugStressEmployee(employee))
            return;

        if (source is null || !employee.Kind.Equals("Npc", StringComparison.OrdinalIgnoreCase))
            return;

        if (source.Name.StartsWith(RuntimePrefix, StringComparison.OrdinalIgnoreCase) ||
            source.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase))
            return;

        // Recording again would overwrite the original flags with the already-hidden ones, and a
        // later restore would then keep the villager invisible.
        if (this.hiddenEmployeeSources.ContainsKey(source.Name))
            return;

        this.hiddenEmployeeSources[source.Name] = new HiddenNpcState(source.IsInvisible, source.HideShadow);
        source.IsInvisible = true;
        source.HideShadow = true;
    }

    /// <summary>
    /// Restores the recorded invisibility and shadow flags if the villager can still be found. The
    /// entry is removed either way, so each hide is restored at most once.
    /// </summary>
    private void RestoreEmployeeSource(string npcName)
    {
        if (!this.hiddenEmployeeSources.TryGetValue(npcName, out var hidden))
            return;

        var source = Game1.getCharacterFromName(npcName);
        if (source is not null)
        {
            source.IsInvisible = hidden.WasInvisible;
            source.HideShadow = hidden.HadHiddenShadow;
        }

        this.hiddenEmployeeSources.Remove(npcName);
    }

    private void RestoreAllEmployeeSources()
    {
        // The keys are copied first because RestoreEmployeeSource removes entries from the
        // dictionary while this loop runs.
        foreach (string npcName in this.hiddenEmployeeSources.Keys.ToArray())
            this.RestoreEmployeeSource(npcName);
    }

    /// <summary>
    /// Returns the viewer's existing candidate with this id, compared case-insensitively, so
    /// repeated calls never duplicate or reroll it. A new candidate gets four rolled attributes.
    /// Pets expect no salary, and others get a random salary from the minimum to the maximum
    /// inclusive, since Random.Next excludes its upper bound.
    /// </summary>
    private EmployeeCandidateState EnsureCandidate(string candidateId, string kind, string npcName, string displayName)
    {
        var progression = this.services.ProgressScopes.GetForViewer();
        var existing = progression.EmployeeCandidates.FirstOrDefault(state => state.Id.Equals(candidateId, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return existing;

        var candidate = new EmployeeCandidateState
        {
            Id = candidateId,
            Kind = kind,
            NpcName = npcName,
            DisplayName = displayName,
            ExpectedSalary = kind.Equals("Pet", StringComparison.OrdinalIgnoreCase)
                ? 0
                : Game1.random.Next(MinimumExpectedEmployeeSalary, MaximumExpectedEmployeeSalary + 1),
            Attributes = new EmployeeAttributes
            {
                Salesmanship = RollInitialAttribute(),
                Management = RollInitialAttribute(),
                Diligence = RollInitialAttribute(),
                Strength = RollInitialAttribute()
            }
        };
        progression.EmployeeCandidates.Add(candidate);
        return candidate;
    }

    private bool IsEligibleEmployeeNpc(NPC npc)
    {
        // Villagers already mirrored as customers are excluded, and so are villagers currently
        // employed who have not quit and whose contract has not expired.
        var mirrorNames = new HashSet<string>(
            this.services.Save.Current.MirrorCustomers
                .Select(customer => customer.RealNpcName)
                .Where(name => !string.IsNullOrWhiteSpace(name)),
            StringComparer.OrdinalIgnoreCase);
        mirrorNames.UnionWith(this.GetAllScopedEmployees()
            .Where(employee => !employee.HasQuit &&
                               employee.Kind.Equals("Npc", StringComparison.OrdinalIgnoreCase) &&
                               !this.IsContractExpired(employee, Game1.Date.TotalDays))
            .Select(employee => employee.NpcName));

        // Besides those names, the villager must be in a location and visible, and must not be a
        // COS_ character, Dwarf or Krobus. It must also be a socializable villager with a loaded
        // sprite texture.
        return npc.currentLocation is not null &&
               !npc.Name.StartsWith("COS_", StringComparison.OrdinalIgnoreCase) &&
               !npc.IsInvisible &&
               !mirrorNames.Contains(npc.Name) &&
               !npc.Name.Equals("Dwarf", StringComparison.OrdinalIgnoreCase) &&
               !npc.Name.Equals("Krobus", StringComparison.OrdinalIgnoreCase) &&
               npc.IsVillager &&
               !npc.SimpleNonVillagerNPC &&
               npc.CanSocialize &&
               npc.Sprite?.Texture is not null;
    }

    /// <summary>
    /// Resolves a debug selector to a single villager. Exact Name or displayName matches are tried
    /// first, then substring matches. An empty selector, no match or several matches fail with a
    /// reason, and ambiguous results list at most eight names.
    /// </summary>
    private bool TryFindEmployeeNpcForDebug(string npcSelector, out NPC? npc, out string reason)
    {
        npc = null;
        string selector = npcSelector.Trim();
        if (string.IsNullOrWhiteSpace(selector))
        {
            reason = "empty-selector";
            return false;
        }

        // Villagers are grouped by name case-insensitively, keeping the first, so duplicate
        // instances of one villager cannot make a selector ambiguous.
        var candidates = Utility.getAllVillagers()
            .Where(candidate => !candidate.Name.StartsWith("COS_", StringComparison.OrdinalIgnoreCase))
            .GroupBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        var exact = candidates.Where(candidate =>
            candidate.Name.Equals(selector, StringComparison.OrdinalIgnoreCase) ||
            candidate.displayName.Equals(selector, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 0)
        {
            exact = candidates.Where(candidate =>
                candidate.Name.Contains(selector, StringComparison.OrdinalIgnoreCase) ||
                candidate.displayName.Contains(selector, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        if (exact.Count == 0)
        {
            reason = "npc-not-found";
            return false;
        }

        if (exact.Count > 1)
        {
            reason = $"ambiguous matches={string.Join(",", exact.Take(8).Select(candidate => $"{candidate.Name}/{candidate.displayName}"))}";
            return false;
        }

        npc = exact[0];
        reason = "";
        return true;
    }

    private IEnumerable<EmployeeState> GetActiveEmployees()
    {
        return this.GetActiveEmployees(Game1.Date.TotalDays);
    }

    private IEnumerable<EmployeeState> GetActiveEmployees(int day)
    {
        return this.GetAllScopedEmployees()
            .Where(employee => this.IsActiveEmployeeOnDay(employee, day));
    }

    /// <summary>
    /// In shared mode only the shared progression is yielded. Otherwise each player's progression
    /// is yielded in turn, and it is evaluated lazily on each enumeration.
    /// </summary>
    private IEnumerable<ProgressionState> GetEmployeeProgressions()
    {
        if (this.services.ProgressScopes.UsesSharedProgression)
        {
            yield return this.services.Save.Current.SharedProgression;
            yield break;
        }

        foreach (var perPlayer in this.services.Save.Current.PlayerProgressions)
            yield return perPlayer.Progression;
    }

    private IEnumerable<EmployeeState> GetAllScopedEmployees()
    {
        return this.GetEmployeeProgressions().SelectMany(progression => progression.Employees);
    }

    /// <summary>
    /// Employees with a work location use that branch's progression. Others fall back to the
    /// viewing player's.
    /// </summary>
    private ProgressionState GetProgressionForEmployee(EmployeeState employee)
    {
        if (!string.IsNullOrWhiteSpace(employee.WorkLocationName))
            return this.services.ProgressScopes.GetForBranch(employee.WorkLocationName);

        return this.services.ProgressScopes.GetForViewer();
    }

    /// <summary>
    /// A TerminationEffectiveDay below zero means no termination is scheduled. Work starts the day
    /// after hiring, so with HiredDay 10 the employee is first active on day 11, and stays active
    /// until the termination day or contract expiry.
    /// </summary>
    private bool IsActiveEmployeeOnDay(EmployeeState employee, int day)
    {
        return !employee.HasQuit
            && (employee.TerminationEffectiveDay < 0 || day < employee.TerminationEffectiveDay)
            && day > employee.HiredDay
            && !this.IsContractExpired(employee, day);
    }

    /// <summary>
    /// Employees without a runtime NPC are left out, so the list can be shorter than the set of
    /// active employees.
    /// </summary>
    public IReadOnlyList<(EmployeeState Employee, NPC Npc)> GetActiveEmployeesWithRuntime()
    {
        List<(EmployeeState Employee, NPC Npc)> result = [];
        foreach (var employee in this.GetRuntimeActiveEmployees())
        {
            if (this.runtimeEmployees.TryGetValue(employee.Id, out var npc) && npc is not null)
                result.Add((employee, npc));
        }

        return result;
    }

    /// <summary>
    /// The name and role tokens are always supplied. Extra tokens are added through MergeTokens,
    /// and the text shows above the NPC's head with a duration of 3000.
    /// </summary>
    public void ShowDialogueBubble(NPC npc, EmployeeState employee, string key, object? extraTokens = null)
    {
        string text;
        if (extraTokens is null)
        {
            text = I18n.Get(key, new { name = employee.DisplayName, role = this.GetRoleName(employee.Role) });
        }
        else
        {
            text = I18n.Get(key, this.MergeTokens(employee, extraTokens));
        }
        npc.showTextAboveHead(text, null, 2, 3000);
    }

    /// <summary>
    /// Reads each public property of the extra object by reflection into a case-insensitive
    /// dictionary. A property named Name or Role overrides the default token, and null values
    /// become empty strings.
    /// </summary>
    private object MergeTokens(EmployeeState employee, object extra)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["name"] = employee.DisplayName,
            ["role"] = this.GetRoleName(employee.Role)
        };
        foreach (var prop in extra.GetType().GetProperties())
        {
            var value = prop.GetValue(extra);
            dict[prop.Name] = value?.ToString() ?? "";
        }
        return dict;
    }

    private bool IsContractExpired(EmployeeState employee, int day)
    {
        return EmployeeContractAlgorithms.IsExpired(employee.HiredDay, employee.ContractDays, day);
    }

    /// <summary>
    /// Works in two passes. First, each employee whose contract has expired loses its runtime NPC
    /// and has its hidden source restored. Then records that have quit, or that ShouldRemoveRecord
    /// selects, are deleted. Because the passes use different tests, a record can lose its NPC yet
    /// still be kept. The method returns true only if some record was deleted.
    /// </summary>
    private bool PruneExpiredEmployeeRecords(int day)
    {
        foreach (var employee in this.GetAllScopedEmployees().Where(employee => this.IsContractExpired(employee, day)).ToArray())
        {
            if (this.runtimeEmployees.Remove(employee.Id, out var runtime))
                this.RemoveRuntimeEmployeeFromAllLocations(runtime);

            this.RestoreEmployeeSource(employee.NpcName);
        }

        int removed = 0;
        foreach (var progression in this.GetEmployeeProgressions())
        {
            removed += progression.Employees.RemoveAll(employee =>
                employee.HasQuit || EmployeeContractAlgorithms.ShouldRemoveRecord(employee.HiredDay, employee.ContractDays, day));
        }

        if (removed > 0)
            this.services.Monitor.Log($"COS removed {removed} employee record(s) after the one-day renewal grace period.", LogLevel.Trace);

        return removed > 0;
    }

    /// <summary>
    /// An expected salary of 0 means the employee can never count as underpaid.
    /// </summary>
    private bool IsUnderpaid(EmployeeState employee)
    {
        int expected = this.GetEffectiveExpectedSalary(employee);
        return expected > 0 && employee.DailySalary < expected;
    }

    /// <summary>
    /// Integer division halves the expected salary, so with 45 expected, 21 is severe and 22 is
    /// not.
    /// </summary>
    private bool IsSeverelyUnderpaid(EmployeeState employee)
    {
        int expected = this.GetEffectiveExpectedSalary(employee);
        return expected > 0 && employee.DailySalary < (expected / 2);
    }

    private bool IsSeverelyUnderpaid(EmployeeState employee, int day)
    {
        int expected = this.GetEffectiveExpectedSalary(employee, day);
        return expected > 0 && employee.DailySalary < (expected / 2);
    }

    /// <summary>
    /// If any employee active on that day is a manager with welfare level 1, every expected salary
    /// drops to 80 percent, including the manager's own. For example, 150 becomes 120, and 63 gives
    /// 50.4, which rounds to 50.
    /// </summary>
    private int GetEffectiveExpectedSalary(EmployeeState employee, int day)
    {
        int baseExpected = this.GetBaseExpectedSalary(employee);
        if (baseExpected <= 0)
            return 0;

        bool hasManagerDiscount = this.GetActiveEmployees(day).Any(candidate =>
            candidate.Role.Equals("manager", StringComparison.OrdinalIgnoreCase) &&
            this.HasEmployeeWelfareLevel(candidate, 1));

        return hasManagerDiscount
            ? Math.Max(0, (int)MathF.Round(baseExpected * 0.8f))
            : baseExpected;
    }

    private bool AreStaffFoodAndRestSatisfied()
    {
        return this.IsStaffAreaUnlocked(StaffFoodAreaGroupId) &&
               this.IsStaffAreaUnlocked(StaffRestAreaGroupId);
    }

    /// <summary>
    /// Level 2 is tested first so that the highest level met is returned.
    /// </summary>
    private int GetEmployeeWelfareLevel(EmployeeState employee)
    {
        if (this.HasEmployeeWelfareLevel(employee, 2))
            return 2;
        return this.HasEmployeeWelfareLevel(employee, 1) ? 1 : 0;
    }

    /// <summary>
    /// Level 2 needs the rest area and level 1 the food area. Pets qualify as soon as the area
    /// exists. Other employees need a daily salary of at least the ceiling of base expected salary
    /// times the level's multiplier, and a base of 0 never qualifies.
    /// </summary>
    private bool HasEmployeeWelfareLevel(EmployeeState employee, int level)
    {
        if (level <= 0)
            return true;

        string requiredGroup = level >= 2 ? StaffRestAreaGroupId : StaffFoodAreaGroupId;
        if (!this.IsStaffAreaUnlocked(requiredGroup))
            return false;

        if (employee.Kind.Equals("Pet", StringComparison.OrdinalIgnoreCase))
            return true;

        int baseExpected = this.GetBaseExpectedSalary(employee);
        if (baseExpected <= 0)
            return false;

        double ratio = level >= 2 ? WelfareTwoSalaryMultiplier : WelfareOneSalaryMultiplier;
        int threshold = (int)Math.Ceiling(baseExpected * ratio);
        return employee.DailySalary >= threshold;
    }

    private int GetBaseExpectedSalary(EmployeeState employee)
    {
        return Math.Max(0, employee.ExpectedSalary);
    }

    /// <summary>
    /// An area group counts as unlocked only when the resolved store location has at least one area
    /// in it. No store location means locked.
    /// </summary>
    private bool IsStaffAreaUnlocked(string groupId)
    {
        var location = this.ResolveEmployeeStoreLocation();
        return location is not null && this.services.Store.GetAreasByGroup(location.NameOrUniqueName, groupId).Count > 0;
    }

    /// <summary>
    /// Cat owners pay 10 fish-category items. Any other pet type pays 5 items from the four listed
    /// item ids. Stacks are taken slot by slot from the start of the inventory until the amount is
    /// met, and emptied slots are cleared. The method returns true only when the full amount was
    /// taken.
    /// </summary>
    private bool TryPayPetSalary(EmployeeState employee)
    {
        bool isCat = Game1.player.whichPetType.Equals("Cat", StringComparison.OrdinalIgnoreCase);
        int amount = isCat ? 10 : 5;
        int consumed = 0;

        for (int slot = 0; slot < Game1.player.Items.Count && consumed < amount; slot++)
        {
            var item = Game1.player.Items[slot];
            if (item is not StardewValley.Object obj)
                continue;

            bool matches = isCat
                ? obj.Category == StardewValley.Object.FishCategory
                : obj.QualifiedItemId is "(O)184" or "(O)186" or "(O)436" or "(O)438";
            if (!matches)
                continue;

            int remove = Math.Min(amount - consumed, obj.Stack);
            this.services.Store.ConsumeFront(obj, remove);
            consumed += remove;
            if (obj.Stack <= 0)
                Game1.player.Items[slot] = null;
        }

        return consumed >= amount;
    }

    /// <summary>
    /// The record is only flagged here, and PruneExpiredEmployeeRecords later deletes it because
    /// HasQuit is set. Any earlier former-employee entry for the same candidate is replaced, so
    /// each candidate keeps one entry with today's quit day.
    /// </summary>
    private void MarkEmployeeQuit(EmployeeState employee, string reason)
    {
        employee.HasQuit = true;
        var progression = this.GetProgressionForEmployee(employee);
        progression.FormerEmployees.RemoveAll(state => state.CandidateId.Equals(employee.CandidateId, StringComparison.OrdinalIgnoreCase));
        progression.FormerEmployees.Add(new EmployeeFormerState
        {
            CandidateId = employee.CandidateId,
            DisplayName = employee.DisplayName,
            QuitDay = Game1.Date.TotalDays,
            Reason = reason
        });
    }

    /// <summary>
    /// A pet_manager has a base of 0 and every other role starts at the minimum expected salary.
    /// The manager discount rounds 80 percent of the base.
    /// </summary>
    private int CalculateExpectedSalary(EmployeeAttributes attributes, string role, bool managerDiscount)
    {
        int baseValue = role.Equals("pet_manager", StringComparison.OrdinalIgnoreCase) ? 0 : MinimumExpectedEmployeeSalary;
        if (!managerDiscount)
            return baseValue;

        return (int)MathF.Round(baseValue * 0.8f);
    }

    /// <summary>
    /// Random.Next(-3, 3) returns -3 to 2, so the result ranges from 2 to 7 and the clamp bounds
    /// are never exceeded.
    /// </summary>
    private static int RollInitialAttribute()
    {
        return Math.Clamp(5 + Game1.random.Next(-3, 3), 2, 7);
    }
}
