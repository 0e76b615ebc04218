/*
 * Handles what happens between a player and a mirrored customer NPC on its way into a store:
 * redirecting it from the farm to the player's own branch, gifts and opening-poster invitations
 * passed through to the real NPC it mirrors, an invitation marker drawn above invited NPCs, and
 * the walk-in and order steps of store entry. A redirect is applied on the host, and a farmhand
 * sends a request message to the master player instead. Store entry runs UpdateWalkingToStoreDoor,
 * then EnterStoreFromExteriorDoor, which saves the exterior return path and warps the NPC inside,
 * then FinishStoreEntry, which calls EnsureCustomerOrderForStoreEntry. The methods share
 * runtimeCustomers, the activePathLocations and activePathTargets maps keyed by path key,
 * returnSourceRoutePlans, and a cached bubble texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    /// <summary>
    /// Lets a player send a customer that is still walking across the Farm to a different store.
    /// This only works before the customer has a cart, a visited store or an assigned order, and
    /// never when progression is shared. On the host the redirect is applied at once. A farmhand
    /// only sends a request, so true there means the message was sent, not that the customer was
    /// redirected.
    /// </summary>
    private bool TryRequestCustomerRedirect(
        MirrorCustomerState state,
        NPC runtimeNpc,
        Farmer who)
    {
        if (services.ProgressScopes.UsesSharedProgression
            || state.Cart.Count > 0
            || state.VisitedStoreLocationNames.Count > 0
            || !string.IsNullOrWhiteSpace(state.OrderAssignedLocationName)
            || state.Phase != MirrorCustomerPhase.WalkingToStoreDoor
            || runtimeNpc.currentLocation is not Farm)
        {
            return false;
        }

        if (Context.IsMainPlayer)
        {
            return TryApplyCustomerRedirect(state.Id, who.UniqueMultiplayerID);
        }

        // The message is tagged with this mod's own ID and addressed only to the master player, so
        // only the host acts on it.
        services.Helper.Multiplayer.SendMessage(
            new CustomerRedirectRequest { CustomerId = state.Id },
            CustomerRedirectRequestMessageType,
            new[] { services.Manifest.UniqueID },
            new[] { Game1.MasterPlayer.UniqueMultiplayerID });
        return true;
    }

    /// <summary>
    /// Host-side redirect: finds the customer by ID (ignoring case) in the save data and checks
    /// every guard again, then points it at one of the requester's own open branches. The requester
    /// must be on the same Farm instance and within a tile distance of 2. For example, a player at
    /// (10,5) and an NPC at (11,6) give 1+1=2 and pass, while an NPC at (12,6) gives 3 and fails.
    /// </summary>
    private bool TryApplyCustomerRedirect(string customerId, long requestingPlayerId)
    {
        if (!Context.IsMainPlayer || services.ProgressScopes.UsesSharedProgression)
        {
            return false;
        }

        Farmer? requestingPlayer = Game1.GetPlayer(requestingPlayerId, true);
        if (requestingPlayer == null)
        {
            return false;
        }

        MirrorCustomerState? state = services.Save.Current.MirrorCustomers
            .FirstOrDefault(candidate => candidate.Id.Equals(customerId, StringComparison.OrdinalIgnoreCase));
        if (state == null
            || state.Cart.Count > 0
            || state.VisitedStoreLocationNames.Count > 0
            || !string.IsNullOrWhiteSpace(state.OrderAssignedLocationName)
            || state.Phase != MirrorCustomerPhase.WalkingToStoreDoor
            || !runtimeCustomers.TryGetValue(state.Id, out NPC? runtimeNpc)
            || runtimeNpc.currentLocation is not Farm farm
            || !ReferenceEquals(requestingPlayer.currentLocation, farm)
            || Math.Abs(requestingPlayer.TilePoint.X - runtimeNpc.TilePoint.X)
                + Math.Abs(requestingPlayer.TilePoint.Y - runtimeNpc.TilePoint.Y) > 2)
        {
            return false;
        }

        // Candidate stores are open, spawnable, not on a staff break and owned by the requester.
        // They are sorted by branch number, with stores that have no branch record placed last
        // through int.MaxValue, then by name. This makes the rotation index below pick a stable
        // position.
        List<OpenStoreState> openStores = GetSpawnableOpenStores()
            .Where(store => !IsStorePausedForStaffBreak(store))
            .Where(store => services.ProgressScopes.GetBranchOwnerPlayerId(store.LocationName, requestingPlayer) == requestingPlayerId)
            .OrderBy(store => services.Save.Current.StoreBranches
                .FirstOrDefault(branch => branch.LocationName.Equals(store.LocationName, StringComparison.OrdinalIgnoreCase))
                ?.BranchNumber ?? int.MaxValue)
            .ThenBy(store => store.LocationName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (openStores.Count == 0)
        {
            return false;
        }

        CustomerBranchRotationState? rotation = services.Save.Current.CustomerBranchRotations
            .FirstOrDefault(candidate => candidate.OwnerPlayerId == requestingPlayerId);
        // The rotation index is only read here. Masking with int.MaxValue clears the sign bit, so
        // even a negative stored value gives a valid index. For example, index 5 with 3 stores
        // picks position 2, and a player with no rotation record starts at 0.
        OpenStoreState selectedStore = openStores[((rotation?.NextBranchIndex ?? 0) & int.MaxValue) % openStores.Count];
        GameLocation? storeLocation = Game1.getLocationFromName(selectedStore.LocationName);
        if (storeLocation == null
            || !TryGetStoreRouteAnchor(selectedStore.LocationName, out StoreRouteAnchor routeAnchor))
        {
            return false;
        }

        Point doorTile = GetInteriorDoorTile(storeLocation, runtimeNpc, routeAnchor.ExteriorLocation.NameOrUniqueName);
        Point registerTile = GetRegisterTile(selectedStore.LocationName);
        // Point.Zero means a tile lookup found nothing. Any missing tile aborts before the state
        // is written, so a failed redirect leaves the customer as it was.
        if (doorTile == Point.Zero
            || registerTile == Point.Zero
            || routeAnchor.StoreExteriorDoor == Point.Zero)
        {
            return false;
        }

        // All route targets are switched to the new store together. The old path and stall
        // tracking are then cleared and the current position is recorded, so the next update plans
        // from here toward the new store.
        state.LocationName = selectedStore.LocationName;
        state.TargetOwnerPlayerId = requestingPlayerId;
        state.DoorTile = doorTile;
        state.RegisterTile = registerTile;
        state.StoreExteriorLocationName = routeAnchor.ExteriorLocation.NameOrUniqueName;
        state.StoreExteriorDoorTile = routeAnchor.StoreExteriorDoor;
        state.FarmEntryTile = routeAnchor.FarmEntry;
        state.LastDecisionReason = $"redirected-by-player:{requestingPlayerId}";
        ClearPath(state);
        ResetRouteStall(state);
        TrackCustomerRoutePosition(state, runtimeNpc);
        return true;
    }

    /// <summary>
    /// Handles a player giving the customer the item they hold. An opening poster is handled first,
    /// as an invitation. Otherwise, if the customer mirrors a real NPC, the mirror stops and faces
    /// the player for 2500 ms, and the gift goes through RuntimeNpcGiftProxy using the real NPC. If
    /// there is no real NPC, normal customer dialogue runs instead.
    /// </summary>
    public bool TryHandleRuntimeCustomerGift(NPC runtimeNpc, Farmer who, GameLocation location)
    {
        if (StoreService.IsOpeningPosterItem(who.ActiveObject))
        {
            return TryShowOpeningPosterToRuntimeCustomer(runtimeNpc, who);
        }

        if (!TryResolveRuntimeCustomerState(runtimeNpc, out MirrorCustomerState state))
        {
            return false;
        }

        NPC? realNpc = Game1.getCharacterFromName(state.RealNpcName, true);
        if (realNpc == null)
        {
            return TryHandleRuntimeCustomerDialogue(runtimeNpc, who, location);
        }

        runtimeNpc.Halt();
        runtimeNpc.faceTowardFarmerForPeriod(2500, 4, false, who);
        who.faceGeneralDirection(runtimeNpc.getStandingPosition(), 0, false, false);
        // The extra line only appears when the customer is on the local player's screen. Indoors
        // it joins the customer bubble queue. Outdoors, or when the location is null, it uses the
        // game's overhead text.
        if (runtimeNpc.currentLocation == Game1.currentLocation && Utility.isOnScreen(runtimeNpc.Position, 64))
        {
            string response = GetShoppingText("customer.gift_extra", new { name = state.DisplayName });
            if (runtimeNpc.currentLocation?.IsOutdoors == false)
            {
                QueueCustomerBubble(state, runtimeNpc, response);
            }
            else
            {
                runtimeNpc.showTextAboveHead(response);
            }
        }

        return RunRealNpcGiftInteraction(realNpc, runtimeNpc, who, location);
    }

    /// <summary>
    /// Records the customer's real identity in the holding player's invited list and shows a
    /// confirmation dialogue. The name comes from the real NPC's Name, or from the stored
    /// RealNpcName if no character is found, trimmed; a blank result aborts. It returns true
    /// whether or not the customer was already invited.
    /// </summary>
    public bool TryShowOpeningPosterToRuntimeCustomer(NPC runtimeNpc, Farmer who)
    {
        if (!StoreService.IsOpeningPosterItem(who.ActiveObject))
        {
            return false;
        }

        if (!TryResolveRuntimeCustomerState(runtimeNpc, out MirrorCustomerState state))
        {
            return false;
        }

        runtimeNpc.Halt();
        runtimeNpc.faceTowardFarmerForPeriod(2500, 4, false, who);
        who.faceGeneralDirection(runtimeNpc.getStandingPosition(), 0, false, false);

        NPC? invitedNpc = Game1.getCharacterFromName(state.RealNpcName, true);
        string invitedCustomerName = (invitedNpc?.Name ?? state.RealNpcName).Trim();
        if (string.IsNullOrWhiteSpace(invitedCustomerName))
        {
            return false;
        }

        // The runtime customer NPC may be replaced between invitation and opening, so its display name
        // must not become the authoritative identity. Its real NPC backing identifies the invited person.
        ProgressionState progression = services.ProgressScopes.GetForPlayer(who);
        bool alreadyInvited = progression.InvitedCustomerNpcNames
            .Contains(invitedCustomerName, StringComparer.OrdinalIgnoreCase);
        if (!alreadyInvited)
        {
            progression.InvitedCustomerNpcNames.Add(invitedCustomerName);
            // Rebuilding the list drops blank entries, trims the rest and removes duplicates
            // regardless of case, so earlier entries that differ only by spacing or case merge
            // into one. The save is written only when a new name was added.
            progression.InvitedCustomerNpcNames = progression.InvitedCustomerNpcNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            services.Save.Save();
        }

        Game1.DrawDialogue(new Dialogue(
            runtimeNpc,
            null,
            I18n.Get(
                alreadyInvited ? "opening_poster.already_invited" : "opening_poster.invited",
                new { name = state.DisplayName })));
        return true;
    }

    /// <summary>
    /// Draws an invitation marker above NPCs that the viewing player has invited, but only while
    /// the local player holds an opening poster. Mirror customers, whose names start with COS_NPC_,
    /// are matched through their real NPC name, so both the real NPC and its mirror show the
    /// marker.
    /// </summary>
    public void TryDrawInvitationSeenBubble(NPC npc, SpriteBatch b, float alpha)
    {
        if (!StoreService.IsOpeningPosterItem(Game1.player?.ActiveObject)
            || npc.currentLocation != Game1.currentLocation
            || npc.IsInvisible
            || npc.Sprite?.Texture == null
            || !Utility.isOnScreen(npc.Position, 128))
        {
            return;
        }

        string npcIdentity = npc.Name;
        if (npc.Name.StartsWith("COS_NPC_", StringComparison.OrdinalIgnoreCase)
            && TryResolveRuntimeCustomerState(npc, out MirrorCustomerState state))
        {
            npcIdentity = state.RealNpcName;
        }

        if (string.IsNullOrWhiteSpace(npcIdentity)
            || !services.ProgressScopes.GetForViewer().InvitedCustomerNpcNames.Contains(npcIdentity, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        Texture2D? bubble = GetInvitationSeenBubbleTexture();
        if (bubble == null)
        {
            return;
        }

        // Placement follows the NPC's emote offset at 4x scale. The marker is centred by half the
        // source width minus 8, times 4, and raised by the sprite height plus 3, times 4. For
        // example, a 16x32 sprite gives X +0 and Y −140, before the emote offset is added.
        Point emoteOffset = npc.GetData()?.EmoteOffset ?? Point.Zero;
        Vector2 globalPosition = npc.getLocalPosition(Game1.viewport);
        globalPosition.X += emoteOffset.X + (npc.Sprite.SourceRect.Width / 2f - 8f) * 4f;
        globalPosition.Y += emoteOffset.Y - (npc.Sprite.SpriteHeight + 3) * 4f;
        // If the NPC is already showing an emote, the marker moves up by its own scaled height so
        // the two don't overlap.
        if (npc.IsEmoting)
        {
            globalPosition.Y -= bubble.Height * 4f;
        }

        // Age value 2 lowers the marker by 32 pixels (32×4/4), and female NPCs lower it by 10
        // pixels. Other NPCs keep the base height.
        if (npc.Age == 2)
        {
            globalPosition.Y += (int)(32f * 4f / 4f);
        }
        else if (npc.Gender == Gender.Female)
        {
            globalPosition.Y += 10f;
        }

        // Depth follows the NPC's standing pixel Y over 10000 plus a small bias, so the marker
        // sorts just in front of the NPC, and is clamped to 0–0.999. For example, Y 640 gives
        // 0.0643.
        float layerDepth = Math.Min(
            0.999f,
            Math.Max(0f, (npc.StandingPixel.Y / 10000f) + 0.0003f));

        b.Draw(
            bubble,
            globalPosition,
            bubble.Bounds,
            Color.White * alpha,
            0f,
            Vector2.Zero,
            4f,
            SpriteEffects.None,
            layerDepth);
    }

    /// <summary>
    /// Drops the cached texture and clears the failure flag, so the next draw tries loading the
    /// asset again.
    /// </summary>
    public void InvalidateInvitationBubbleContentCache()
    {
        invitationSeenBubbleTexture = null;
        invitationSeenBubbleLoadFailed = false;
    }

    /// <summary>
    /// Loads the texture lazily. A disposed texture resets the cache first. A failed load sets the
    /// flag, so later frames return null without retrying or logging again until the cache is
    /// invalidated.
    /// </summary>
    private Texture2D? GetInvitationSeenBubbleTexture()
    {
        if (invitationSeenBubbleTexture?.IsDisposed == true)
        {
            InvalidateInvitationBubbleContentCache();
        }
        if (invitationSeenBubbleTexture != null || invitationSeenBubbleLoadFailed)
        {
            return invitationSeenBubbleTexture;
        }

        try
        {
            invitationSeenBubbleTexture = services.Helper.ModContent.Load<Texture2D>(InvitationSeenBubbleAsset);
        }
        catch (Exception ex)
        {
            invitationSeenBubbleLoadFailed = true;
            services.Monitor.Log(
                $"COS invitation-seen bubble failed to load: {ex.GetType().Name}: {ex.Message}",
                StardewModdingAPI.LogLevel.Warn);
        }

        return invitationSeenBubbleTexture;
    }

    /// <summary>
    /// Gift path for callers that already hold the gift object and the game's gift parameters.
    /// Unlike TryHandleRuntimeCustomerGift, it doesn't halt or turn the NPC, shows the extra line
    /// only when showResponse is set, and returns false rather than falling back to dialogue when
    /// the real NPC is missing.
    /// </summary>
    public bool TryReceiveRuntimeCustomerGiftDirect(
        NPC runtimeNpc,
        Object gift,
        Farmer giver,
        bool updateGiftLimitInfo,
        float friendshipChangeMultiplier,
        bool showResponse)
    {
        if (!TryResolveRuntimeCustomerState(runtimeNpc, out MirrorCustomerState state))
        {
            return false;
        }

        NPC? realNpc = Game1.getCharacterFromName(state.RealNpcName, true);
        if (realNpc == null)
        {
            return false;
        }

        if (showResponse && runtimeNpc.currentLocation == Game1.currentLocation && Utility.isOnScreen(runtimeNpc.Position, 64))
        {
            string response = GetShoppingText("customer.gift_extra", new { name = state.DisplayName });
            if (runtimeNpc.currentLocation?.IsOutdoors == false)
            {
                QueueCustomerBubble(state, runtimeNpc, response);
            }
            else
            {
                runtimeNpc.showTextAboveHead(response);
            }
        }

        RuntimeNpcGiftProxy.ReceiveGift(realNpc, runtimeNpc, gift, giver, updateGiftLimitInfo, friendshipChangeMultiplier, showResponse);
        return true;
    }

    private bool RunRealNpcGiftInteraction(NPC realNpc, NPC runtimeNpc, Farmer who, GameLocation location)
    {
        return RuntimeNpcGiftProxy.TryGiveActiveObject(realNpc, runtimeNpc, who, location);
    }

    /// <summary>
    /// Runs each update of the WalkingToStoreDoor phase. If the customer is already inside the
    /// store, entry is finished. A missing exterior counts as a path failure. A customer in another
    /// location takes one routing step toward the exterior, and only route failures are counted. A
    /// customer in the exterior walks toward the door and enters once it arrives.
    /// </summary>
    private void UpdateWalkingToStoreDoor(MirrorCustomerState state, NPC npc)
    {
        if (npc.currentLocation != null && npc.currentLocation.NameOrUniqueName.Equals(state.LocationName, StringComparison.OrdinalIgnoreCase))
        {
            FinishStoreEntry(state, npc);
            return;
        }

        GameLocation? exteriorLocation = GetStoreExteriorLocation(state);
        if (exteriorLocation == null)
        {
            RecordPathFailure(
                state,
                MirrorCustomerPhase.WalkingToStoreDoor,
                "missing-store-exterior location=" + state.StoreExteriorLocationName);
            HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.WalkingToStoreDoor);
            return;
        }

        if (npc.currentLocation != null && npc.currentLocation != exteriorLocation)
        {
            CustomerRouteAttemptResult routeResult = TryRouteTowardLocation(
                state,
                npc,
                exteriorLocation,
                MirrorCustomerPhase.WalkingToStoreDoor);
            if (routeResult == CustomerRouteAttemptResult.Failed)
            {
                RecordPathFailure(
                    state,
                    MirrorCustomerPhase.WalkingToStoreDoor,
                    "route-step-failed from=" + npc.currentLocation.NameOrUniqueName + " to=" + exteriorLocation.NameOrUniqueName);
                HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.WalkingToStoreDoor);
            }

            return;
        }

        string pathKey = GetPathKey(state, MirrorCustomerPhase.WalkingToStoreDoor);
        // The walk target is, in order of preference, the target already set for this path key if
        // that path was set up in this same exterior, then a resolved walk start tile, then the
        // door tile itself. Point.Zero at each step means nothing was found.
        Point armedStart = activePathLocations.TryGetValue(pathKey, out string? armedLocationName)
            && armedLocationName.Equals(exteriorLocation.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
                ? activePathTargets.GetValueOrDefault(pathKey)
                : Point.Zero;
        if (armedStart == Point.Zero)
        {
            armedStart = ResolveStoreExteriorWalkStartTile(state, npc);
        }
        if (armedStart == Point.Zero)
        {
            armedStart = state.StoreExteriorDoorTile;
        }

        // A finished path to the store door or to the armed target, or standing next to the door,
        // means the customer arrived; do not restart a path from the same endpoint.
        bool arrivedAtStoreDoor = HasCompletedPathToTile(npc, state.StoreExteriorDoorTile)
            || HasCompletedPathToTile(npc, armedStart)
            || Distance(npc.TilePoint, state.StoreExteriorDoorTile) <= 1;

        if (arrivedAtStoreDoor)
        {
            EnterStoreFromExteriorDoor(state, npc);
            return;
        }

        // A path failure is counted only when no path could be set up. A path that is still in
        // progress simply continues on the next update.
        if (!EnsurePath(state, npc, armedStart, MirrorCustomerPhase.WalkingToStoreDoor))
        {
            HandleRepeatedPathFailure(state, npc, MirrorCustomerPhase.WalkingToStoreDoor);
        }
    }

    /// <summary>
    /// Moves the customer from the exterior door into the store. The store falls back to
    /// Game1.currentLocation if the name lookup fails. The return route is captured before
    /// ClearPath, so it reads the exterior path as it stood when the customer arrived.
    /// </summary>
    private void EnterStoreFromExteriorDoor(MirrorCustomerState state, NPC npc)
    {
        GameLocation? storeLocation = Game1.getLocationFromName(state.LocationName) ?? Game1.currentLocation;
        if (storeLocation == null)
        {
            return;
        }

        CaptureStoreExteriorReturnRoutePlan(state, npc);
        ClearPath(state);
        RepairCustomerDoorTarget(state, npc);
        // The stored DoorTile is used only if it is a safe placement, not on the map edge, and a
        // tile the NPC can start moving from. Otherwise a fresh interior door tile is looked up.
        // If that is also Point.Zero, a warning is logged and the phase stays unchanged.
        Point entryTile = state.DoorTile != Point.Zero
            && IsSafePlacementTile(storeLocation, state.DoorTile, npc)
            && !IsMapEdgeTile(storeLocation, state.DoorTile)
            && CanStartMovingFromTile(storeLocation, state.DoorTile, npc)
                ? state.DoorTile
                : GetInteriorDoorTile(storeLocation, npc, state.StoreExteriorLocationName);
        if (entryTile == Point.Zero)
        {
            services.Monitor.Log(
                $"COS customer enter store blocked: store={storeLocation.NameOrUniqueName}, door={state.DoorTile}, nearby={DescribeNearbyWalkable(storeLocation, state.DoorTile, npc)}",
                StardewModdingAPI.LogLevel.Warn);
            return;
        }

        Game1.warpCharacter(npc, storeLocation, entryTile.ToVector2());
        EnsureCharacterRegistered(npc, storeLocation);
        TrackCustomerRoutePosition(state, npc);
        FinishStoreEntry(state, npc);
    }

    // The exterior route is discarded once the customer warps into the store. Keep its tile
    // trajectory, from the return release tile to the store approach, in the customer's return plan.
    private void CaptureStoreExteriorReturnRoutePlan(MirrorCustomerState state, NPC npc)
    {
        // Capture is skipped unless several conditions all hold. The customer must stand still
        // with no controller. It must be in the location of its return release tile, and that
        // release must not be a store exit. A source plan must already exist, and recorded path
        // nodes must be present.
        if (state.Phase != MirrorCustomerPhase.WalkingToStoreDoor
            || npc.currentLocation == null
            || npc.controller != null
            || npc.temporaryController != null
            || npc.isMoving()
            || state.ReturnReleaseIsStoreExit
            || state.ReturnReleaseTile == Point.Zero
            || !state.ReturnReleaseLocationName.Equals(
                npc.currentLocation.NameOrUniqueName,
                StringComparison.OrdinalIgnoreCase)
            || !returnSourceRoutePlans.TryGetValue(state.Id, out ReturnSourceRoutePlan? sourcePlan)
            || state.PathNodes.Count == 0)
        {
            return;
        }

        string pathKey = GetPathKey(state, MirrorCustomerPhase.WalkingToStoreDoor);
        // The active path for this phase must have been set up in the current location and must
        // target the customer's current tile, so the recorded nodes describe the walk that just
        // ended here.
        if (!activePathLocations.TryGetValue(pathKey, out string? pathLocationName)
            || !pathLocationName.Equals(
                npc.currentLocation.NameOrUniqueName,
                StringComparison.OrdinalIgnoreCase)
            || !activePathTargets.TryGetValue(pathKey, out Point pathTarget)
            || pathTarget != npc.TilePoint)
        {
            return;
        }

        // Collapse repeated tiles from the recorded path nodes.
        List<Point> rawPath = new();
        foreach (Point tile in state.PathNodes)
        {
            if (rawPath.Count == 0 || rawPath[^1] != tile)
            {
                rawPath.Add(tile);
            }
        }

        // Start the saved path at the return release tile.
        int planReleaseIndex = rawPath.FindIndex(tile => tile == state.ReturnReleaseTile);
        // If the release tile appears later in the path, the path is cut to start there. If it is
        // missing, it is added at the front only when it lies within distance 1 of the first node;
        // otherwise the capture is abandoned. An index of 0 needs no change.
        if (planReleaseIndex > 0)
        {
            rawPath = rawPath.Skip(planReleaseIndex).ToList();
        }
        else if (planReleaseIndex < 0)
        {
            if (rawPath.Count == 0 || Distance(state.ReturnReleaseTile, rawPath[0]) > 1)
            {
                return;
            }

            rawPath.Insert(0, state.ReturnReleaseTile);
        }

        // The path must end at the customer's tile. An end one step away gets the tile appended,
        // and a larger gap abandons the capture.
        if (rawPath[^1] != npc.TilePoint)
        {
            if (Distance(rawPath[^1], npc.TilePoint) > 1)
            {
                return;
            }

            rawPath.Add(npc.TilePoint);
        }

        // Reject a path that leaves the map or skips a tile.
        for (int index = 0; index < rawPath.Count; index++)
        {
            if (!npc.currentLocation.isTileOnMap(rawPath[index].ToVector2())
                || (index > 0 && Distance(rawPath[index - 1], rawPath[index]) > 1))
            {
                return;
            }
        }

        // Only the exterior fields of the existing plan are replaced, and the rest of the source
        // plan is kept. The location's route topology fingerprint is stored with the nodes. The
        // logged count is the number of steps, one less than the number of tiles.
        returnSourceRoutePlans[state.Id] = sourcePlan with
        {
            ExteriorLocationName = npc.currentLocation.NameOrUniqueName,
            ExteriorReturnTile = state.ReturnReleaseTile,
            ExteriorStoreApproach = npc.TilePoint,
            ExteriorNodes = rawPath,
            ExteriorTopologyFingerprint = services.RuntimeRoutes.GetRouteTopologyFingerprint(npc.currentLocation)
        };
        services.Monitor.Log(
            $"COS customer exterior return path captured: id={state.Id[..Math.Min(8, state.Id.Length)]}, realNpc={state.RealNpcName}, loc={npc.currentLocation.NameOrUniqueName}, return={state.ReturnReleaseTile}, approach={npc.TilePoint}, count={rawPath.Count - 1}",
            StardewModdingAPI.LogLevel.Trace);
    }

    /// <summary>
    /// Finishes entry once the customer is inside the store. It registers the NPC there, clears its
    /// path and stops it destroying objects underfoot. A customer with no order moves to
    /// LeavingStore. If the restaurant flow starts, it takes over. Otherwise the customer wanders
    /// facing down (direction 2), and the entry is published with the need bubble queued.
    /// </summary>
    private void FinishStoreEntry(MirrorCustomerState state, NPC npc)
    {
        if (npc.currentLocation == null)
        {
            return;
        }

        EnsureCharacterRegistered(npc, npc.currentLocation);
        ClearPath(state);
        npc.willDestroyObjectsUnderfoot = false;

        if (!EnsureCustomerOrderForStoreEntry(state))
        {
            // Without an order the customer continues through the normal exit instead of
            // staying in the store without a demand.
            state.Phase = MirrorCustomerPhase.LeavingStore;
            return;
        }

        if (TryBeginRestaurantOrderFlow(state, npc))
        {
            CustomerService.DebugCustomerLifecycleState? restaurantLifecycle = GetDebugCustomerLifecycle(state);
            if (restaurantLifecycle != null)
            {
                restaurantLifecycle.EnteredStore = true;
            }
            services.ShopSimulation.Publish(ShopEventType.CustomerEntered, state);
            services.EmployeeDialogue.OnCustomerEntered(state.LocationName);
            return;
        }

        // Both shown flags are set here because the need text is queued just below, as part of
        // entry.
        state.Phase = MirrorCustomerPhase.Wandering;
        ForceFaceDirection(npc, 2);
        state.IndoorNeedShown = true;
        state.DemandSpeechShown = true;
        CustomerService.DebugCustomerLifecycleState? lifecycle = GetDebugCustomerLifecycle(state);
        if (lifecycle != null)
        {
            lifecycle.EnteredStore = true;
        }
        // Apply entry effects before the customer's entry is published.
        services.Effects.ApplyBeforeCustomerDemandReveal(state);
        services.ShopSimulation.Publish(ShopEventType.CustomerEntered, state);
        QueueCustomerBubble(state, npc, GetNeedText(state));
        services.EmployeeDialogue.OnCustomerEntered(state.LocationName);
    }

    private bool EnsureCustomerOrderForStoreEntry(MirrorCustomerState state)
    {
        // The store is added to the visited list once, ignoring case. That list is also one of the
        // guards that block a later redirect.
        state.VisitedStoreLocationNames ??= new List<string>();
        if (!state.VisitedStoreLocationNames.Contains(state.LocationName, StringComparer.OrdinalIgnoreCase))
        {
            state.VisitedStoreLocationNames.Add(state.LocationName);
        }
        state.TargetOwnerPlayerId = services.ProgressScopes.GetBranchOwnerPlayerId(state.LocationName);

        // The behaviour is resolved for this store, and its ID and a CloneBehavior snapshot are
        // stored on the customer.
        CustomerBehaviorDef behavior = ResolveCustomerBehavior(state.LocationName);
        state.BehaviorId = behavior.Id;
        state.BehaviorSnapshot = CloneBehavior(behavior);
        // Replace the demand when the customer is flagged to refresh it at the next store.
        if (state.RefreshOrderAtNextStore)
        {
            state.Order = new CustomerOrderState();
            state.RefreshOrderAtNextStore = false;
            state.CompletedPurchaseItems.Clear();
            services.Reviews.ForgetCustomerPreview(state.Id);
            state.ReviewVisit = new CustomerReviewVisitState();
            state.EmployeeCheckoutTipAmount = -1;
        }
        // A current order with an active line is kept as it is. A refresh requested for the next
        // store resets the order, purchases, review visit and tip first.
        if (state.Order?.Lines?.Count > 0 && services.ShopProfiles.GetActiveLine(state.Order) != null)
        {
            // Keep an outstanding order that still has an active line.
            return true;
        }

        CustomerOrderState? order = services.ShopProfiles.CreateCustomerOrder(state.LocationName, random, "InStore");
        CustomerNeedState? need = services.ShopProfiles.CreateNeedProjection(order);
        // Both the order and its need projection are required. On failure only the visited list,
        // owner and behaviour fields have changed, and returning false makes FinishStoreEntry send
        // the customer to LeavingStore.
        if (order == null || need == null)
        {
            services.Monitor.Log(
                "COS customer store entry has no compatible customer pool order: customer=" + state.Id
                + ", store=" + state.LocationName,
                StardewModdingAPI.LogLevel.Trace);
            return false;
        }

        state.Order = order;
        state.OrderAssignedLocationName = state.LocationName;
        state.Need = need;
        state.ProjectedOrderLineIndex = order.ActiveLineIndex;
        state.DemandProfileId = need.DemandProfileId;
        state.DemandGroupId = need.DemandGroupId;
        state.MaxPurchaseCount = need.MaxPurchaseCount;
        state.CurrentDemandPurchaseCount = 0;
        // The visit purchase limit follows the ordered quantities.
        state.VisitPurchaseLimit = System.Math.Clamp(order.Lines.Sum(line => System.Math.Max(1, line.TargetQuantity)), 1, 100);
        state.DemandActive = true;
        state.DemandSpeechShown = false;
        state.IndoorNeedShown = false;
        string activeProductForm = services.ShopProfiles.GetActiveLine(order)?.ProductForm ?? "";
        // The shop simulation intent carries the need and the active line's product form, or an
        // empty string if there is no active line.
        services.ShopSimulation.InitializeCustomer(state, services.ShopSimulation.CreateIntent(need, "shop-order", activeProductForm));
        // A limited, preorder or hot-sale item in the promotion window steers the new customer to it.
        services.Promotions.ApplyCustomerPriority(state);
        services.Contracts.RecordCustomerAccepted();
        return true;
    }
}
