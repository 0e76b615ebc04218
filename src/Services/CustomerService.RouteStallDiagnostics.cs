/*
 * Detects customer NPCs whose routes have stopped making progress and recovers them, and also
 * keeps per-tick route bookkeeping, outdoor speech bubbles and diagnostic descriptions.
 * CheckRouteStall samples the NPC's pixel position on each call into state.RouteMemory. After
 * MaxRouteStallTicks calls without movement it logs a full diagnostic, then tries recoveries in a
 * fixed order, ending with clearing the path and the retry bookkeeping. ResetRouteStall stores
 * int.MinValue as the position, which the next sample reads as "no previous sample". The shared
 * dictionaries for path targets, retry ticks, failure counts and reasons are matched against the
 * customer id by key prefix, so all entries of one customer can be found or purged at once.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Called once per update for a customer; a stall means the same pixel position on consecutive
    /// calls, and recovery only starts after MaxRouteStallTicks such calls in a row.
    /// </summary>
    private void CheckRouteStall(MirrorCustomerState state, NPC npc)
    {
        // Outside route phases the sample is cleared, so a later route starts counting from a
        // fresh position.
        if (!IsRoutePhase(state.Phase))
        {
            ResetRouteStall(state);
            return;
        }

        // Wandering, and shelf or register walks whose target tile is Point.Zero, are treated as
        // having no route to watch.
        if (state.Phase == MirrorCustomerPhase.Wandering ||
            state.Phase == MirrorCustomerPhase.WalkingToShelf && state.TargetShelfStandTile == Point.Zero ||
            state.Phase == MirrorCustomerPhase.WalkingToRegister && state.RegisterQueueTile == Point.Zero)
        {
            ResetRouteStall(state);
            return;
        }

        // In single player with a menu open, counting pauses without a reset, so stalled ticks
        // gathered before the menu are kept.
        if (Game1.activeClickableMenu != null && !Game1.IsMultiplayer)
        {
            return;
        }

        string pathKey = GetPathKey(state, state.Phase);
        // Standing still after finishing the recorded path, in the same location the path was made
        // for, is arrival rather than a stall.
        if (npc.currentLocation != null &&
            activePathTargets.TryGetValue(pathKey, out Point activePathTarget) &&
            activePathLocations.TryGetValue(pathKey, out string activePathLocation) &&
            activePathLocation.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase) &&
            HasCompletedPathToTile(npc, activePathTarget))
        {
            ResetRouteStall(state);
            return;
        }

        int currentX = (int)npc.Position.X;
        int currentY = (int)npc.Position.Y;
        // int.MinValue marks a missing sample; the first call only records the position and cannot
        // count as stalled.
        if (state.RouteMemory.LastRoutePixelX == int.MinValue)
        {
            state.RouteMemory.LastRoutePixelX = currentX;
            state.RouteMemory.LastRoutePixelY = currentY;
            return;
        }

        // Manhattan distance in pixels, e.g. from (640,320) to (641,322) gives 1 + 2 = 3, and any
        // non-zero value clears both counters.
        int distanceMoved = Math.Abs(currentX - state.RouteMemory.LastRoutePixelX) + Math.Abs(currentY - state.RouteMemory.LastRoutePixelY);
        state.RouteMemory.LastRoutePixelX = currentX;
        state.RouteMemory.LastRoutePixelY = currentY;

        if (distanceMoved > 0)
        {
            state.RouteMemory.RouteStallTicks = 0;
            state.PathBlockedTicks = 0;
            return;
        }

        // PathBlockedTicks mirrors the stall counter so it can be read from the state.
        state.RouteMemory.RouteStallTicks++;
        state.PathBlockedTicks = state.RouteMemory.RouteStallTicks;
        if (state.RouteMemory.RouteStallTicks < MaxRouteStallTicks)
        {
            return;
        }

        // Recoveries are not cleared by ResetRouteStall, so the count grows over the customer's
        // life: the first two recoveries log at Info, the third and later at Warn.
        state.RouteMemory.RouteStallRecoveries++;
        LogLevel logLevel = state.RouteMemory.RouteStallRecoveries >= 3
            ? LogLevel.Warn
            : LogLevel.Info;
        // Uses the vanilla controller's remaining stack when there is one, otherwise the manual
        // nodes left after PathNodeIndex, clamped so it never goes below zero.
        int pathCount = npc.controller?.pathToEndPoint?.Count ?? Math.Max(0, state.PathNodes.Count - state.PathNodeIndex);
        var stack = npc.controller?.pathToEndPoint;
        string nextTile = stack != null && stack.Count > 0
            ? stack.Peek().ToString()
            : state.PathNodes.Count > state.PathNodeIndex
                ? state.PathNodes[state.PathNodeIndex].ToString()
                : "none";
        Point activeTarget = GetActivePathTarget(state);
        // Collision is only described when the NPC has a location and a target other than
        // Point.Zero.
        string targetCollision = npc.currentLocation != null && activeTarget != Point.Zero
            ? services.RuntimeRoutes.DescribeTileCollision(npc.currentLocation, activeTarget, npc)
            : "n/a";
        this.services.Monitor.Log(
            $"COS route stall recovery: id={state.Id[..Math.Min(8, state.Id.Length)]}, " +
            $"realNpc={state.RealNpcName}, display={state.DisplayName}, runtime={npc.Name}, " +
            $"phase={state.Phase}, recoveries={state.RouteMemory.RouteStallRecoveries}, stalledTicks={state.RouteMemory.RouteStallTicks}, " +
            $"time={Game1.timeOfDay}, loc={npc.currentLocation?.NameOrUniqueName}@{npc.TilePoint}, pixel={npc.Position}, " +
            $"target={activeTarget}, targetCollision={targetCollision}, pathCount={pathCount}, next={nextTile}, " +
            $"controller={(npc.controller == null ? "none" : "active")}, tempController={(npc.temporaryController == null ? "none" : "active")}, " +
            $"moving={npc.isMoving()}, routeIntent={state.RouteIntent}, " +
            $"activeReason={activePathReasons.GetValueOrDefault(GetPathKey(state, state.Phase), "-")}, lastFailure={state.LastRouteFailureReason}, " +
            $"block={DescribeActiveMovementBlock(state, npc)}",
            logLevel);

        // Without a controller nothing can be nudged, so the phase's path is cleared and retried
        // after a transient delay while the customer is kept.
        if (npc.controller == null)
        {
            MirrorCustomerPhase transientPhase = state.Phase;
            ClearPathForPhase(state, transientPhase, false);
            nextPathRetryTicks[GetPathKey(state, transientPhase)] = this.services.WorldSimulationClock.Tick + GetTransientPathRetryTicks(state, transientPhase);
            state.LastRouteFailureReason = $"route-stall-no-controller-retry phase={transientPhase}";
            ResetRouteStall(state);
            this.services.Monitor.Log(
                $"COS route stall retained customer for retry: id={state.Id[..Math.Min(8, state.Id.Length)]}, " +
                $"realNpc={state.RealNpcName}, phase={transientPhase}, cartRows={state.Cart.Count}",
                LogLevel.Trace);
            return;
        }

        // From here each recovery that succeeds resets the stall sample and ends the call, so
        // later steps run only when earlier ones fail.
        if (TryRecoverStalledMisalignedIndoorRouteStart(state, npc))
        {
            ResetRouteStall(state);
            return;
        }

        if (TryDropStalledCurrentControllerTile(npc))
        {
            ResetRouteStall(state);
            this.services.Monitor.Log(
                $"COS dropped stalled current-tile path node: phase={state.Phase}, loc={npc.currentLocation?.NameOrUniqueName}, tile={npc.TilePoint}, target={GetActivePathTarget(state)}",
                LogLevel.Trace);
            return;
        }

        // A customer stuck at the exterior door it was walking to has in effect arrived, so it is
        // moved inside instead of re-routed.
        if (state.Phase == MirrorCustomerPhase.WalkingToStoreDoor &&
            HasCompletedPathToTile(npc, state.StoreExteriorDoorTile))
        {
            EnterStoreFromExteriorDoor(state, npc);
            return;
        }

        if (state.Phase == MirrorCustomerPhase.LeavingStore)
        {
            Point leavingTarget = ResolveLeavingStoreTarget(state, npc, out bool forcedTarget);
            // Likewise a leaving customer already at its exit target is sent on to the farm.
            if (leavingTarget != Point.Zero && HasCompletedPathToTile(npc, leavingTarget))
            {
                ExitStoreToFarm(state, npc);
                return;
            }
        }

        // Within one tile of the real NPC's tile counts as home, and the customer is removed and
        // the real NPC restored.
        if (state.Phase == MirrorCustomerPhase.ReturningToRealNpc && Distance(npc.TilePoint, state.RealNpcTile) <= 1)
        {
            RemoveCustomerAndRestore(state, npc);
            return;
        }

        // An active return-anchor plan is kept: controllers are dropped and the plan is marked
        // ready 3 ticks later instead of discarding it.
        if (IsReturnAnchorPlanActive(state, npc))
        {
            npc.controller = null;
            npc.temporaryController = null;
            npc.forceUpdateTimer = 0;
            npc.willDestroyObjectsUnderfoot = false;
            returnRoutePlanReadyTicks[state.Id] = this.services.WorldSimulationClock.Tick + 3;
            ResetRouteStall(state);
            LogReturnRoutePlan(state, npc, "stall-preserved-plan");
            return;
        }

        // The phase is read before ClearPath so the final retry is keyed to the phase that
        // stalled.
        MirrorCustomerPhase phase = state.Phase;
        ClearPath(state, false);
        // Keys are copied with ToArray because removing from a dictionary while enumerating its
        // Keys throws.
        foreach (string key in nextPathRetryTicks.Keys.Where(key => key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            nextPathRetryTicks.Remove(key);
        }

        foreach (string key in pathFailureCounts.Keys.Where(key => key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            pathFailureCounts.Remove(key);
        }

        // After clearing every retry and failure entry of this customer, only the current phase
        // gets a new retry time.
        nextPathRetryTicks[GetPathKey(state, phase)] = this.services.WorldSimulationClock.Tick + GetTransientPathRetryTicks(state, phase);
    }

    /// <summary>
    /// Only route phases driven by a vanilla controller are checked, and only a static-block result
    /// drops the route.
    /// </summary>
    private void ValidateActiveCustomerRoute(MirrorCustomerState state, NPC npc)
    {
        if (!IsRoutePhase(state.Phase) || npc.controller == null)
        {
            return;
        }

        ActiveRouteValidationResult result = services.RuntimeRoutes.ValidateActiveController(npc, out Point blockedTile);
        if (result != ActiveRouteValidationResult.InvalidatedForStaticBlock)
        {
            return;
        }

        MirrorCustomerPhase phase = state.Phase;
        Point target = GetActivePathTarget(state);
        string pathKey = GetPathKey(state, phase);
        ClearPathForPhase(state, phase, false);
        // The retry is set for the next tick, since a static obstacle calls for a new path rather
        // than waiting.
        nextPathRetryTicks[pathKey] = services.WorldSimulationClock.Tick + 1;
        // The same reason text goes to the per-path reason map and to the customer's last failure
        // reason, which the stall log prints.
        activePathReasons[pathKey] =
            $"live-static-obstacle blocked={blockedTile} target={target}";
        state.LastRouteFailureReason = $"live-static-obstacle blocked={blockedTile} target={target}";
        ResetRouteStall(state);
        services.Monitor.Log(
            $"COS customer route invalidated by static obstacle: id={state.Id[..Math.Min(8, state.Id.Length)]}, " +
            $"phase={phase}, loc={npc.currentLocation?.NameOrUniqueName}, tile={npc.TilePoint}, " +
            $"blocked={blockedTile}, target={target}",
            LogLevel.Trace);
    }

    /// <summary>
    /// EnteringStore and Leaving are not route phases here; TrackCustomerRoutePosition admits them
    /// separately.
    /// </summary>
    private bool IsRoutePhase(MirrorCustomerPhase phase)
    {
        return phase is MirrorCustomerPhase.WalkingToStoreDoor
            or MirrorCustomerPhase.Wandering
            or MirrorCustomerPhase.WalkingToShelf
            or MirrorCustomerPhase.WalkingToRegister
            or MirrorCustomerPhase.WalkingToOrderCounter
            or MirrorCustomerPhase.WalkingToPickup
            or MirrorCustomerPhase.LeavingStore
            or MirrorCustomerPhase.WalkingOutFarm
            or MirrorCustomerPhase.ReturningToRealNpc
            or MirrorCustomerPhase.WaitingForPickupPosition;
    }

    /// <summary>
    /// Records location, tile and tick for route phases plus EnteringStore and Leaving, and
    /// reconfigures the runtime NPC on every recorded update.
    /// </summary>
    private void TrackCustomerRoutePosition(MirrorCustomerState state, NPC npc)
    {
        if (npc.currentLocation == null)
        {
            return;
        }

        if (!IsRoutePhase(state.Phase) &&
            state.Phase != MirrorCustomerPhase.EnteringStore &&
            state.Phase != MirrorCustomerPhase.Leaving)
        {
            return;
        }

        state.RouteLocationName = npc.currentLocation.NameOrUniqueName;
        state.RouteTile = npc.TilePoint;
        state.RouteUpdatedTick = services.WorldSimulationClock.Tick;
        services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
    }

    private void TrackCustomerRoutePositionIfChanged(MirrorCustomerState state, NPC npc)
    {
        if (npc.currentLocation == null)
        {
            return;
        }

        // A negative RouteUpdatedTick means nothing was recorded yet and forces tracking;
        // otherwise it runs only when tile or location changed.
        if (state.RouteUpdatedTick >= 0 &&
            state.RouteTile == npc.TilePoint &&
            state.RouteLocationName.Equals(npc.currentLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        TrackCustomerRoutePosition(state, npc);
    }

    /// <summary>
    /// Shown at most once per in-game day, and only while walking to the store door in the player's
    /// current outdoor location and on screen within a 64-pixel margin.
    /// </summary>
    private void TryShowOutdoorCustomerGreeting(MirrorCustomerState state, NPC npc)
    {
        if (state.OutdoorGreetingShownDay == Game1.Date.TotalDays)
        {
            return;
        }

        if (npc.currentLocation == null || npc.currentLocation != Game1.currentLocation || !npc.currentLocation.IsOutdoors)
        {
            return;
        }

        if (state.Phase != MirrorCustomerPhase.WalkingToStoreDoor)
        {
            return;
        }

        if (!Utility.isOnScreen(npc.Position, 64))
        {
            return;
        }

        // The day is stamped before the text is shown, so a second call in the same day returns at
        // the first check.
        state.OutdoorGreetingShownDay = Game1.Date.TotalDays;
        npc.showTextAboveHead(GetOutdoorGoingToStoreText(state));
    }

    private void TryShowOutdoorCustomerAmbientBubble(MirrorCustomerState state, NPC npc)
    {
        if (npc.currentLocation == null ||
            npc.currentLocation != Game1.currentLocation ||
            !npc.currentLocation.IsOutdoors ||
            Game1.dialogueUp ||
            Game1.activeClickableMenu != null ||
            !Utility.isOnScreen(npc.Position, 96))
        {
            // Leaving view drops the bubble state, so on return the first bubble waits another 300
            // ticks.
            outdoorBubbleStates.Remove(state.Id);
            return;
        }

        // The first sighting only schedules a bubble 300 ticks ahead and shows nothing yet.
        if (!outdoorBubbleStates.TryGetValue(state.Id, out OutdoorBubbleState bubbleState))
        {
            outdoorBubbleStates[state.Id] = new OutdoorBubbleState(
                services.WorldSimulationClock.Tick + 300);
            return;
        }

        if (services.WorldSimulationClock.Tick < bubbleState.NextBubbleTick)
        {
            return;
        }

        bubbleState.NextBubbleTick = services.WorldSimulationClock.Tick + 300;
        bool returningToFarm = state.Phase is MirrorCustomerPhase.WalkingOutFarm
            or MirrorCustomerPhase.ReturningToRealNpc;
        // Return and outbound phrases are separate pools, so the used indexes are cleared when the
        // pool changes to avoid carrying indexes across.
        if (returningToFarm)
        {
            if (!bubbleState.IsReturnPool)
            {
                bubbleState.UsedPhraseIndexes.Clear();
                bubbleState.IsReturnPool = true;
            }

            // A completed purchase or a non-empty cart counts as satisfied.
            bool boughtSomething = state.CompletedPurchaseItems.Count > 0 || state.Cart.Count > 0;
            string returnState = boughtSomething ? "satisfied" : "unsatisfied";
            // Each return state has 12 phrases, indexed 0 to 11.
            int textIndex = GetNextBubblePhraseIndex(bubbleState, 12);
            npc.showTextAboveHead(
                I18n.Get(
                    $"customer.bubble.return.{returnState}.{textIndex}",
                    new { playerName = Game1.player.displayName, customerName = state.DisplayName }));
            return;
        }

        if (bubbleState.IsReturnPool)
        {
            bubbleState.UsedPhraseIndexes.Clear();
            bubbleState.IsReturnPool = false;
        }

        int outboundIndex = GetNextBubblePhraseIndex(bubbleState, OutdoorCustomerBubbleTextCount);
        npc.showTextAboveHead(
            I18n.Get(
                $"customer.bubble.outbound.{outboundIndex}",
                new
                {
                    playerName = Game1.player.displayName,
                    customerName = state.DisplayName,
                    itemName = GetNeedText(state),
                }));
    }

    /// <summary>
    /// Picks a random unused index below textCount; once all are used the set is cleared, e.g. with
    /// 3 phrases and {0,2} used it returns 1, and the next call chooses from all three again.
    /// </summary>
    private int GetNextBubblePhraseIndex(OutdoorBubbleState bubbleState, int textCount)
    {
        if (bubbleState.UsedPhraseIndexes.Count >= textCount)
        {
            bubbleState.UsedPhraseIndexes.Clear();
        }

        List<int> candidates = new List<int>();
        for (int i = 0; i < textCount; i++)
        {
            if (!bubbleState.UsedPhraseIndexes.Contains(i))
            {
                candidates.Add(i);
            }
        }

        int selectedIndex = candidates[random.Next(candidates.Count)];
        bubbleState.UsedPhraseIndexes.Add(selectedIndex);
        return selectedIndex;
    }

    /// <summary>
    /// Order-counter phases share the checkout text and pickup and restaurant phases share the
    /// shopping text; phases not listed fall back to the default key.
    /// </summary>
    private string GetRuntimeCustomerDialogueText(MirrorCustomerState state)
    {
        string dialogueKey = state.Phase switch
        {
            MirrorCustomerPhase.WalkingToStoreDoor => "customer.dialogue.going_to_store",
            MirrorCustomerPhase.Wandering or MirrorCustomerPhase.WalkingToShelf or MirrorCustomerPhase.InspectingShelf => "customer.dialogue.shopping",
            MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout => "customer.dialogue.waiting_checkout",
            MirrorCustomerPhase.WalkingToOrderCounter or MirrorCustomerPhase.WaitingToOrder => "customer.dialogue.waiting_checkout",
            MirrorCustomerPhase.WalkingToPickup or MirrorCustomerPhase.WaitingForMeal or MirrorCustomerPhase.RestaurantSettling or MirrorCustomerPhase.RestaurantTasting => "customer.dialogue.shopping",
            MirrorCustomerPhase.Leaving or MirrorCustomerPhase.LeavingStore or MirrorCustomerPhase.WalkingOutFarm or MirrorCustomerPhase.ReturningToRealNpc => "customer.dialogue.leaving",
            _ => "customer.dialogue.default",
        };
        return GetShoppingText(dialogueKey, new
        {
            customerName = state.DisplayName,
            playerName = Game1.player.displayName,
            itemName = GetNeedText(state),
        });
    }

    /// <summary>
    /// Returns the first target whose key starts with the customer id, whatever phase it belongs
    /// to, or Point.Zero when there is none.
    /// </summary>
    private Point GetActivePathTarget(MirrorCustomerState state)
    {
        foreach (var pair in activePathTargets)
        {
            if (pair.Key.StartsWith(state.Id, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }

        return Point.Zero;
    }

    /// <summary>
    /// Turns from the current tile toward the next controller node, builds the bounding box one
    /// step ahead, and reports two collision checks and tile passability for logging.
    /// </summary>
    private string DescribeMovementBlock(NPC npc)
    {
        if (npc.currentLocation == null)
        {
            return "no-location";
        }

        Stack<Point>? path = npc.controller?.pathToEndPoint;
        if (path == null || path.Count <= 0)
        {
            return "no-path";
        }

        Point next = path.Peek();
        int direction = GetFacingTowardTile(npc.TilePoint, next, npc.FacingDirection);
        Rectangle nextPosition = npc.nextPosition(direction);
        bool moveCollision = npc.currentLocation.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc);
        bool pathCollision = npc.currentLocation.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc, true, false, false, false);
        bool tilePassable = npc.currentLocation.isTilePassable(nextPosition, Game1.viewport);
        return $"next={next},dir={direction},pathCount={path.Count}," +
            $"bbox={npc.GetBoundingBox()},nextBox={nextPosition},moveCollision={moveCollision}," +
            $"pathCollision={pathCollision},tilePassable={tilePassable},eventActor={npc.EventActor},name={npc.Name}";
    }

    /// <summary>
    /// True when a character-type block sits in any of the four directions, not only in the
    /// direction of travel.
    /// </summary>
    private bool IsTemporarilyBlockedByCharacter(NPC npc)
    {
        if (npc.currentLocation == null)
        {
            return false;
        }

        for (int direction = 0; direction < 4; direction++)
        {
            Rectangle nextPosition = npc.nextPosition(direction);
            if (IsBlockedByCharacterCollision(npc, nextPosition))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A step blocked by the plain collision check but clear under the second check with extra
    /// arguments counts as a character block; otherwise any farmer or visible other NPC overlapping
    /// the box counts.
    /// </summary>
    private bool IsBlockedByCharacterCollision(NPC npc, Rectangle nextPosition)
    {
        if (npc.currentLocation == null)
        {
            return false;
        }

        bool moveCollision = npc.currentLocation.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc);
        if (!moveCollision)
        {
            return false;
        }

        bool pathCollision = npc.currentLocation.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc, true, false, false, false);
        if (moveCollision && !pathCollision)
        {
            return true;
        }

        foreach (Farmer farmer in npc.currentLocation.farmers)
        {
            Rectangle farmerBounds = farmer.GetBoundingBox();
            if (farmerBounds.Intersects(nextPosition))
            {
                return true;
            }
        }

        foreach (NPC other in npc.currentLocation.characters)
        {
            if (other == npc || other.IsInvisible)
            {
                continue;
            }

            Rectangle otherBounds = other.GetBoundingBox();
            if (otherBounds.Intersects(nextPosition))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lists every blocked direction with its box, joined by "|", or "none".
    /// </summary>
    private string DescribeTransientCharacterBlock(NPC npc)
    {
        if (npc.currentLocation == null)
        {
            return "no-location";
        }

        List<string> blockers = new List<string>();
        for (int direction = 0; direction < 4; direction++)
        {
            Rectangle nextPosition = npc.nextPosition(direction);
            if (!IsBlockedByCharacterCollision(npc, nextPosition))
            {
                continue;
            }

            blockers.Add($"dir={direction},box={nextPosition}");
        }

        return blockers.Count == 0 ? "none" : string.Join("|", blockers);
    }

    /// <summary>
    /// Overload for manual paths, where the next node, direction and count come from the customer
    /// state instead of a controller.
    /// </summary>
    private string DescribeMovementBlock(NPC npc, Point next, int direction, int pathCount)
    {
        if (npc.currentLocation == null)
        {
            return "no-location";
        }

        Rectangle nextPosition = npc.nextPosition(direction);
        bool moveCollision = npc.currentLocation.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc);
        bool pathCollision = npc.currentLocation.isCollidingPosition(nextPosition, Game1.viewport, false, 0, false, npc, true, false, false, false);
        bool tilePassable = npc.currentLocation.isTilePassable(nextPosition, Game1.viewport);
        return $"next={next},dir={direction},pathCount={pathCount}," +
            $"bbox={npc.GetBoundingBox()},nextBox={nextPosition},moveCollision={moveCollision}," +
            $"pathCollision={pathCollision},tilePassable={tilePassable},eventActor={npc.EventActor},name={npc.Name}";
    }

    /// <summary>
    /// Prefers the vanilla controller path; otherwise describes the manual outdoor path at
    /// PathNodeIndex.
    /// </summary>
    private string DescribeActiveMovementBlock(MirrorCustomerState state, NPC npc)
    {
        if (npc == null)
        {
            return "no-npc";
        }

        Stack<Point>? path = npc.controller?.pathToEndPoint;
        if (path != null && path.Count > 0)
        {
            return DescribeMovementBlock(npc);
        }

        if (HasActiveManualOutdoorPath(state, npc, state.Phase))
        {
            Point next = state.PathNodes[state.PathNodeIndex];
            int direction = GetFacingTowardTile(npc.TilePoint, next, npc.FacingDirection);
            return DescribeMovementBlock(npc, next, direction, Math.Max(0, state.PathNodes.Count - state.PathNodeIndex));
        }

        return "no-path";
    }

    private string GetRouteDriverLabel(MirrorCustomerState state, NPC npc)
    {
        if (npc?.controller != null)
        {
            return "VanillaController";
        }

        if (npc != null && HasActiveManualOutdoorPath(state, npc, state.Phase))
        {
            return "ManualOutdoorStepper";
        }

        return "none";
    }

    /// <summary>
    /// Snaps the NPC onto its tile when the bounding-box center is more than 8 pixels (Manhattan)
    /// from the tile center, e.g. tile (10,5) expects (672,352): a center of (680,352) gives 8 and
    /// is left, (690,352) gives 18 and is snapped.
    /// </summary>
    private void NormalizeManualRouteTileAlignment(MirrorCustomerState state, NPC npc)
    {
        if (npc.currentLocation == null)
        {
            return;
        }

        Point tile = npc.TilePoint;
        Point expectedCenter = new Point(tile.X * 64 + 32, tile.Y * 64 + 32);
        Point actualCenter = npc.GetBoundingBox().Center;
        int delta = Math.Abs(expectedCenter.X - actualCenter.X) + Math.Abs(expectedCenter.Y - actualCenter.Y);
        if (delta <= 8)
        {
            return;
        }

        Vector2 oldPosition = npc.Position;
        npc.setTileLocation(tile.ToVector2());
        // The stall sample is moved to the snapped position so the snap itself is not read as
        // progress.
        state.RouteMemory.LastRoutePixelX = (int)npc.Position.X;
        state.RouteMemory.LastRoutePixelY = (int)npc.Position.Y;
        services.Monitor.Log(
            $"COS manual route centered runtime customer: phase={state.Phase}, loc={npc.currentLocation.NameOrUniqueName}, tile={tile}, oldPos={oldPosition}, newPos={npc.Position}, delta={delta}",
            LogLevel.Trace);
    }

    /// <summary>
    /// Counts manual-route blocks in the same stall counter; below 30 ticks it only logs, on the
    /// first tick and every tenth.
    /// </summary>
    private void RecordManualOutdoorBlock(MirrorCustomerState state, NPC npc, Point next, int direction)
    {
        state.RouteMemory.RouteStallTicks++;
        state.PathBlockedTicks = state.RouteMemory.RouteStallTicks;
        string blockDescription = DescribeMovementBlock(npc, next, direction, Math.Max(0, state.PathNodes.Count - state.PathNodeIndex));
        state.LastRouteFailureReason = $"manual-blocked phase={state.Phase} {blockDescription}";

        if (state.RouteMemory.RouteStallTicks < 30)
        {
            if (state.RouteMemory.RouteStallTicks == 1 || state.RouteMemory.RouteStallTicks % 10 == 0)
            {
                services.Monitor.Log(
                    $"COS manual route blocked: phase={state.Phase}, ticks={state.RouteMemory.RouteStallTicks}, loc={npc.currentLocation?.NameOrUniqueName}, tile={npc.TilePoint}, target={GetActivePathTarget(state)}, block={blockDescription}",
                    LogLevel.Trace);
            }

            return;
        }

        // At 30 ticks a path failure is recorded, any pending retry time for the phase is removed,
        // and the path is cleared.
        state.RouteMemory.RouteStallRecoveries++;
        int failures = RecordPathFailure(state, state.Phase, $"manual-route-stall target={GetActivePathTarget(state)} block={blockDescription}");
        nextPathRetryTicks.Remove(GetPathKey(state, state.Phase));
        // Warn once failures reach the policy's maximum, with the maximum treated as at least 1.
        LogLevel logLevel = failures >= Math.Max(1, state.BehaviorSnapshot.PathFailurePolicy.MaxFailures)
            ? LogLevel.Warn
            : LogLevel.Info;
        services.Monitor.Log(
            $"COS manual route stall recovery: phase={state.Phase}, failures={failures}, recoveries={state.RouteMemory.RouteStallRecoveries}, loc={npc.currentLocation?.NameOrUniqueName}, tile={npc.TilePoint}, target={GetActivePathTarget(state)}, block={blockDescription}",
            logLevel);
        ClearPathForPhase(state, state.Phase, false);
    }

    /// <summary>
    /// Clears the sample and tick counter but keeps RouteStallRecoveries, so escalation to Warn
    /// persists across resets.
    /// </summary>
    private void ResetRouteStall(MirrorCustomerState state)
    {
        state.RouteMemory.LastRoutePixelX = int.MinValue;
        state.RouteMemory.LastRoutePixelY = int.MinValue;
        state.RouteMemory.RouteStallTicks = 0;
    }
}
