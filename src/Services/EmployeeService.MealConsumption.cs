/*
 * Runs staff meals in a store: it checks and reassigns table seats inside the staff food area,
 * plays or fakes an eating animation, takes one edible item from the area's chests, objects or
 * furniture, and records missed meals. Seat assignments are built step by step by
 * EnsureMealAssignments, keyed per day, period and store. A cursor lets this work resume across
 * simulation ticks, and per-tick budgets limit it. The shared dictionaries mealAssignments,
 * mealAssignmentBatchKeys, mealAssignmentCursors and mealAssignmentAttemptTicks hold this state.
 * The flag lastEmployeeRoutePathBuildDeferred tells callers when work was postponed rather than
 * finished or failed.
 */
using System.Reflection;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using SObject = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Checks three conditions in order and stops at the first failure, returning its reason code.
    /// The table whose anchor tile equals assignment.TableTile must still touch the staff food
    /// area, it must hold food, and the seat tile must be free for eating. On success the reason is
    /// "ok".
    /// </summary>
    private bool IsMealAssignmentUsable(
        EmployeeState employee,
        NPC npc,
        GameLocation store,
        EmployeeMealAssignment assignment,
        out string reason)
    {
        Furniture? table = store.furniture.FirstOrDefault(furniture =>
            furniture.IsTable() &&
            furniture.TileLocation.ToPoint() == assignment.TableTile &&
            FurnitureIntersectsStaffFoodArea(store, furniture));
        if (table is null)
        {
            reason = "table-missing-or-outside-food-area";
            return false;
        }

        // Only asks whether any meal remains on the table, not whether enough remain for everyone
        // assigned to it.
        if (GetTableMealCount(table) <= 0)
        {
            reason = "table-food-missing";
            return false;
        }

        string status = DescribeIndoorEmployeeTileAvailabilityForPhase(
            employee,
            npc,
            store,
            assignment.TargetTile,
            "eating");
        // Any status other than "ok", compared case-insensitively, becomes the failure reason as
        // it stands.
        if (!status.Equals("ok", StringComparison.OrdinalIgnoreCase))
        {
            reason = status;
            return false;
        }

        reason = "ok";
        return true;
    }

    /// <summary>
    /// Returns the first table, in enumeration order, that has a spare meal and a free seat. The
    /// new assignment is only returned; the caller must store it in mealAssignments.
    /// </summary>
    private bool TryReassignMealSeat(
        GameLocation store,
        string period,
        EmployeeState employee,
        NPC npc,
        out EmployeeMealAssignment assignment)
    {
        lastEmployeeRoutePathBuildDeferred = false;
        assignment = default;
        // Seats already held by any assignment for this period and store are passed to the seat
        // search so two employees never get the same target tile.
        HashSet<Point> activeTargets = mealAssignments.Values
            .Where(candidate => candidate.Period.Equals(period, StringComparison.OrdinalIgnoreCase) &&
                                candidate.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
            .Select(candidate => candidate.TargetTile)
            .ToHashSet();
        foreach (TableMealSource source in EnumerateStaffTableMealSources(store))
        {
            // A table is full when its assignment count reaches its meal count; for example, 2
            // meals and 2 assignments skips it. Thanks to short-circuiting, no seat search runs on
            // full tables.
            int activeOnTable = mealAssignments.Values.Count(candidate =>
                candidate.Period.Equals(period, StringComparison.OrdinalIgnoreCase) &&
                candidate.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) &&
                candidate.TableTile == source.TableTile);
            if (activeOnTable >= source.AvailableMeals ||
                !TryFindTableMealSeat(
                    store,
                    source.Furniture,
                    employee,
                    npc,
                    activeTargets,
                    out Point target,
                    out int facing))
            {
                continue;
            }

            assignment = new EmployeeMealAssignment(
                period,
                store.NameOrUniqueName,
                source.TableTile,
                target,
                facing);
            return true;
        }

        // On failure the assignment stays at its default value.
        return false;
    }

    private void ShowEmployeeMealBubble(
        NPC npc,
        string key,
        EmployeeState employee,
        string foodName)
    {
        services.EmployeeDialogue.QueueBubble(npc, employee, key, new { food = foodName }, true);
    }

    /// <summary>
    /// Returns true only when a route-end behaviour from the game's animation data was found and
    /// run. Returns false after the looping sprite fallback or when there is no sprite. The result
    /// is meant for StopEmployeeMealAnimation's usedVanillaAnimation.
    /// </summary>
    private bool TryPlayEmployeeMealAnimation(
        EmployeeState employee,
        NPC npc,
        int facing)
    {
        // The NPC faces the seat and its movement is stopped first, so no animation plays while it
        // slides.
        ForceEmployeeFacing(npc, facing);
        npc.stopWithoutChangingFrame();
        npc.xVelocity = 0f;
        npc.yVelocity = 0f;

        string[] animationKeys = GetMealAnimationKeys(employee);
        // Ordering by random numbers shuffles the keys, so a random meal animation is tried first
        // and later keys serve as fallbacks.
        foreach (string animationKey in animationKeys.OrderBy(_ => random.Next()))
        {
            try
            {
                // Called with the animation key and a null second argument. If the invoker is null
                // or returns anything other than an endBehavior delegate, the key is skipped.
                object? routeBehavior = GetRouteEndBehaviorFunction?.Invoke(
                    npc,
                    new object?[] { animationKey, null });
                if (routeBehavior is not PathFindController.endBehavior behavior)
                    continue;

                behavior(npc, npc.currentLocation);
                return true;
            }
            catch (Exception exception)
            {
                // A failing animation is logged at Trace level only, and the loop moves on to the
                // next key.
                services.Monitor.Log(
                    $"COS employee meal animation failed: name={employee.DisplayName}, realNpc={employee.NpcName}, animation={animationKey}, error={exception.GetType().Name}: {exception.Message}",
                    LogLevel.Trace);
            }
        }

        if (npc.Sprite is null)
            return false;

        // Picks the first frame of the facing direction's row in the standard NPC sheet: 2 (down)
        // gives 0, 1 (right) gives 4, 0 (up) gives 8 and 3 (left) gives 12.
        int startFrame = facing switch
        {
            0 => 8,
            1 => 4,
            2 => 0,
            3 => 12,
            _ => 0,
        };
        // Loops start, next frame, start for 420, 260 and 420 ms, a 1100 ms cycle that suggests
        // chewing.
        int holdFrame = startFrame + 1;
        npc.Sprite.ClearAnimation();
        npc.Sprite.AddFrame(new FarmerSprite.AnimationFrame(startFrame, 420, false, false));
        npc.Sprite.AddFrame(new FarmerSprite.AnimationFrame(holdFrame, 260, false, false));
        npc.Sprite.AddFrame(new FarmerSprite.AnimationFrame(startFrame, 420, false, false));
        npc.Sprite.loop = true;
        return false;
    }

    /// <summary>
    /// Results are cached per trimmed NPC name, and that includes empty arrays, so an NPC without
    /// meal animations is scanned only once. A blank name returns an empty array and is not cached.
    /// </summary>
    private string[] GetMealAnimationKeys(EmployeeState employee)
    {
        string npcName = employee.NpcName.Trim();
        if (string.IsNullOrWhiteSpace(npcName))
            return Array.Empty<string>();
        if (mealAnimationKeyCache.TryGetValue(
                npcName,
                out string[]? cached))
        {
            return cached;
        }

        // Keys must begin with the lowercased name and an underscore; for an NPC named Abigail
        // that is "abigail_".
        string prefix = npcName.ToLowerInvariant() + "_";
        string[] keys = DataLoader.AnimationDescriptions(Game1.content).Keys
            .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Where(IsMealAnimationKey)
            .OrderBy(key => key)
            .ToArray();
        mealAnimationKeyCache[npcName] = keys;
        return keys;
    }

    /// <summary>
    /// Exclusion fragments win over everything else. Otherwise a key counts as a meal animation if
    /// it contains "eat", "drink", "food" or "cook" anywhere.
    /// </summary>
    private static bool IsMealAnimationKey(string key)
    {
        string lowered = key.ToLowerInvariant();
        if (ExcludedLeisureAnimationFragments.Any(fragment =>
                lowered.Contains(fragment, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return lowered.Contains("eat", StringComparison.OrdinalIgnoreCase) ||
               lowered.Contains("drink", StringComparison.OrdinalIgnoreCase) ||
               lowered.Contains("food", StringComparison.OrdinalIgnoreCase) ||
               lowered.Contains("cook", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Undoes either kind of animation. The sprite is cleared in both branches, and the
    /// end-of-route flags and velocity are reset so the NPC neither resumes the loop nor drifts.
    /// </summary>
    private void StopEmployeeMealAnimation(NPC npc, bool usedVanillaAnimation)
    {
        if (usedVanillaAnimation)
            npc.EndActivityRouteEndBehavior();
        else
            npc.Sprite?.ClearAnimation();
        npc.Sprite?.ClearAnimation();
        npc.doingEndOfRouteAnimation.Value = false;
        npc.goingToDoEndOfRouteAnimation.Value = false;
        npc.stopWithoutChangingFrame();
        npc.xVelocity = 0f;
        npc.yVelocity = 0f;
    }

    /// <summary>
    /// Stamps today's day number on the missed-meal field for lunch or dinner, so
    /// GetNextRequiredMealPeriod moves past that period. Any other period only gets the status
    /// text, bubble and HUD error.
    /// </summary>
    private void MarkMealMissed(
        EmployeeState employee,
        NPC npc,
        string period)
    {
        int today = Game1.Date.TotalDays;
        employee.StatusTextKey = "employee.dialogue.no_meal";
        if (period.Equals("lunch", StringComparison.OrdinalIgnoreCase))
        {
            employee.LastLunchMissedDay = today;
        }
        else if (period.Equals("dinner", StringComparison.OrdinalIgnoreCase))
        {
            employee.LastDinnerMissedDay = today;
        }

        ShowEmployeeBubble(npc, "employee.bubble.no_meal", employee);
        Game1.addHUDMessage(new HUDMessage(
            I18n.Get("employee.meal.missed", new { name = employee.DisplayName }),
            HUDMessage.error_type));
    }

    /// <summary>
    /// A period is settled once it has been eaten or missed today. For example, lunch eaten on day
    /// 10 with dinner neither eaten nor missed returns "dinner", and when both are settled it
    /// returns an empty string, meaning no meal is due.
    /// </summary>
    private string GetNextRequiredMealPeriod(EmployeeState employee, int day)
    {
        if (employee.LastLunchDay != day && employee.LastLunchMissedDay != day)
            return "lunch";

        if (employee.LastDinnerDay != day && employee.LastDinnerMissedDay != day)
            return "dinner";

        return "";
    }

    /// <summary>
    /// Takes exactly one edible item and returns at the first success. For each staff food area it
    /// first checks placed objects (a chest's contents, otherwise the object's held item, then the
    /// object itself), then furniture in the area.
    /// </summary>
    private bool TryConsumeStaffMealFromArea(GameLocation store)
    {
        foreach (StoreAreaState area in services.Store.GetAreasByGroup(
                     store.NameOrUniqueName,
                     StaffFoodAreaGroupId))
        {
            Rectangle bounds = StoreService.GetAreaBounds(area);
            // The pairs are copied to an array because a stack that runs out is removed from
            // store.objects inside the loop.
            foreach ((Vector2 tile, SObject obj) in store.objects.Pairs.ToArray())
            {
                // The object's full footprint is tested, so an object larger than one tile counts
                // when any of its tiles touches the area.
                if (!bounds.Intersects(StoreService.GetObjectFootprintTiles(obj, tile)))
                    continue;

                if (obj is Chest chest)
                {
                    foreach (Item item in chest.Items.ToArray())
                    {
                        if (!TryConsumeFoodStack(item))
                            continue;

                        // A stack reduced to zero is taken out of the chest so no empty item stays
                        // behind.
                        if (item.Stack <= 0)
                            chest.Items.Remove(item);
                        return true;
                    }

                    // A chest with no food is skipped; the chest object itself is never eaten.
                    continue;
                }

                if (TryConsumeFoodFromObject(obj))
                {
                    if (obj.Stack <= 0)
                        store.objects.Remove(tile);
                    return true;
                }
            }

            foreach (Furniture furniture in store.furniture.ToArray())
            {
                if (!FurnitureIntersectsTileArea(furniture, bounds))
                    continue;

                if (TryConsumeFoodFromFurniture(furniture))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Food held by the object comes first, and the holder is emptied once that stack runs out.
    /// Only then is the object itself tried; the caller removes it if it runs out.
    /// </summary>
    private bool TryConsumeFoodFromObject(SObject obj)
    {
        if (TryConsumeFoodStack(obj.heldObject.Value))
        {
            if (obj.heldObject.Value is not null && obj.heldObject.Value.Stack <= 0)
                obj.heldObject.Value = null;
            return true;
        }

        return TryConsumeFoodStack(obj);
    }

    /// <summary>
    /// The furniture's single held object comes first, then any items in a member named
    /// "heldItems", found by reflection.
    /// </summary>
    private bool TryConsumeFoodFromFurniture(Furniture furniture)
    {
        if (TryConsumeFoodStack(furniture.heldObject.Value))
        {
            if (furniture.heldObject.Value is not null &&
                furniture.heldObject.Value.Stack <= 0)
            {
                furniture.heldObject.Value = null;
            }
            return true;
        }

        return TryConsumeFoodFromReflectedHolder(furniture, "heldItems");
    }

    /// <summary>
    /// Returns true if the anchor tile lies in the area. Otherwise it turns the pixel bounding box
    /// into tiles of 64 px, rounding the left and top edges down and the right and bottom edges up.
    /// For example, pixels 100 to 228 become tiles 1 to 3 (width 3). The width and height are at
    /// least 1.
    /// </summary>
    private static bool FurnitureIntersectsTileArea(Furniture furniture, Rectangle tileArea)
    {
        Point anchorTile = furniture.TileLocation.ToPoint();
        if (tileArea.Contains(anchorTile.X, anchorTile.Y))
            return true;

        Rectangle box = furniture.boundingBox.Value;
        // An empty bounding box whose anchor lies outside the area never counts as intersecting.
        if (box.Width <= 0 || box.Height <= 0)
            return false;

        const int tileSize = 64;
        int left = box.Left / tileSize;
        int top = box.Top / tileSize;
        int right = (box.Right + tileSize - 1) / tileSize;
        int bottom = (box.Bottom + tileSize - 1) / tileSize;
        Rectangle furnitureTiles = new(
            left,
            top,
            Math.Max(1, right - left),
            Math.Max(1, bottom - top));
        return furnitureTiles.Intersects(tileArea);
    }

    private bool TryConsumeFoodFromReflectedHolder(object holder, string memberName)
    {
        // Looks for a field first, then a property, public or not. If the member is missing or not
        // enumerable, nothing is consumed.
        object? collection =
            holder.GetType()
                .GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(holder) ??
            holder.GetType()
                .GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(holder);
        if (collection is not System.Collections.IEnumerable items)
            return false;

        // Each entry is either an Item itself or a wrapper whose "Value" property holds an Item.
        // Any other entry gives null and is skipped by TryConsumeFoodStack. The entries are copied
        // to an array because an emptied item may be removed while the loop runs.
        foreach (object entry in items.Cast<object>().ToArray())
        {
            Item? item = entry as Item ??
                         entry?.GetType()
                             .GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                             ?.GetValue(entry) as Item;
            if (!TryConsumeFoodStack(item))
                continue;

            if (item?.Stack <= 0)
                TryRemoveReflectedHeldItem(collection, entry, item);
            return true;
        }

        return false;
    }

    /// <summary>
    /// With an IList, the wrapper entry is removed if present, otherwise the item. Without one, a
    /// Remove overload is looked up for the item's runtime type, then for Item, then for the
    /// entry's type. The item is passed if the parameter accepts it, otherwise the entry. With no
    /// Remove method the empty item stays in place.
    /// </summary>
    private void TryRemoveReflectedHeldItem(
        object collection,
        object? entry,
        Item item)
    {
        if (collection is System.Collections.IList list)
        {
            if (entry is not null && list.Contains(entry))
                list.Remove(entry);
            else if (list.Contains(item))
                list.Remove(item);
            return;
        }

        MethodInfo? remove =
            collection.GetType().GetMethod("Remove", new[] { item.GetType() }) ??
            collection.GetType().GetMethod("Remove", new[] { typeof(Item) }) ??
            (entry is null ? null : collection.GetType().GetMethod("Remove", new[] { entry.GetType() }));
        if (remove is null)
            return;

        object? removalTarget = remove.GetParameters()[0].ParameterType.IsInstanceOfType(item) ? item : entry;
        if (removalTarget is not null)
            remove.Invoke(collection, new[] { removalTarget });
    }

    /// <summary>
    /// Edibility -300 is the game's mark for inedible items. Only an object with a positive stack
    /// and edibility above that is used, and exactly one unit goes through ConsumeFront. Callers
    /// remove stacks that reach zero.
    /// </summary>
    private bool TryConsumeFoodStack(Item? item)
    {
        if (item is not SObject food || food.Edibility <= -300 || food.Stack <= 0)
            return false;

        services.Store.ConsumeFront(food, 1);
        return true;
    }

    private void EnsureMealAssignments(
        GameLocation store,
        string period,
        bool forceRefresh = false)
    {
        // One batch per day, period and store, for example "57:lunch:StoreName". Once a batch is
        // complete, later calls return at once until forceRefresh is set.
        string batchKey = $"{Game1.Date.TotalDays}:{period}:{store.NameOrUniqueName}";
        lastEmployeeRoutePathBuildDeferred = false;

        if (!forceRefresh && mealAssignmentBatchKeys.Contains(batchKey))
            return;

        int tick = services.WorldSimulationClock.Tick;
        // A second attempt in the same simulation tick does nothing except raise the deferral
        // flag.
        if (!forceRefresh &&
            mealAssignmentAttemptTicks.TryGetValue(batchKey, out int attemptedTick) &&
            attemptedTick == tick)
        {
            lastEmployeeRoutePathBuildDeferred = true;
            return;
        }

        mealAssignmentAttemptTicks[batchKey] = tick;
        if (forceRefresh)
        {
            // A forced refresh drops every assignment for this period and store along with the
            // batch and cursor records, so the whole batch is rebuilt.
            foreach (string key in mealAssignments
                         .Where(pair => pair.Value.Period.Equals(period, StringComparison.OrdinalIgnoreCase) &&
                                        pair.Value.LocationName.Equals(store.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
                         .Select(pair => pair.Key)
                         .ToArray())
            {
                mealAssignments.Remove(key);
            }

            mealAssignmentBatchKeys.Remove(batchKey);
            mealAssignmentCursors.Remove(batchKey);
        }

        // Sorting by Id, case-insensitively, keeps the cursor's employee order stable between
        // ticks.
        List<EmployeeState> waiting = GetRuntimeActiveEmployees()
            .Where(employee => employee.WorkLocationName.Equals(
                store.NameOrUniqueName,
                StringComparison.OrdinalIgnoreCase))
            .Where(employee => !HasCompletedOrMissedMeal(employee, period))
            .Where(employee => !mealAssignments.ContainsKey(GetMealAssignmentKey(employee, period)))
            .OrderBy(employee => employee.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        int activeSeatAssignments = CountMealAssignments(store, period);
        // While the number of concurrent seat assignments is at the limit, new assignments wait.
        // The batch is not marked complete, so a later call tries again.
        if (waiting.Count > 0 &&
            activeSeatAssignments >= MealConcurrentAssignmentLimit)
        {
            lastEmployeeRoutePathBuildDeferred = true;
            LogEmployeeRouteTrace(
                "meal-assignment-seat-cap-wait",
                null,
                null,
                store,
                Point.Zero,
                $"period={period}, waiting={waiting.Count}, activeAssignments={activeSeatAssignments}, limit=4, tableMeals={CountAssignableTableMeals(store)}");
            return;
        }

        // The cursor is created once per batch with a snapshot of the waiting Ids and kept across
        // calls until the batch finishes. The scan trace is logged only at that point.
        if (!mealAssignmentCursors.TryGetValue(batchKey, out EmployeeMealAssignmentCursor? cursor))
        {
            cursor = new EmployeeMealAssignmentCursor(
                waiting.Select(employee => employee.Id).ToList());
            mealAssignmentCursors[batchKey] = cursor;
            List<TableMealSource> beginSources = EnumerateStaffTableMealSources(store).ToList();
            int beginTotalMeals = beginSources.Sum(source => source.AvailableMeals);
            LogEmployeeRouteTrace(
                "meal-assignment-scan",
                null,
                null,
                store,
                Point.Zero,
                $"period={period}, employees={waiting.Count}, tableMeals={beginTotalMeals}, tables={beginSources.Count}");
        }

        // Counts static seat checks in this call only, and stops at
        // MealSeatStaticCandidateChecksPerTick.
        int consideredCandidates = 0;
        while (cursor.EmployeeIndex < cursor.EmployeeIds.Count)
        {
            string employeeId = cursor.EmployeeIds[cursor.EmployeeIndex];
            EmployeeState? employee = waiting.FirstOrDefault(candidate =>
                candidate.Id.Equals(employeeId, StringComparison.OrdinalIgnoreCase));
            // Skips an employee who no longer waits, already has a seat, has no runtime NPC, or is
            // not currently in this store.
            if (employee is null ||
                mealAssignments.ContainsKey(GetMealAssignmentKey(employee, period)) ||
                !runtimeEmployees.TryGetValue(employee.Id, out NPC? staffNpc) ||
                staffNpc.currentLocation != store)
            {
                cursor.AdvanceEmployee();
                continue;
            }

            // The candidate list is built once per employee. CandidateEmployeeId records whose
            // list the cursor holds, so a resumed call continues at CandidateIndex instead of
            // rebuilding it.
            if (!cursor.CandidateEmployeeId.Equals(
                    employee.Id,
                    StringComparison.OrdinalIgnoreCase))
            {
                cursor.SetCandidates(
                    employee.Id,
                    BuildMealSeatCandidates(store, period, employee, staffNpc));
            }

            while (cursor.CandidateIndex < cursor.Candidates.Count)
            {
                // When the budget runs out, the call returns with the cursor unchanged, and the
                // same candidate is checked on the next call.
                if (consideredCandidates >= MealSeatStaticCandidateChecksPerTick)
                {
                    lastEmployeeRoutePathBuildDeferred = true;
                    LogEmployeeRouteTrace(
                        "meal-assignment-static-filter-deferred",
                        employee,
                        staffNpc,
                        store,
                        staffNpc.TilePoint,
                        $"period={period}, checked={consideredCandidates}, candidate={cursor.CandidateIndex + 1}/{cursor.Candidates.Count}");
                    return;
                }

                consideredCandidates++;
                MealSeatCandidate candidate = cursor.Candidates[cursor.CandidateIndex];
                // Seats are checked again because the state may have changed since the candidates
                // were built. A blocked seat only moves the index forward.
                if (!IsMealSeatCandidateStillAvailable(
                        store,
                        period,
                        employee,
                        staffNpc,
                        candidate,
                        out string seatReason))
                {
                    LogEmployeeRouteTrace(
                        "meal-seat-candidate-blocked",
                        employee,
                        staffNpc,
                        store,
                        candidate.TargetTile,
                        $"table={candidate.TableTile}, facing={candidate.Facing}, phase=Eating, reason={seatReason}, path=static-filter");
                    cursor.CandidateIndex++;
                    continue;
                }

                // Cleared so that consumedPathWork reflects only this route attempt. An employee
                // already standing on the seat counts as routed without building a path.
                lastPreparedRandomWalkPathWork = default;
                bool routeStarted = IsAtTile(staffNpc, candidate.TargetTile) ||
                                    TryPrepareRandomWalkRoute(
                                        employee,
                                        staffNpc,
                                        store,
                                        candidate.TargetTile);
                RuntimePathWork consumedPathWork = lastPreparedRandomWalkPathWork;
                if (!routeStarted)
                {
                    // A route deferred by the path budget keeps the candidate index, so the same
                    // seat is retried later.
                    if (lastEmployeeRoutePathBuildDeferred)
                    {
                        LogEmployeeRouteTrace(
                            "meal-assignment-budget-deferred",
                            employee,
                            staffNpc,
                            store,
                            candidate.TargetTile,
                            $"period={period}, table={candidate.TableTile}, candidate={cursor.CandidateIndex + 1}/{cursor.Candidates.Count}");
                        return;
                    }

                    cursor.CandidateIndex++;
                    LogEmployeeRouteTrace(
                        "meal-seat-unavailable",
                        employee,
                        staffNpc,
                        store,
                        candidate.TargetTile,
                        $"period={period}, table={candidate.TableTile}, candidate={cursor.CandidateIndex}/{cursor.Candidates.Count}");
                    // If a path build started but failed, the employee is deferred and the call
                    // ends. At most one path build happens per call.
                    if (consumedPathWork.PathBuildStarted)
                    {
                        cursor.DeferEmployee();
                        lastEmployeeRoutePathBuildDeferred = true;
                        return;
                    }

                    continue;
                }

                string key = GetMealAssignmentKey(employee, period);
                // Storing the assignment here is what keeps later candidate checks and
                // TryReassignMealSeat from handing out this seat.
                mealAssignments[key] = new EmployeeMealAssignment(
                    period,
                    store.NameOrUniqueName,
                    candidate.TableTile,
                    candidate.TargetTile,
                    candidate.Facing);
                LogEmployeeRouteTrace(
                    "meal-assigned",
                    employee,
                    staffNpc,
                    store,
                    candidate.TargetTile,
                    $"period={period}, table={candidate.TableTile}, cursorEmployee={cursor.EmployeeIndex + 1}/{cursor.EmployeeIds.Count}");
                cursor.AdvanceEmployee();
                // After a path build the call ends to respect the budget; otherwise the next
                // employee is tried in this same call.
                if (consumedPathWork.PathBuildStarted)
                    return;
                break;
            }

            // An employee whose candidates all failed is passed over and stays without a seat.
            if (cursor.CandidateEmployeeId.Equals(
                    employee.Id,
                    StringComparison.OrdinalIgnoreCase) &&
                cursor.CandidateIndex >= cursor.Candidates.Count)
            {
                cursor.AdvanceEmployee();
            }
        }

        // Employees still without a seat are logged as a shortage. Completing the batch means they
        // are not retried until forceRefresh or a new day or period.
        int assigned = CountMealAssignments(store, period);
        int shortage = waiting.Count(employee =>
            !mealAssignments.ContainsKey(GetMealAssignmentKey(employee, period)));
        if (shortage > 0)
        {
            LogEmployeeRouteTrace(
                "meal-assignment-short",
                null,
                null,
                store,
                Point.Zero,
                $"period={period}, assigned={assigned}, waiting={shortage}, tableMeals={CountAssignableTableMeals(store)}");
        }
        mealAssignmentCursors.Remove(batchKey);
        mealAssignmentBatchKeys.Add(batchKey);
    }
}
