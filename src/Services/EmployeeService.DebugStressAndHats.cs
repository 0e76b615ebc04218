/*
 * Gives the employee service its diagnostics, its debug stress test and its hat overlay. Throttled
 * log helpers report slow updates, slow phase changes and indoor position problems. They share
 * nextRouteLogTicks, so a given message key is written at most once per
 * EmployeeRestockPlanCheckIntervalTicks of simulation clock. The stress test keeps throwaway
 * EmployeeState records in debugStressEmployees and debugStressEmployeeIds.
 * GetRuntimeActiveEmployees adds those records to the normal roster while a session runs, and
 * StopDebugStressEmployees removes their runtime state from the service's dictionaries. Hat
 * drawing loads the hat texture once and measures each hat frame's lowest opaque row. It then
 * scans the NPC's current sprite frame for the top of the head and lines the two rows up at the
 * game's 4x scale.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using Netcode;
using CommercializationOfStardewValley.Models;

namespace CommercializationOfStardewValley.Services;

public sealed partial class EmployeeService
{
    /// <summary>
    /// Logs only when the NPC is in its work location or stands on a tile outside the map; other
    /// locations are ignored. The message is Trace when the NPC is at work, on the map and its tile
    /// checks as "ok", and Warn in every other case. It is throttled per employee through
    /// nextRouteLogTicks.
    /// </summary>
    private void LogIndoorEmployeeState(EmployeeState employee, NPC npc)
    {
        GameLocation? currentLocation = npc.currentLocation;
        if (currentLocation is null)
        {
            return;
        }

        bool atWorkLocation = currentLocation.NameOrUniqueName.Equals(employee.WorkLocationName, StringComparison.OrdinalIgnoreCase);
        bool offMap = !currentLocation.isTileOnMap(npc.TilePoint.ToVector2());
        if (!atWorkLocation && !offMap)
        {
            return;
        }

        // Every log helper here uses the same throttle: if the stored tick for this key is still
        // in the future the call returns, otherwise it stores now +
        // EmployeeRestockPlanCheckIntervalTicks and logs.
        string logKey = "indoor-state:" + employee.Id;
        if (this.nextRouteLogTicks.TryGetValue(logKey, out int nextLogTick) && this.services.WorldSimulationClock.Tick < nextLogTick)
        {
            return;
        }

        this.nextRouteLogTicks[logKey] = this.services.WorldSimulationClock.Tick + EmployeeService.EmployeeRestockPlanCheckIntervalTicks;
        // pathToEndPoint is a stack, so Last() is its bottom element, reported here as the path
        // end.
        Stack<Point>? path = npc.controller?.pathToEndPoint;
        string pathSummary = path is null
            ? "pathCount=none"
            : $"pathCount={path.Count}, pathEnd={(path.Count > 0 ? path.Last().ToString() : "-")}";
        string tileReason = this.DescribeIndoorEmployeeTileAvailability(employee, npc, currentLocation, npc.TilePoint, false, false);
        // Shortens the id to at most 8 characters for the log; shorter ids are used whole, so the
        // slice cannot go out of range.
        string shortId = employee.Id[..Math.Min(8, employee.Id.Length)];
        LogLevel level = atWorkLocation && !offMap && tileReason.Equals("ok", StringComparison.OrdinalIgnoreCase) ? LogLevel.Trace : LogLevel.Warn;
        this.services.Monitor.Log($"COS employee indoor state: id={shortId}, name={employee.DisplayName}, role={employee.Role}, phase={employee.Phase}, loc={currentLocation.NameOrUniqueName}, tile={npc.TilePoint}, pixel={npc.Position}, target={employee.TargetTile}, routeTile={employee.RouteTile}, routeLoc={employee.RouteLocationName}, controller={npc.controller?.GetType().Name ?? "none"}, {pathSummary}, tileReason={tileReason}, time={Game1.timeOfDay}", level);
    }

    /// <summary>
    /// Reports an update that changed the employee's phase and took at least
    /// EmployeeUpdateSlowWarningMs. It reads the stopwatch without stopping it, so the time is as
    /// of this call. This is the counterpart of LogEmployeeUpdateIfSlow, which handles slow updates
    /// that left the phase unchanged.
    /// </summary>
    private void LogSlowEmployeePhaseTransition(
        EmployeeState employee,
        NPC npc,
        Stopwatch stopwatch,
        string phaseBefore,
        string locationBefore,
        Point tileBefore)
    {
        if (phaseBefore.Equals(employee.Phase, StringComparison.OrdinalIgnoreCase) ||
            stopwatch.ElapsedMilliseconds < EmployeeUpdateSlowWarningMs)
        {
            return;
        }

        // The key holds both phases and the new location, so each distinct transition is throttled
        // separately and does not hide another.
        string logKey = $"employee-slow-transition:{employee.Id}:{phaseBefore}->{employee.Phase}:{npc.currentLocation?.NameOrUniqueName ?? "null"}";
        if (this.nextRouteLogTicks.TryGetValue(logKey, out int nextLogTick) && this.services.WorldSimulationClock.Tick < nextLogTick)
        {
            return;
        }

        this.nextRouteLogTicks[logKey] = this.services.WorldSimulationClock.Tick + EmployeeService.EmployeeRestockPlanCheckIntervalTicks;
        this.services.Monitor.Log(
            $"COS employee schedule transition slow: elapsedMs={stopwatch.ElapsedMilliseconds}, thresholdMs={EmployeeUpdateSlowWarningMs}, id={employee.Id[..Math.Min(8, employee.Id.Length)]}, name={employee.DisplayName}, role={employee.Role}, expected={this.DescribeExpectedEmployeeSchedule(employee)}, actual={phaseBefore}->{employee.Phase}, loc={locationBefore}@{tileBefore}->{npc.currentLocation?.NameOrUniqueName ?? "null"}@{npc.TilePoint}, target={employee.TargetTile}, controller={(npc.controller is null ? "none" : "active")}",
            LogLevel.Warn);
    }

    /// <summary>
    /// Stops the stopwatch, so later readings of it stay fixed. It logs only slow updates that left
    /// the phase unchanged; phase changes go through LogSlowEmployeePhaseTransition.
    /// </summary>
    private void LogEmployeeUpdateIfSlow(
        EmployeeState employee,
        NPC npc,
        Stopwatch stopwatch,
        string phaseBefore,
        string locationBefore,
        Point tileBefore)
    {
        stopwatch.Stop();
        if (stopwatch.ElapsedMilliseconds < EmployeeUpdateSlowWarningMs)
        {
            return;
        }

        if (!phaseBefore.Equals(employee.Phase, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The target tile is part of the key, so a slow update toward a new target is logged even
        // while the old target's entry is still throttled.
        string logKey = $"employee-slow-update:{employee.Id}:{phaseBefore}->{employee.Phase}:{npc.currentLocation?.NameOrUniqueName ?? "null"}:{employee.TargetTile}";
        if (this.nextRouteLogTicks.TryGetValue(logKey, out int nextLogTick) && this.services.WorldSimulationClock.Tick < nextLogTick)
        {
            return;
        }

        this.nextRouteLogTicks[logKey] = this.services.WorldSimulationClock.Tick + EmployeeService.EmployeeRestockPlanCheckIntervalTicks;
        this.services.Monitor.Log(
            $"COS employee slow update: elapsedMs={stopwatch.ElapsedMilliseconds}, id={employee.Id[..Math.Min(8, employee.Id.Length)]}, role={employee.Role}, phase={phaseBefore}->{employee.Phase}, loc={locationBefore}@{tileBefore}->{npc.currentLocation?.NameOrUniqueName ?? "null"}@{npc.TilePoint}, target={employee.TargetTile}, controller={(npc.controller is null ? "none" : "active")}, moving={npc.isMoving()}",
            LogLevel.Warn);
    }

    /// <summary>
    /// Warns when a whole service update passes EmployeeServiceSlowWarningMs. It uses one fixed
    /// key, so there is at most one warning per throttle interval no matter how many updates are
    /// slow.
    /// </summary>
    private void LogEmployeeServiceUpdateIfSlow(Stopwatch stopwatch, int activeCount)
    {
        stopwatch.Stop();
        if (stopwatch.ElapsedMilliseconds < EmployeeServiceSlowWarningMs)
        {
            return;
        }

        string logKey = "employee-service-slow-update";
        if (this.nextRouteLogTicks.TryGetValue(logKey, out int nextLogTick) && this.services.WorldSimulationClock.Tick < nextLogTick)
        {
            return;
        }

        this.nextRouteLogTicks[logKey] = this.services.WorldSimulationClock.Tick + EmployeeService.EmployeeRestockPlanCheckIntervalTicks;
        this.services.Monitor.Log(
            $"COS employee service slow update: elapsedMs={stopwatch.ElapsedMilliseconds}, active={activeCount}, runtime={this.runtimeEmployees.Count}",
            LogLevel.Warn);
    }

    /// <summary>
    /// Returns a delay in the range 0..maxTicks that is the same on every run for a given id,
    /// because it uses its own hash instead of string.GetHashCode, which .NET randomizes per
    /// process. Example: id "ab" gives 17*31+97 = 624, then 624*31+98 = 19442; with maxTicks 10,
    /// 19442 % 11 = 5.
    /// </summary>
    private int GetStableEmployeeJitterTicks(EmployeeState employee, int maxTicks)
    {
        if (maxTicks <= 0)
        {
            return 0;
        }

        unchecked
        {
            int hash = 17;
            foreach (char character in employee.Id)
            {
                hash = (hash * 31) + character;
            }

            // Masking off the sign bit keeps a hash that overflowed to a negative value from
            // producing a negative remainder.
            return (hash & int.MaxValue) % (maxTicks + 1);
        }
    }

    /// <summary>
    /// Lists the walkable tiles in the 5x5 square around target as "x,y;x,y" for logs, or "none"
    /// when no tile there is walkable.
    /// </summary>
    private string DescribeNearbyWalkable(GameLocation location, Point target, Character character)
    {
        List<string> walkable = [];
        for (int y = target.Y - 2; y <= target.Y + 2; y++)
        {
            for (int x = target.X - 2; x <= target.X + 2; x++)
            {
                Point point = new(x, y);
                if (this.services.Store.IsNpcPathTileWalkable(location, point, character))
                {
                    walkable.Add($"{x},{y}");
                }
            }
        }

        return walkable.Count > 0 ? string.Join(";", walkable) : "none";
    }

    private static string GetNpcCandidateId(string npcName)
    {
        return "npc:" + npcName;
    }

    private static string GetPetCandidateId(string petName)
    {
        return "pet:" + petName;
    }

    private bool IsDebugStressEmployee(EmployeeState employee)
    {
        return this.debugStressEmployeeIds.Contains(employee.Id);
    }

    /// <summary>
    /// Yields the scheduled employees for the day first, then every stress employee that has not
    /// quit, but only while a stress session is active.
    /// </summary>
    private IEnumerable<EmployeeState> GetRuntimeActiveEmployees(int day)
    {
        foreach (EmployeeState employee in this.GetActiveEmployees(day))
        {
            yield return employee;
        }

        if (!this.debugStressEmployeeSessionActive)
        {
            yield break;
        }

        foreach (EmployeeState employee in this.debugStressEmployees)
        {
            if (!employee.HasQuit)
            {
                yield return employee;
            }
        }
    }

    private IEnumerable<EmployeeState> GetRuntimeActiveEmployees()
    {
        return this.GetRuntimeActiveEmployees(Game1.Date.TotalDays);
    }

    /// <summary>
    /// Counts distinct normal employees, ignoring case: those scheduled today plus any runtime NPC
    /// whose id is not a stress id. A normal NPC that is still on the map but not scheduled is
    /// therefore counted too.
    /// </summary>
    public int GetNormalActiveEmployeeCountForDebugStress()
    {
        var normalIds = this.GetActiveEmployees(Game1.Date.TotalDays)
            .Select(employee => employee.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string employeeId in this.runtimeEmployees.Keys)
        {
            if (!this.debugStressEmployeeIds.Contains(employeeId))
            {
                normalIds.Add(employeeId);
            }
        }

        return normalIds.Count;
    }

    /// <summary>
    /// Starts a stress session in the named store location, or in the current location when no name
    /// is given. Checks run in order: world ready, no session or leftover stress employees, count
    /// in 0..MaximumDebugStressEmployees, location found, location can hold a store, store open.
    /// The first failure sets reason and returns false. A count of 0 passes and starts an empty
    /// session, which still blocks another start until stopped.
    /// </summary>
    public bool StartDebugStressEmployees(string locationName, int count, out string reason)
    {
        reason = "";
        if (!Context.IsWorldReady)
        {
            reason = "world-not-ready";
            return false;
        }

        if (this.debugStressEmployeeSessionActive || this.debugStressEmployees.Count > 0)
        {
            reason = "already-running";
            return false;
        }

        if (count is < 0 or > EmployeeService.MaximumDebugStressEmployees)
        {
            reason = $"count-out-of-range:max={EmployeeService.MaximumDebugStressEmployees}";
            return false;
        }

        GameLocation? location = string.IsNullOrWhiteSpace(locationName)
            ? Game1.currentLocation
            : Game1.getLocationFromName(locationName.Trim());
        if (location is null)
        {
            reason = "location-not-found";
            return false;
        }

        if (!this.services.Store.CanOpenStoreInLocation(location.NameOrUniqueName))
        {
            reason = "location-not-store";
            return false;
        }

        if (!this.services.Store.IsStoreOpenInLocation(location.NameOrUniqueName))
        {
            reason = "store-not-open";
            return false;
        }

        int day = Game1.Date.TotalDays;
        this.debugStressEmployeeSessionActive = true;
        this.debugStressEmployeeLocationName = location.NameOrUniqueName;
        this.debugStressEmployeeRequestedCount = count;
        this.debugStressEmployeeRouteFailureCount = 0;

        // Each stress employee gets a unique GUID-based id, a role cycled through
        // DebugStressEmployeeRoles, no salary, a hire day of yesterday and a very long contract.
        // NextRoutineTick is offset by (index % 8) * 5, so the first routine steps are spread over
        // 0 to 35 ticks instead of all landing on one tick.
        for (int index = 0; index < count; index++)
        {
            string id = $"debug-stress-{Guid.NewGuid():N}";
            var employee = new EmployeeState
            {
                Id = id,
                CandidateId = id,
                Kind = "DebugStress",
                NpcName = "",
                DisplayName = $"Stress Employee {index + 1:00}",
                Role = EmployeeService.DebugStressEmployeeRoles[index % EmployeeService.DebugStressEmployeeRoles.Length],
                DailySalary = 0,
                ExpectedSalary = 0,
                HiredDay = day - 1,
                ContractDays = 36500,
                LastWorkDay = -1,
                WorkLocationName = location.NameOrUniqueName,
                Phase = "idle",
                StatusTextKey = "employee.dialogue.normal",
                CommuteStartDay = day,
                NextRoutineTick = this.services.WorldSimulationClock.Tick + (index % 8 * 5)
            };
            this.debugStressEmployees.Add(employee);
            this.debugStressEmployeeIds.Add(employee.Id);
        }

        // Clears the sync tick and forces a sync so the new employees get runtime NPCs at once;
        // the log below counts how many actually did.
        this.nextRuntimeEmployeeSyncTick = -1;
        this.EnsureRuntimeEmployees(force: true);
        this.services.Monitor.Log(
            $"COS employee stress started: store={location.NameOrUniqueName}, requested={count}, runtime={this.debugStressEmployees.Count(employee => this.runtimeEmployees.ContainsKey(employee.Id))}",
            LogLevel.Info);
        return true;
    }

    /// <summary>
    /// Without force, an employee holding a carried item must have its restock plan cancelled
    /// first. If any cancel fails, the method returns false before any clearing, and the session
    /// stays active so the caller can retry. Employees earlier in the loop may already have had
    /// their plans cancelled by then. With force, the item snapshots are simply dropped.
    /// </summary>
    public bool StopDebugStressEmployees(bool force = false, bool restoreWork = true)
    {
        if (!this.debugStressEmployeeSessionActive && this.debugStressEmployees.Count == 0)
        {
            return false;
        }

        // ToArray iterates over a copy of the list, so the loop is not broken if
        // CancelEmployeeRestockPlan changes it.
        foreach (EmployeeState employee in this.debugStressEmployees.ToArray())
        {
            if (!force && employee.CarriedItemSnapshot is not null && !this.CancelEmployeeRestockPlan(employee, "debug-stress-stop"))
            {
                this.services.Monitor.Log(
                    "COS employee stress cleanup deferred: id=" + employee.Id[..Math.Min(8, employee.Id.Length)] + ", reason=carried-item-return-blocked",
                    LogLevel.Warn);
                return false;
            }

            if (force)
            {
                employee.CarriedItemSnapshot = null;
                employee.PlannedRestockItemSnapshot = null;
            }
        }

        foreach (EmployeeState employee in this.debugStressEmployees)
        {
            this.ClearDebugStressEmployeeRuntime(employee);
        }

        // The meal-batch state is cleared for all employees, not just stress ones, so meal
        // assignment restarts from scratch.
        this.mealAssignmentBatchKeys.Clear();
        this.mealAssignmentAttemptTicks.Clear();
        this.mealAssignmentCursors.Clear();
        this.debugStressEmployees.Clear();
        this.debugStressEmployeeIds.Clear();
        this.debugStressEmployeeLocationName = "";
        this.debugStressEmployeeSessionActive = false;
        this.debugStressEmployeeRequestedCount = 0;
        this.debugStressEmployeeRouteFailureCount = 0;
        // -1 makes the next sync run at once, so runtime staff match the now-normal roster. Without restoreWork the
        // regular staff come back at the next scheduled sync instead.
        if (restoreWork)
            this.nextRuntimeEmployeeSyncTick = -1;
        this.services.Monitor.Log("COS employee stress stopped.", LogLevel.Info);
        return true;
    }

    /// <summary>
    /// Builds a read-only summary for debug display. Per-role counts include every stress employee.
    /// The moving, controller, stall and recovery figures count only employees that currently have
    /// a runtime NPC; recoveries are summed over their stall records.
    /// </summary>
    public DebugStressEmployeeSnapshot GetDebugStressSnapshot()
    {
        var roleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (EmployeeState employee in this.debugStressEmployees)
        {
            roleCounts[employee.Role] = roleCounts.TryGetValue(employee.Role, out int count) ? count + 1 : 1;
        }

        int runtimeCount = 0;
        int movingCount = 0;
        int controllerCount = 0;
        int activeStallCount = 0;
        int recoveryCount = 0;
        foreach (EmployeeState employee in this.debugStressEmployees)
        {
            if (!this.runtimeEmployees.TryGetValue(employee.Id, out NPC? npc))
            {
                continue;
            }

            runtimeCount++;
            if (npc.isMoving())
            {
                movingCount++;
            }

            if (npc.controller is not null || npc.temporaryController is not null)
            {
                controllerCount++;
            }

            if (this.employeeRouteStalls.TryGetValue(employee.Id, out EmployeeRouteStallState? stall))
            {
                if (stall.StalledTicks > 0)
                {
                    activeStallCount++;
                }

                recoveryCount += stall.Recoveries;
            }
        }

        return new DebugStressEmployeeSnapshot
        {
            IsRunning = this.debugStressEmployeeSessionActive,
            LocationName = this.debugStressEmployeeLocationName,
            RequestedCount = this.debugStressEmployeeRequestedCount,
            TransientCount = this.debugStressEmployees.Count,
            RuntimeCount = runtimeCount,
            MovingCount = movingCount,
            ControllerCount = controllerCount,
            RouteFailureCount = this.debugStressEmployeeRouteFailureCount,
            ActiveStallCount = activeStallCount,
            RecoveryCount = recoveryCount,
            RoleCounts = new ReadOnlyDictionary<string, int>(roleCounts)
        };
    }

    /// <summary>
    /// Removes the employee's NPC from every location, then removes each per-employee entry from
    /// the service's dictionaries. Most keys are compound strings, so they are found by
    /// case-insensitive substring match. stableIndoorWorkTiles is matched by the "id:" prefix, and
    /// the commute prewarm queue by the request's EmployeeId.
    /// </summary>
    private void ClearDebugStressEmployeeRuntime(EmployeeState employee)
    {
        if (this.runtimeEmployees.Remove(employee.Id, out NPC? npc))
        {
            this.RemoveRuntimeEmployeeFromAllLocations(npc);
        }

        this.ClearEmployeePath(employee);
        this.ClearEmployeeCommuteRoutePlan(employee);
        this.ReleaseRestAreaAssignment(employee);
        // ToArray copies the matching keys first, because removing from a dictionary while
        // enumerating its keys throws.
        foreach (string key in this.mealAssignments.Keys.Where(key => key.Contains(employee.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            this.mealAssignments.Remove(key);
        }

        foreach (string key in this.activeMealSessions.Keys.Where(key => key.Contains(employee.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            this.activeMealSessions.Remove(key);
        }

        foreach (string key in this.nextBreakActivityTicks.Keys.Where(key => key.Contains(employee.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            this.nextBreakActivityTicks.Remove(key);
        }

        foreach (string key in this.breakReturnHandledDays.Keys.Where(key => key.Contains(employee.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            this.breakReturnHandledDays.Remove(key);
        }

        foreach (string key in this.stableIndoorWorkTiles.Keys.Where(key => key.StartsWith(employee.Id + ":", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            this.stableIndoorWorkTiles.Remove(key);
        }

        foreach (string key in this.nextRouteRetryTicks.Keys.Where(key => key.Contains(employee.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            this.nextRouteRetryTicks.Remove(key);
        }

        foreach (string key in this.nextRouteLogTicks.Keys.Where(key => key.Contains(employee.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            this.nextRouteLogTicks.Remove(key);
        }

        foreach (string key in this.nextLongEmployeeOffscreenRouteLogTicks.Keys.Where(key => key.Contains(employee.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            this.nextLongEmployeeOffscreenRouteLogTicks.Remove(key);
        }

        this.lastCashierStationDiagnostics.Remove(employee.Id);
        this.nextRestockDebugLogTicks.Remove(employee.Id);
        this.nextRestockPlanTicks.Remove(employee.Id);
        this.lastRestockPlanDiagnostics.Remove(employee.Id);
        this.restockPlanProbeCursors.Remove(employee.Id);
        this.restockerDoorwayDispersalCursors.Remove(employee.Id);
        this.employeeRouteStalls.Remove(employee.Id);
        foreach (string key in this.criticalScheduleObservations.Keys
            .Where(key => key.Contains(employee.Id, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            this.criticalScheduleObservations.Remove(key);
        }

        foreach (string key in this.employeeCommutePrewarmQueue.Values
            .Where(request => request.EmployeeId.Equals(employee.Id, StringComparison.OrdinalIgnoreCase))
            .Select(request => request.Key)
            .ToList())
        {
            this.employeeCommutePrewarmQueue.Remove(key);
        }
    }

    /// <summary>
    /// Draws a hat on a runtime employee NPC using the same 4x scale as the NPC's sprite. Drawing
    /// is skipped for invisible or swimming NPCs, sprites of the wrong size, a missing hat texture,
    /// or a frame where no head row can be found.
    /// </summary>
    public void TryDrawEmployeeHat(NPC npc, SpriteBatch b, float alpha)
    {
        if (!this.IsEmployeeRuntimeNpc(npc) ||
            npc.IsInvisible ||
            npc.Sprite?.Texture is null ||
            npc.Sprite.SpriteWidth != EmployeeService.EmployeeHatFrameSize ||
            npc.Sprite.SpriteHeight < EmployeeService.EmployeeOffscreenRouteTicksPerNode ||
            npc.swimming.Value)
        {
            return;
        }

        Texture2D? hat = this.GetEmployeeHatTexture();
        if (hat is null)
        {
            return;
        }

        Microsoft.Xna.Framework.Rectangle sourceRect = npc.Sprite.SourceRect;
        if (sourceRect.Width < EmployeeService.EmployeeHatFrameSize ||
            sourceRect.Height < EmployeeService.EmployeeHatFrameSize)
        {
            return;
        }

        int headTopRow = this.GetEmployeeHeadTopRow(npc.Sprite.Texture, sourceRect);
        if (headTopRow < 0)
        {
            return;
        }

        int facingDirection = GetEmployeeSpriteDirection(npc);
        int hatFrame = EmployeeService.GetEmployeeHatFrame(facingDirection);
        int hatBottomRow = employeeHatBottomRows[Math.Clamp(hatFrame, 0, employeeHatBottomRows.Length - 1)];
        // When facing up (0) the hat sits 8 source rows lower over the head, and 5 rows in every
        // other direction.
        int frameOverlap = facingDirection switch
        {
            0 => 8,
            1 or 3 => 5,
            _ => 5
        };
        // charCenter is the center of the NPC's footprint on screen. origin is the top-left of the
        // 4x-scaled sprite, taking three quarters of the sprite height above that center.
        Vector2 charCenter =
            npc.getLocalPosition(Game1.viewport) +
            new Vector2(npc.GetSpriteWidthForPositioning() * 4 / 2f, npc.GetBoundingBox().Height / 2f);
        Vector2 origin =
            charCenter -
            new Vector2(npc.Sprite.SpriteWidth / 2f, npc.Sprite.SpriteHeight * 3f / 4f) *
            4f;
        // Lines the hat's lowest opaque row up with the head's top row, then shifts it down by the
        // overlap. Example: headTopRow 3, hatBottomRow 15, overlap 5 gives (3 - 15 + 5) * 4 = -28,
        // so the hat is drawn 28 pixels above origin.
        int hatY = (int)MathF.Round(origin.Y + ((headTopRow - hatBottomRow + frameOverlap) * 4f));
        var destination = new Microsoft.Xna.Framework.Rectangle(
            (int)MathF.Round(origin.X),
            hatY,
            EmployeeService.MaximumDebugStressEmployees,
            EmployeeService.MaximumDebugStressEmployees);
        Microsoft.Xna.Framework.Rectangle source = employeeHatSourceRects[Math.Clamp(hatFrame, 0, employeeHatSourceRects.Length - 1)];
        // Facing left (3) reuses the side frame mirrored, since GetEmployeeHatFrame maps both side
        // directions to frame 1.
        SpriteEffects effects = facingDirection == 3 ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
        // Draws just in front of the NPC, which sorts by its standing Y: Y 640 gives 0.064 +
        // 0.0002 = 0.0642. The value is clamped to 0..0.999.
        float layerDepth = Math.Min(0.999f, Math.Max(0f, npc.StandingPixel.Y / 10000f + 0.0002f));

        b.Draw(hat, destination, source, Color.White * alpha, 0f, Vector2.Zero, effects, layerDepth);
    }

    /// <summary>
    /// Loads the hat texture once and keeps it. A disposed texture resets the cache and is loaded
    /// again. A failed load is remembered and returns null on every later call until
    /// InvalidateHatContentCache clears the flag.
    /// </summary>
    private Texture2D? GetEmployeeHatTexture()
    {
        if (this.employeeHatTexture is { IsDisposed: true })
        {
            this.InvalidateHatContentCache();
        }

        if (this.employeeHatTexture is not null || this.employeeHatLoadFailed)
        {
            return this.employeeHatTexture;
        }

        try
        {
            this.employeeHatTexture = this.services.Helper.ModContent.Load<Texture2D>(EmployeeService.EmployeeHatAsset);
            this.PrepareEmployeeHatMetrics(this.employeeHatTexture);
        }
        catch (Exception exception)
        {
            this.employeeHatLoadFailed = true;
            this.services.Monitor.Log(
                "COS employee hat texture failed to load: " + exception.GetType().Name + ": " + exception.Message,
                LogLevel.Warn);
        }

        return this.employeeHatTexture;
    }

    /// <summary>
    /// Resets the hat texture, the load-failure flag and both measurement caches. The hat bottom
    /// rows fall back to 15, the last row of the 16-row frame that PrepareEmployeeHatMetrics scans,
    /// until the next load measures them again.
    /// </summary>
    public void InvalidateHatContentCache()
    {
        this.employeeHatTexture = null;
        this.employeeHatLoadFailed = false;
        this.employeeHatMetricsReady = false;
        this.employeeHatHeadRows.Clear();
        for (int index = 0; index < employeeHatBottomRows.Length; index++)
        {
            employeeHatBottomRows[index] = 15;
        }
    }

    /// <summary>
    /// Runs once per load. For each hat frame inside the texture it reads the 16x16 pixels and
    /// scans rows from the bottom up, keeping the first row with any non-transparent pixel. A frame
    /// outside the texture, or a fully transparent one, keeps its default row.
    /// </summary>
    private void PrepareEmployeeHatMetrics(Texture2D texture)
    {
        if (this.employeeHatMetricsReady)
        {
            return;
        }

        // The flag is set before scanning, so a partial scan is not repeated.
        this.employeeHatMetricsReady = true;
        for (int hatIndex = 0; hatIndex < EmployeeService.EmployeeHatFrameCount; hatIndex++)
        {
            Microsoft.Xna.Framework.Rectangle source = employeeHatSourceRects[hatIndex];
            if (source.Right > texture.Width || source.Bottom > texture.Height)
            {
                continue;
            }

            var data = new Microsoft.Xna.Framework.Color[256];
            texture.GetData(0, source, data, 0, data.Length);
            int minimumY = -1;
            for (int y = 15; y >= 0 && minimumY < 0; y--)
            {
                for (int x = 0; x < EmployeeService.EmployeeHatFrameSize; x++)
                {
                    if (data[(y * EmployeeService.EmployeeHatFrameSize) + x].A > 0)
                    {
                        minimumY = y;
                        break;
                    }
                }
            }

            if (minimumY >= 0)
            {
                employeeHatBottomRows[hatIndex] = minimumY;
            }
        }
    }

    /// <summary>
    /// Finds the first row, from the top of the sprite frame, that has at least 3 non-transparent
    /// pixels, and treats it as the top of the head. Only the top-left frame-size area of the
    /// source rectangle is read. Results are cached per texture and rectangle, and -1 is cached too
    /// when no row qualifies or GetData throws, so a failed frame is not scanned again.
    /// </summary>
    private int GetEmployeeHeadTopRow(Texture2D texture, Microsoft.Xna.Framework.Rectangle sourceRect)
    {
        var source = new Microsoft.Xna.Framework.Rectangle(
            sourceRect.X,
            sourceRect.Y,
            Math.Min(EmployeeService.EmployeeHatFrameSize, sourceRect.Width),
            Math.Min(EmployeeService.EmployeeHatFrameSize, sourceRect.Height));
        if (source.Right > texture.Width || source.Bottom > texture.Height)
        {
            return -1;
        }

        Dictionary<Microsoft.Xna.Framework.Rectangle, int> rows = this.employeeHatHeadRows.GetOrCreateValue(texture);
        if (rows.TryGetValue(source, out int cachedRow))
        {
            return cachedRow;
        }

        try
        {
            var pixels = new Microsoft.Xna.Framework.Color[source.Width * source.Height];
            texture.GetData(0, source, pixels, 0, pixels.Length);
            for (int y = 0; y < source.Height; y++)
            {
                int visible = 0;
                for (int x = 0; x < source.Width; x++)
                {
                    if (pixels[(y * source.Width) + x].A > 0)
                    {
                        visible++;
                    }
                }

                // The minimum of 3 pixels keeps a stray pixel or two above the head from being
                // taken as the head's top.
                if (visible >= 3)
                {
                    rows[source] = y;
                    return y;
                }
            }
        }
        catch (Exception exception)
        {
            this.services.Monitor.Log(
                "COS employee hat source scan failed: " + exception.GetType().Name + ": " + exception.Message,
                LogLevel.Trace);
        }

        rows[source] = -1;
        return -1;
    }

    /// <summary>
    /// Maps a facing direction to a hat frame: facing down (2) and any other value use frame 0,
    /// right or left use frame 1, and up uses frame 2.
    /// </summary>
    private static int GetEmployeeHatFrame(int facingDirection)
    {
        return facingDirection switch
        {
            0 => 2,
            1 or 3 => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Works out the direction from the sprite-sheet row being shown rather than FacingDirection,
    /// so the hat matches the frame actually drawn. Example: SourceRect.Y 64 with SpriteHeight 32
    /// is row 2, which maps to facing 0 (up). FacingDirection is used only when the sprite height
    /// is not positive.
    /// </summary>
    private static int GetEmployeeSpriteDirection(NPC npc)
    {
        if (npc.Sprite?.SpriteHeight is > 0)
        {
            int row = Math.Max(0, npc.Sprite.SourceRect.Y / npc.Sprite.SpriteHeight) % 4;
            return row switch
            {
                0 => 2,
                1 => 1,
                2 => 0,
                3 => 3,
                _ => npc.FacingDirection
            };
        }

        return npc.FacingDirection;
    }
}
