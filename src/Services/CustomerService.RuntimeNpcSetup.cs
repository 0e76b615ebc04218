/*
 * Keeps a live game NPC object for each mirror customer, places it in the right game location, and
 * finishes debug spawns that were waiting on source-route prewarming. Runtime NPCs are cached in
 * runtimeCustomers by customer state id and are rebuilt or reconfigured so their name, portrait
 * and spritesheet follow the real NPC they mirror. Registration and placement pick a location and
 * tile from the customer's phase, treat Point.Zero as "no tile", and always clear old controllers
 * before adding the NPC to a location. UpdateSourceRoutePrewarm is the per-tick driver: it gates
 * work on a tick cadence, cleans and prewarms the source route cache, and then calls
 * ProcessPendingDebugSpawns. That method handles one queued debug request per call, oldest first,
 * and temporarily swaps the ambient stress session id around the spawn call.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Characters;
using StardewValley.Extensions;
using StardewValley.GameData.Crops;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using xTile.Dimensions;

namespace CommercializationOfStardewValley.Services;

public sealed partial class CustomerService
{
    private const int CustomerSpawnStageWarningMs = 32;
    /// <summary>
    /// Cadence in ticks used by UpdateSourceRoutePrewarm while a deferred request exists; otherwise
    /// the next run is scheduled 45 ticks ahead, so deferred work is revisited three times as
    /// often.
    /// </summary>
    private const int SourceRouteDeferredRetryTicks = 15;
    private readonly ServiceHub services;
    /// <summary>
    /// Read right after SpawnSingleCustomerFromRealNpc in ProcessPendingDebugSpawns to tell a
    /// deferral apart from a real failure; on a deferral the pending request stays queued instead
    /// of being recorded as failed.
    /// </summary>
    private bool lastSpawnDeferredForSourcePrewarm;
    /// <summary>
    /// Ambient stress session id; only values above zero are looked up in debugStressSessions. It
    /// is captured into each queued debug request and swapped in only for the duration of that
    /// request's spawn call.
    /// </summary>
    private int activeDebugStressSessionId;
    /// <summary>
    /// Keyed by MirrorCustomerState.Id; EnsureRuntimeCustomer reuses entries and
    /// TryResolveRuntimeCustomerState re-links an NPC found by name.
    /// </summary>
    private readonly Dictionary<string, StardewValley.NPC> runtimeCustomers = new();
    /// <summary>
    /// Keyed by the real NPC's Name and filled whenever EnsureRuntimeCustomer receives a real NPC.
    /// </summary>
    private readonly Dictionary<string, StardewValley.NPC> realNpcCache = new();
    private readonly Dictionary<int, DebugStressLifecycleSession> debugStressSessions = new();
    /// <summary>
    /// Cleared together with sourceRouteProbeCursors when auto-spawn is paused and no deferred
    /// request is waiting.
    /// </summary>
    private readonly Dictionary<string, SourceRoutePrewarmRequest> sourceRoutePrewarmQueue = new();
    private readonly Dictionary<string, SourceRouteProbeCursor> sourceRouteProbeCursors = new();
    /// <summary>
    /// Keyed by real NPC name, so at most one pending debug spawn exists per NPC;
    /// QueuePendingDebugSpawn ignores a second request.
    /// </summary>
    private readonly Dictionary<string, PendingDebugSpawnRequest> pendingDebugSpawnRequests = new();
    private int nextSourceRoutePrewarmWorkTick;

    /// <summary>Detects remaining demand without allocating all unvisited shelf item keys.</summary>
    private bool HasUnvisitedDemandShelf(MirrorCustomerState state)
    {
        // Any stops at the first shelf in the customer's location (case-insensitive name match)
        // that is not a register and still has a demand batch for this customer.
        return services.Save.Current.Shelves
            .Any(shelf => shelf.LocationName.Equals(state.LocationName, StringComparison.OrdinalIgnoreCase)
                && !IsRegister(shelf)
                && TryFindDemandBatch(state, shelf, out _, out _));
    }

    private void MarkShelfItemVisited(MirrorCustomerState state, ShelfState shelf, string itemId)
    {
        // The key is already upper-cased, so the case-insensitive Contains is what keeps the list
        // free of duplicates.
        string itemVisitKey = GetShelfItemVisitKey(shelf, itemId);
        if (!state.RouteMemory.VisitedShelfItemKeys.Contains(itemVisitKey, StringComparer.OrdinalIgnoreCase))
        {
            state.RouteMemory.VisitedShelfItemKeys.Add(itemVisitKey);
        }
    }

    // Item-level visits are stored per shelf instance, so different planogram layouts remain independent.
    private static string GetShelfItemVisitKey(ShelfState shelf, string itemId)
    {
        // For example, shelf instance "abc" and item "item7" give "ABC:ITEM7".
        return $"{shelf.InstanceId}:{itemId}".ToUpperInvariant();
    }

    private StardewValley.NPC EnsureRuntimeCustomer(MirrorCustomerState state, StardewValley.NPC? realNpc)
    {
        // Caching here lets later ConfigureRuntimeCustomer calls find the real NPC by name without
        // a caller passing it.
        if (realNpc is not null)
        {
            realNpcCache[realNpc.Name] = realNpc;
        }
        // An existing NPC is reused but reconfigured each time, so its name, portrait and sprite
        // follow the current real NPC.
        if (runtimeCustomers.TryGetValue(state.Id, out StardewValley.NPC? existing))
        {
            ConfigureRuntimeCustomer(existing, state, realNpc);
            return existing;
        }
        string internalName = GetRuntimeCustomerInternalName(state);
        // Alex's portrait is used when there is no real NPC or it has no portrait.
        Texture2D portrait = realNpc?.Portrait ?? Game1.content.Load<Texture2D>("Portraits\\Alex");
        // Starts at the farm entry tile, or at the store's exterior door tile when that entry is
        // Point.Zero, multiplied by 64 to get a pixel position; the location defaults to "Farm"
        // when no exterior name is stored, and the NPC starts facing direction 2.
        var npc = new StardewValley.NPC(
            CreateRuntimeCustomerSprite(realNpc),
            (state.FarmEntryTile == Point.Zero
            ? state.StoreExteriorDoorTile
            : state.FarmEntryTile).ToVector2() * 64f,
            string.IsNullOrWhiteSpace(state.StoreExteriorLocationName) ? "Farm" : state.StoreExteriorLocationName,
            2,
            internalName,
            false,
            portrait)
        {
            displayName = state.DisplayName,
            speed = 2,
            SimpleNonVillagerNPC = true,
            AllowDynamicAppearance = false,
            portraitOverridden = true,
            willDestroyObjectsUnderfoot = false
        };
        // Configuration runs for new NPCs too, since it sets EventActor and applies the route
        // settings that the initializer does not.
        ConfigureRuntimeCustomer(npc, state, realNpc);
        // Stored only after configuration, so a cached NPC is always fully set up.
        runtimeCustomers[state.Id] = npc;
        return npc;
    }

    private static string GetRuntimeCustomerInternalName(MirrorCustomerState state)
    {
        // Uses at most the first 12 characters of the id: "0123456789abcdef" becomes
        // "COS_NPC_0123456789ab", and an id shorter than 12 characters is used whole.
        return $"COS_NPC_{state.Id[..Math.Min(12, state.Id.Length)]}";
    }

    private bool TryResolveRuntimeCustomerState(StardewValley.NPC runtimeNpc, out MirrorCustomerState state)
    {
        // Takes the first saved customer whose cached NPC is this exact object, or whose internal
        // name matches the NPC's name ignoring case.
        MirrorCustomerState? resolved = services.Save.Current.MirrorCustomers.FirstOrDefault(customer =>
            (runtimeCustomers.TryGetValue(customer.Id, out StardewValley.NPC? cached)
                && cached == runtimeNpc)
            || runtimeNpc.Name.Equals(
                GetRuntimeCustomerInternalName(customer),
                StringComparison.OrdinalIgnoreCase));
        if (resolved is null)
        {
            // On failure the out value is null and must not be used.
            state = null!;
            return false;
        }
        state = resolved;
        // Re-links the cache so later lookups by state id find this NPC directly.
        runtimeCustomers[state.Id] = runtimeNpc;
        return true;
    }

    private void ConfigureRuntimeCustomer(StardewValley.NPC npc, MirrorCustomerState state, StardewValley.NPC? realNpc)
    {
        // Rewritten on every call so name-based resolution in TryResolveRuntimeCustomerState keeps
        // matching.
        npc.Name = GetRuntimeCustomerInternalName(state);
        npc.displayName = state.DisplayName;
        npc.speed = 2;
        npc.SimpleNonVillagerNPC = true;
        npc.AllowDynamicAppearance = false;
        // When the caller passes no real NPC, the cached one for state.RealNpcName is used, if
        // any.
        realNpc ??= GetRealNpcCached(state.RealNpcName);
        npc.Portrait = realNpc?.Portrait ?? Game1.content.Load<Texture2D>("Portraits\\Alex");
        // Replaces the spritesheet only when its asset or frame size no longer matches; with no
        // real NPC sprite, the current sheet is kept.
        ApplyRuntimeCustomerSprite(npc, realNpc);
        npc.portraitOverridden = true;
        npc.EventActor = true;
        // Route settings are applied last, after name, sprite and flags are final.
        services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
    }

    /// <summary>
    /// Builds a throwaway NPC named COS_NPC_PROBE_ plus the real NPC's name at the given exterior
    /// tile; it is not stored in runtimeCustomers or added to any location here.
    /// </summary>
    private StardewValley.NPC CreateRuntimeCustomerProbe(StardewValley.NPC realNpc, string exteriorLocationName, Point exteriorSpawnTile)
    {
        Texture2D portrait = realNpc.Portrait ?? Game1.content.Load<Texture2D>("Portraits\\Alex");
        var npc = new StardewValley.NPC(
            CreateRuntimeCustomerSprite(realNpc),
            exteriorSpawnTile.ToVector2() * 64f,
            exteriorLocationName,
            2,
            $"COS_NPC_PROBE_{realNpc.Name}",
            false,
            portrait)
        {
            displayName = realNpc.displayName,
            speed = 2,
            SimpleNonVillagerNPC = true,
            AllowDynamicAppearance = false,
            portraitOverridden = true,
            willDestroyObjectsUnderfoot = false,
            EventActor = true
        };
        services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
        return npc;
    }

    private AnimatedSprite CreateRuntimeCustomerSprite(StardewValley.NPC? realNpc)
    {
        string assetName = ResolveRuntimeCustomerSpriteAsset(realNpc);
        Point baseSize = GetRuntimeCustomerBaseSpriteSize(realNpc);
        // The sprite starts on frame 0, the first down-facing frame.
        return new AnimatedSprite(assetName, 0, baseSize.X, baseSize.Y);
    }

    /// <summary>
    /// Refresh a live customer's NPC-specific spritesheet when its asset or frame size no longer matches the real NPC.
    /// </summary>
    private void ApplyRuntimeCustomerSprite(StardewValley.NPC runtimeNpc, StardewValley.NPC? realNpc)
    {
        // Without a real NPC sprite there is nothing to match, so the current sheet stays.
        if (realNpc?.Sprite is null)
        {
            return;
        }
        string assetName = ResolveRuntimeCustomerSpriteAsset(realNpc);
        // Reads the current asset in the same precedence as the candidates: override name, then
        // texture name, then the loaded texture's name.
        string? currentAsset = runtimeNpc.Sprite?.overrideTextureName
            ?? runtimeNpc.Sprite?.textureName.Value
            ?? runtimeNpc.Sprite?.spriteTexture?.Name;
        Point baseSize = GetRuntimeCustomerBaseSpriteSize(realNpc);
        // Rebuilds when there is no sprite, the asset differs ignoring case, or either frame
        // dimension differs; the new sheet keeps the NPC's facing through its standing frame.
        if (runtimeNpc.Sprite is null
            || !assetName.Equals(currentAsset, StringComparison.OrdinalIgnoreCase)
            || runtimeNpc.Sprite.SpriteWidth != baseSize.X
            || runtimeNpc.Sprite.SpriteHeight != baseSize.Y)
        {
            int standingFrame = GetRuntimeCustomerStandingFrame(runtimeNpc.FacingDirection);
            runtimeNpc.Sprite = new AnimatedSprite(assetName, standingFrame, baseSize.X, baseSize.Y);
        }
    }

    /// <summary>
    /// Vanilla civilian/custom spouse sprite sheets, including large CP dimensions, must be mapped explicitly.
    /// </summary>
    private Point GetRuntimeCustomerBaseSpriteSize(StardewValley.NPC? realNpc)
    {
        // Frame size comes from the NPC's data and defaults to 16x32; each side is clamped to at
        // least 1, so (0, 32) becomes (1, 32).
        Point size = realNpc?.GetData()?.Size ?? new Point(16, 32);
        return new Point(Math.Max(1, size.X), Math.Max(1, size.Y));
    }

    private static int GetRuntimeCustomerStandingFrame(int facing)
    {
        // Facing 0 up, 1 right, 2 down, 3 left maps to the first frame of that direction's row of
        // four frames; any other value falls back to frame 0.
        return facing switch
        {
            0 => 8,
            1 => 4,
            2 => 0,
            3 => 12,
            _ => 0,
        };
    }

    /// <summary>
    /// Chooses the same character texture the NPC uses in town when possible. Falls back to Alex only if no NPC-specific
    /// sprite asset can be resolved.
    /// </summary>
    private string ResolveRuntimeCustomerSpriteAsset(StardewValley.NPC? realNpc)
    {
        // Candidates are tried in order and the first asset that exists wins; candidates are
        // produced lazily, so later ones are not built once one matches.
        foreach (string assetName in GetRuntimeCustomerSpriteAssetCandidates(realNpc))
        {
            try
            {
                if (Game1.content.DoesAssetExist<Texture2D>(assetName))
                {
                    return assetName;
                }
            }
            catch
            {
                // Some asset names can throw through content managers; simply try the next candidate.
            }
        }

        // The warning is logged only when a real NPC was given, since a null NPC is expected to
        // end on Alex.
        if (realNpc is not null)
        {
            services.Monitor.Log(
                $"COS customer sprite fallback: realNpc={realNpc.Name}, textureName={realNpc.getTextureName()}, current={realNpc.Sprite?.textureName.Value}, override={realNpc.Sprite?.overrideTextureName}, texture={realNpc.Sprite?.spriteTexture?.Name}",
                LogLevel.Warn);
        }
        // Alex is also the last candidate, so this return is reached only when that check failed
        // or threw as well.
        return "Characters\\Alex";
    }

    private IEnumerable<string> GetRuntimeCustomerSpriteAssetCandidates(StardewValley.NPC? realNpc)
    {
        // Names taken from the live sprite come first, as they reflect what the NPC is drawing
        // right now.
        if (realNpc?.Sprite is not null)
        {
            if (!string.IsNullOrWhiteSpace(realNpc.Sprite.overrideTextureName))
            {
                yield return NormalizeSpriteAssetName(realNpc.Sprite.overrideTextureName!);
            }
            if (!string.IsNullOrWhiteSpace(realNpc.Sprite.textureName.Value))
            {
                yield return NormalizeSpriteAssetName(realNpc.Sprite.textureName.Value);
            }
            if (!string.IsNullOrWhiteSpace(realNpc.Sprite.spriteTexture?.Name))
            {
                yield return NormalizeSpriteAssetName(realNpc.Sprite.spriteTexture!.Name);
            }
        }

        // Name-based guesses follow, and they are not checked against the sprite.
        if (realNpc is not null)
        {
            string textureName = realNpc.getTextureName();
            yield return $"Characters\\{textureName}";
            // Newer spouses/custom NPCs may expose a texture by character id without updating getTextureName().
            yield return $"Characters\\{realNpc.Name}";
        }
        // The last candidate, produced even when realNpc is null.
        yield return "Characters\\Alex";
    }

    private static string NormalizeSpriteAssetName(string assetName)
    {
        // Forward slashes become backslashes and a missing folder is added: "Foo" and
        // "Characters/Foo" both become "Characters\\Foo".
        assetName = assetName.Replace('/', '\\');
        return assetName.StartsWith("Characters\\", StringComparison.OrdinalIgnoreCase)
            ? assetName
            : $"Characters\\{assetName}";
    }

    private void EnsureRuntimeCustomerRegistered(MirrorCustomerState state, StardewValley.NPC npc)
    {
        // Already listed in its current location's characters, so nothing needs repairing.
        if (npc.currentLocation is not null && npc.currentLocation.characters.Contains(npc))
        {
            return;
        }

        // Location comes from the phase, the preferred tile from the phase's anchor, then the
        // nearest walkable tile to it.
        GameLocation location = ResolveRuntimeCustomerLocation(state);
        Point preferred = ResolveRuntimeCustomerTile(state, location, npc);
        Point resolved = FindNearbyWalkable(location, preferred, npc);
        // Point.Zero means no walkable tile was found; the NPC is left where it is and only a
        // warning is logged.
        if (resolved == Point.Zero)
        {
            services.Monitor.Log($"COS runtime customer registration failed: phase={state.Phase}, location={location.NameOrUniqueName}, preferred={preferred}", LogLevel.Warn);
            return;
        }

        // Removing the NPC from every location first keeps it from being listed in two locations
        // at once.
        RemoveRuntimeCustomerFromAllLocations(npc);
        npc.currentLocation = location;
        npc.setTileLocation(resolved.ToVector2());
        npc.willDestroyObjectsUnderfoot = false;
        // Old controllers would follow a path from the previous location, so both are dropped and
        // the stored path is cleared without repicking.
        npc.controller = null;
        npc.temporaryController = null;
        EnsureCharacterRegistered(npc, location);
        ClearPath(state, allowRepicking: false);
        // Only the first 8 characters of the id are logged.
        services.Monitor.Log($"COS runtime customer re-registered: id={state.Id[..Math.Min(8, state.Id.Length)]}, phase={state.Phase}, location={location.NameOrUniqueName}, tile={resolved}", LogLevel.Warn);
    }

    private GameLocation ResolveRuntimeCustomerLocation(MirrorCustomerState state)
    {
        // Route phases prefer the stored route location when it is set and loaded; otherwise they
        // fall through to the switch below.
        if ((state.Phase == MirrorCustomerPhase.WalkingToStoreDoor
                || state.Phase == MirrorCustomerPhase.Spawning
                || state.Phase == MirrorCustomerPhase.Spawning)
            && !string.IsNullOrWhiteSpace(state.RouteLocationName))
        {
            GameLocation? routeLocation = Game1.getLocationFromName(state.RouteLocationName);
            if (routeLocation is not null)
            {
                return routeLocation;
            }
        }
        switch (state.Phase)
        {
            case MirrorCustomerPhase.Wandering:
            case MirrorCustomerPhase.WalkingToShelf:
            case MirrorCustomerPhase.InspectingShelf:
            case MirrorCustomerPhase.WalkingToRegister:
            case MirrorCustomerPhase.WaitingForCheckout:
            case MirrorCustomerPhase.WalkingToOrderCounter:
            case MirrorCustomerPhase.WaitingToOrder:
            case MirrorCustomerPhase.WalkingToPickup:
            case MirrorCustomerPhase.WaitingForMeal:
            case MirrorCustomerPhase.RestaurantSettling:
            case MirrorCustomerPhase.LeavingStore:
            case MirrorCustomerPhase.RestaurantTasting:
                // In-store phases use the store location, falling back to the farm if that name
                // does not resolve.
                return Game1.getLocationFromName(state.LocationName) ?? Game1.getFarm();
            case MirrorCustomerPhase.ReturningToRealNpc:
                // A returning customer follows the real NPC's live location, then its saved
                // location name, then the farm.
                StardewValley.NPC? returnNpc = Game1.getCharacterFromName(state.RealNpcName, true);
                if (returnNpc?.currentLocation is not null)
                {
                    return returnNpc.currentLocation;
                }
                if (!string.IsNullOrWhiteSpace(state.RealNpcLocationName))
                {
                    return Game1.getLocationFromName(state.RealNpcLocationName) ?? Game1.getFarm();
                }
                break;
        }
        // Any other phase, including walking out through the farm, ends up on the farm.
        return Game1.getFarm();
    }

    private Point ResolveRuntimeCustomerTile(MirrorCustomerState state, GameLocation location, StardewValley.NPC npc)
    {
        // An NPC already standing on a valid tile in the target location keeps that tile.
        if (npc.currentLocation == location && location.isTileOnMap(npc.TilePoint.ToVector2()))
        {
            return npc.TilePoint;
        }

        // Route phases use the stored route tile when it is non-zero and on this map.
        if ((state.Phase == MirrorCustomerPhase.WalkingToStoreDoor
                || state.Phase == MirrorCustomerPhase.Spawning
                || state.Phase == MirrorCustomerPhase.Spawning)
            && state.RouteTile != Point.Zero
            && location.isTileOnMap(state.RouteTile.ToVector2()))
        {
            return state.RouteTile;
        }

        // Each phase uses its own anchor and falls back to the store door tile when that anchor is
        // Point.Zero; returning uses the real NPC tile, else the farm entry tile.
        return state.Phase switch
        {
            MirrorCustomerPhase.WalkingToShelf or MirrorCustomerPhase.InspectingShelf => state.ShelfTile == Point.Zero ? state.DoorTile : state.ShelfTile,
            MirrorCustomerPhase.WalkingToRegister or MirrorCustomerPhase.WaitingForCheckout => state.RegisterTile == Point.Zero ? state.DoorTile : state.RegisterTile,
            MirrorCustomerPhase.WalkingToOrderCounter or MirrorCustomerPhase.WaitingToOrder => state.RestaurantOrder.OrderQueueTile == Point.Zero ? state.DoorTile : state.RestaurantOrder.OrderQueueTile,
            MirrorCustomerPhase.WalkingToPickup or MirrorCustomerPhase.WaitingForMeal or MirrorCustomerPhase.RestaurantSettling or MirrorCustomerPhase.RestaurantTasting => state.RestaurantOrder.PickupRouteTile == Point.Zero ? state.DoorTile : state.RestaurantOrder.PickupRouteTile,
            MirrorCustomerPhase.Wandering or MirrorCustomerPhase.LeavingStore => state.DoorTile,
            MirrorCustomerPhase.ReturningToRealNpc => state.RealNpcTile == Point.Zero ? state.FarmEntryTile : state.RealNpcTile,
            MirrorCustomerPhase.WalkingOutFarm => state.FarmEntryTile,
            _ => state.FarmEntryTile,
        };
    }

    private Point PlaceCustomerAtRouteAnchor(StardewValley.NPC npc, MirrorCustomerState state)
    {
        // With no exterior location the result is Point.Zero and the NPC is not touched.
        GameLocation? location = GetStoreExteriorLocation(state);
        if (location is null)
        {
            return Point.Zero;
        }
        // The NPC is removed and its location set before the tile search, so the search runs with
        // the NPC in the exterior location.
        RemoveRuntimeCustomerFromAllLocations(npc);
        npc.currentLocation = location;
        // On the farm the stored spawn tile is used; any other exterior searches near the exterior
        // door for a walkable, unoccupied tile.
        Point tile = location is Farm
            ? GetCustomerSpawnTile(state)
            : FindNearbyWalkableUnoccupiedWithMovement(location, state.StoreExteriorDoorTile, npc);
        // Returning Point.Zero here leaves the NPC removed from all locations and not registered.
        if (tile == Point.Zero)
        {
            return Point.Zero;
        }
        npc.setTileLocation(tile.ToVector2());
        // Faces left (direction 3) at the anchor.
        ForceFaceDirection(npc, 3);
        npc.willDestroyObjectsUnderfoot = false;
        npc.controller = null;
        npc.temporaryController = null;
        EnsureCharacterRegistered(npc, location);
        // Records the placement in the customer's route tracking.
        TrackCustomerRoutePosition(state, npc);
        return tile;
    }

    private Point PlaceCustomerAtRouteSource(
        StardewValley.NPC npc,
        MirrorCustomerState state,
        StardewValley.NPC? realNpc,
        CustomerRouteSource? routeSource)
    {
        // The real NPC is used as the source only while it is in a location and still counts as a
        // valid return target.
        if (realNpc?.currentLocation is not null && IsValidRealNpcReturnTarget(realNpc))
        {
            GameLocation sourceLocation = realNpc.currentLocation;
            Point sourceTile = realNpc.TilePoint;
            // Route preflight must happen before the customer is removed from the source location.
            // If no concrete near-side tile can own the route, leave the visible NPC untouched and
            // let a later request schedule another attempt.
            CustomerRouteSource source = routeSource
                ?? new CustomerRouteSource(sourceLocation, Point.Zero, "missing-preflight");
            Point placedTile = source.Tile;
            // The NPC is moved only when the preflight produced both a tile and a location, so a
            // failed preflight leaves it unchanged.
            if (placedTile != Point.Zero && source.Location is not null)
            {
                RemoveRuntimeCustomerFromAllLocations(npc);
                npc.currentLocation = source.Location;
                npc.setTileLocation(placedTile.ToVector2());
                // Copies the real NPC's facing so the handoff looks continuous.
                ForceFaceDirection(npc, realNpc.FacingDirection);
                npc.controller = null;
                npc.temporaryController = null;
                // Route settings are reapplied after the move.
                services.RuntimeRoutes.ConfigureRuntimeNpc(npc);
                EnsureCharacterRegistered(npc, source.Location);
                TrackCustomerRoutePosition(state, npc);
                // Logged only when the spawn tile or location differs from where the real NPC
                // stands.
                if (placedTile != sourceTile || source.Location != sourceLocation)
                {
                    services.Monitor.Log($"COS customer source spawn adjusted: realNpc={realNpc.Name}, source={sourceLocation.NameOrUniqueName}, preferred={sourceTile}, spawn={source.Location.NameOrUniqueName}@{placedTile}, reason={source.Reason}", LogLevel.Info);
                }
                return placedTile;
            }
            services.Monitor.Log($"COS customer source route unavailable after preflight: realNpc={realNpc.Name}, source={sourceLocation.NameOrUniqueName}@{sourceTile}, reason=no-route-ready-source-tile", LogLevel.Warn);
            return Point.Zero;
        }
        // A real NPC that is present but not a valid source gives Point.Zero rather than a
        // fallback placement.
        if (realNpc is not null)
        {
            // A different NPC as a source would create a misleading continuity scene. Keep the
            // active staging location and wait instead of silently replacing the source.
            return Point.Zero;
        }
        // Only when there is no real NPC at all is the store's route anchor used.
        return PlaceCustomerAtRouteAnchor(npc, state);
    }

    private void QueuePendingDebugSpawn(
        StardewValley.NPC realNpc,
        string spawnReason,
        bool enforceCapacity,
        string storeLocationName,
        CustomerNeedState? forcedNeed,
        bool saveImmediately,
        bool advanceStoreRotationOnSuccess)
    {
        // A second request for the same NPC is dropped, so the first request's settings win.
        if (pendingDebugSpawnRequests.ContainsKey(realNpc.Name))
        {
            return;
        }
        // The session is captured now so the request keeps its session even if the ambient id
        // changes before it runs.
        int stressSessionId = activeDebugStressSessionId;
        pendingDebugSpawnRequests[realNpc.Name] = new PendingDebugSpawnRequest(
            NpcName: realNpc.Name,
            DisplayName: realNpc.displayName,
            SpawnReason: spawnReason,
            EnforceCapacity: enforceCapacity,
            StoreLocationName: storeLocationName,
            ForcedNeed: forcedNeed,
            SaveImmediately: saveImmediately,
            AdvanceStoreRotationOnSuccess: advanceStoreRotationOnSuccess,
            StressSessionId: stressSessionId,
            EnqueuedTick: services.WorldSimulationClock.Tick);
        // Counts the request as pending in its stress session; each completion path later
        // decrements this.
        if (stressSessionId > 0
            && debugStressSessions.TryGetValue(stressSessionId, out DebugStressLifecycleSession? session))
        {
            session.PendingPrewarmCount++;
        }
    }

    /// <summary>
    /// Completes debug spawns after the shared cache builder has produced a concrete route. This is separated
    /// from normal scheduled spawning so pending debug requests are not left stranded.
    /// </summary>
    private void ProcessPendingDebugSpawns()
    {
        if (pendingDebugSpawnRequests.Count == 0)
        {
            return;
        }
        // Only the oldest request is handled per call, ties broken by NPC name ignoring case.
        PendingDebugSpawnRequest request = pendingDebugSpawnRequests.Values
            .OrderBy(candidate => candidate.EnqueuedTick)
            .ThenBy(candidate => candidate.NpcName, StringComparer.OrdinalIgnoreCase)
            .First();
        // A request still waiting 3600 or more ticks after being queued is failed and removed.
        if (services.WorldSimulationClock.Tick - request.EnqueuedTick >= 3600)
        {
            CompletePendingDebugSpawnFailure(request, "source-prewarm-timeout");
            return;
        }
        // Each check below removes the request and records a failure with its own reason.
        StardewValley.NPC? realNpc = Game1.getCharacterFromName(request.NpcName, true);
        if (realNpc?.currentLocation is null)
        {
            CompletePendingDebugSpawnFailure(request, "source-npc-unavailable");
            return;
        }
        if (!services.Store.IsStoreOpenInLocation(request.StoreLocationName))
        {
            CompletePendingDebugSpawnFailure(request, "store-closed-before-source-prewarm-completed");
            return;
        }
        if (!IsEligibleRealNpcCustomer(realNpc, out string reason))
        {
            CompletePendingDebugSpawnFailure(request, $"npc-no-longer-eligible:{reason}");
            return;
        }
        if (!TryGetStoreRouteAnchor(request.StoreLocationName, out StoreRouteAnchor anchor))
        {
            CompletePendingDebugSpawnFailure(request, "store-route-anchor-unavailable");
            return;
        }
        // A recorded prewarm failure for this NPC and anchor ends the request instead of retrying
        // forever.
        if (TryConsumeSourceRoutePrewarmFailure(realNpc, anchor, out SourceRoutePrewarmFailure failure))
        {
            CompletePendingDebugSpawnFailure(
                request,
                $"source-route-unreachable:{failure.Reason}");
            return;
        }
        // Process only the exact request that reached the front of the queue.
        if (!TryGetCachedSourceRoute(realNpc, anchor, out _))
        {
            EnqueueSourceRoutePrewarm(realNpc, anchor, "spawn-deferred");
            return;
        }

        // An exact request must retain its originating stress session. Only override the ambient session for the
        // synchronous spawn call, then restore it immediately.
        int previousSessionId = activeDebugStressSessionId;
        // finally restores the previous id even if the spawn throws.
        activeDebugStressSessionId = request.StressSessionId;
        bool spawned;
        try
        {
            spawned = SpawnSingleCustomerFromRealNpc(
                realNpc,
                request.SpawnReason,
                request.EnforceCapacity,
                request.StoreLocationName,
                request.ForcedNeed,
                request.SaveImmediately,
                request.AdvanceStoreRotationOnSuccess);
        }
        finally
        {
            activeDebugStressSessionId = previousSessionId;
        }
        // A spawn deferred for prewarm keeps the request queued, with no failure recorded and no
        // session counts changed.
        if (!spawned && lastSpawnDeferredForSourcePrewarm)
        {
            // The spawn was deferred again; keep that one exact request and revisit it later.
            return;
        }
        // Past this point the request is finished whether it spawned or failed.
        pendingDebugSpawnRequests.Remove(request.NpcName);
        if (!spawned)
        {
            RecordDebugSpawnFailure(request.NpcName, request.DisplayName, "spawn-failed-after-source-prewarm", request.StressSessionId, request.SpawnReason);
        }
        if (request.StressSessionId > 0
            && debugStressSessions.TryGetValue(request.StressSessionId, out DebugStressLifecycleSession? session))
        {
            // Clamped at zero so the pending count never goes negative.
            session.PendingPrewarmCount = Math.Max(0, session.PendingPrewarmCount - 1);
            if (spawned) session.Spawned++; else session.SpawnFailed++;
            TryLogDebugStressLifecycleSummary(session);
        }
        if (spawned)
        {
            services.Monitor.Log($"COS pending debug customer spawned after source prewarm: npc={request.NpcName}, mode={request.SpawnReason}, stressSession={request.StressSessionId}", LogLevel.Info);
        }
        else
        {
            services.Monitor.Log($"COS pending debug customer failed after source prewarm: npc={request.NpcName}, mode={request.SpawnReason}, stressSession={request.StressSessionId}", LogLevel.Warn);
        }
    }

    /// <summary>
    /// Same bookkeeping as the failure path in ProcessPendingDebugSpawns: remove the request,
    /// record the failure, and update the session counts.
    /// </summary>
    private void CompletePendingDebugSpawnFailure(PendingDebugSpawnRequest request, string reason)
    {
        pendingDebugSpawnRequests.Remove(request.NpcName);
        RecordDebugSpawnFailure(request.NpcName, request.DisplayName, reason, request.StressSessionId, request.SpawnReason);
        if (request.StressSessionId > 0
            && debugStressSessions.TryGetValue(request.StressSessionId, out DebugStressLifecycleSession? session))
        {
            session.PendingPrewarmCount = Math.Max(0, session.PendingPrewarmCount - 1);
            session.SpawnFailed++;
            TryLogDebugStressLifecycleSummary(session);
        }
        services.Monitor.Log($"COS pending debug customer source prewarm failed: npc={request.NpcName}, mode={request.SpawnReason}, stressSession={request.StressSessionId}, reason={reason}", LogLevel.Warn);
    }

    private void UpdateSourceRoutePrewarm()
    {
        // With no open store, only pending debug spawns are processed and no prewarm work runs.
        if (services.Save.Current.OpenStores.Count == 0)
        {
            // There is no live customer loop left. Continue pending debug spawns only, rather than
            // leaving the latest manual request stranded.
            ProcessPendingDebugSpawns();
            return;
        }
        // Computed once and used both for the pause check and to choose the next cadence.
        bool hasDeferredWork = HasDeferredSourceRoutePrewarmRequest();
        // While paused with nothing deferred, queued prewarms and probe cursors are discarded and
        // pending debug spawns wait.
        if (services.Save.Current.CustomerAutoSpawnPaused && !hasDeferredWork)
        {
            sourceRoutePrewarmQueue.Clear();
            sourceRouteProbeCursors.Clear();
            return;
        }
        if (!NpcRoutingAlgorithms.ShouldRunCadencedWork(services.WorldSimulationClock.Tick, nextSourceRoutePrewarmWorkTick))
        {
            return;
        }
        // Next run is 15 ticks ahead when deferred work exists, otherwise 45.
        nextSourceRoutePrewarmWorkTick = services.WorldSimulationClock.Tick + (hasDeferredWork ? SourceRouteDeferredRetryTicks : 45);
        // Keep the expensive route-cache service and cleanup scan on their configured cadence.
        if (!ShouldPerformSourceRoutePrewarmWork())
        {
            return;
        }

        // The stopwatch starts before cleanup and is handed to ProcessNextSourceRoutePrewarm, so
        // its elapsed time includes the cleanup scan.
        Stopwatch stopwatch = Stopwatch.StartNew();
        CleanupSourceRouteCache();
        ProcessNextSourceRoutePrewarm(stopwatch);
        ScheduleNextSourceRoutePrewarmWork(hasDeferredWork);
        // Prewarm may just have made an explicit request ready. Do not wait for another schedule tick.
        ProcessPendingDebugSpawns();
    }

    /// <summary>
    /// Prioritizes deferred source route requests when the cadence allows it and no controllerless
    /// live return route needs to be rebuilt first.
    /// </summary>
    private bool ShouldPrioritizeDeferredSourceRoutePrewarm()
    {
        // Uses the same cadence test as UpdateSourceRoutePrewarm but does not advance the next
        // work tick.
        if (!NpcRoutingAlgorithms.ShouldRunCadencedWork(services.WorldSimulationClock.Tick, nextSourceRoutePrewarmWorkTick))
        {
            return false;
        }
        // A controllerless live return must first replenish its own cache bundle before deferred
        // new spawns are prioritized.
        if (HasControllerlessLiveReturnRoute())
        {
            return false;
        }
        return HasDeferredSourceRoutePrewarmRequest();
    }

    /// <summary>
    /// Detects a returning customer without an offscreen route whose runtime NPC is missing or has no
    /// active controller.
    /// </summary>
    private bool HasControllerlessLiveReturnRoute()
    {
        foreach (MirrorCustomerState state in services.Save.Current.MirrorCustomers)
        {
            // Only returning customers that are walking on screen are checked.
            if (state.Phase != MirrorCustomerPhase.ReturningToRealNpc || state.OffscreenRouteActive)
            {
                continue;
            }
            // A missing runtime NPC counts as controllerless, as does one with neither a
            // controller nor a temporary controller.
            if (!runtimeCustomers.TryGetValue(state.Id, out StardewValley.NPC? runtimeNpc)
                || (runtimeNpc.controller is null && runtimeNpc.temporaryController is null))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Source route work is needed when a deferred request exists or the prewarm queue is not empty.
    /// </summary>
    private bool ShouldPerformSourceRoutePrewarmWork()
    {
        // A deferred request means work is needed even when the queue is empty.
        if (HasDeferredSourceRoutePrewarmRequest())
        {
            return true;
        }
        return sourceRoutePrewarmQueue.Count > 0;
    }
}
