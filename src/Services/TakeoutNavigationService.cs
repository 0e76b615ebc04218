/*
 * Draws a pulsing arrow around the player that points toward an active takeout order's
 * destination, and provides helpers for sizing an order's contents. If the player is already in
 * the destination location, the arrow aims at the target tile. Otherwise a breadth-first search
 * over warps, doors, building interiors and tile Action properties finds the first exit toward the
 * destination, and the arrow aims at a walkable tile near that exit. The route result is cached
 * for one order and location pair, and each location's neighbor list is cached against a topology
 * fingerprint. The allocation helpers spread a target item count across stock candidates under
 * variety and bag-slot limits.
 */
using CommercializationOfStardewValley.Models;
using CommercializationOfStardewValley.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Buildings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public sealed class TakeoutNavigationService
{
    /// <summary>
    /// Tried first; if loading it throws, FallbackAsset is loaded instead.
    /// </summary>
    private const string PointerAsset = "assets/ui/takeout/navigation_pointer.png";
    private const string FallbackAsset = "assets/ui/takeout/destination_marker.png";
    /// <summary>
    /// One sine wave drives distance, scale and alpha together: at pulse 1 the arrow sits 138 px
    /// out at scale 1.08 and alpha 0.92, and at pulse -1 it sits 118 px out at scale 0.92 and alpha
    /// 0.52.
    /// </summary>
    private const float PointerDistance = 128f;
    private const float PointerAnimationPeriodSeconds = 2.4f;
    private const float PointerTravelPixels = 10f;
    private const float PointerScaleAmplitude = 0.08f;
    private const float PointerBaseAlpha = 0.72f;
    private const float PointerAlphaAmplitude = 0.2f;

    private readonly ServiceHub services;
    /// <summary>
    /// Keyed by location name, ignoring case; an entry is reused only while its stored fingerprint
    /// matches the current one.
    /// </summary>
    private readonly Dictionary<string, AdjacencyCacheEntry> adjacencyCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These four fields form a single-entry memo of the last route answer for an order, current
    /// location and destination triple.
    /// </summary>
    private string cachedOrderId = "";
    private string cachedCurrentLocation = "";
    private string cachedDestinationLocation = "";
    private Point cachedRouteTarget;
    /// <summary>
    /// Loaded lazily on the first Draw that reaches drawing, and dropped by
    /// InvalidateContentCaches.
    /// </summary>
    private Texture2D? pointerTexture;

    public TakeoutNavigationService(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Clears the route memo and the adjacency cache but keeps the loaded texture.
    /// </summary>
    public void ResetRuntime()
    {
        cachedOrderId = "";
        cachedCurrentLocation = "";
        cachedDestinationLocation = "";
        cachedRouteTarget = Point.Zero;
        adjacencyCache.Clear();
    }

    /// <summary>
    /// The texture is always dropped so it reloads on the next draw; route caches are cleared only
    /// when the flag is set.
    /// </summary>
    public void InvalidateContentCaches(bool invalidateRouteTopology)
    {
        pointerTexture = null;
        if (invalidateRouteTopology)
        {
            ResetRuntime();
        }
    }

    public void Draw(SpriteBatch b)
    {
        TakeoutOrderState? order = services.Takeout.GetVisibleOrder();
        GameLocation? current = Game1.currentLocation;
        if (order?.Status != TakeoutOrderStatus.Active || current is null || Game1.player is null
            || string.IsNullOrWhiteSpace(order.TargetLocationName))
        {
            return;
        }

        GameLocation? destination = Game1.getLocationFromName(order.TargetLocationName);
        if (destination is null)
        {
            return;
        }

        // Point.Zero serves as the "no route" marker, so a real target at tile (0,0) also
        // suppresses the arrow.
        Point target = ResolveTarget(order.Id, current, destination, order.TargetTile);
        if (target == Point.Zero)
        {
            return;
        }

        // Position is the player's top-left pixel; adding half a tile gives the center, matching
        // the tile-center math used for the target.
        Vector2 playerCenter = Game1.player.Position + new Vector2(Game1.tileSize / 2f, Game1.tileSize / 2f);
        Vector2 destinationCenter = new(target.X * Game1.tileSize + Game1.tileSize / 2f,
            target.Y * Game1.tileSize + Game1.tileSize / 2f);
        Vector2 direction = destinationCenter - playerCenter;
        // Skips the draw when the player is essentially on the target, since normalizing a
        // near-zero vector gives no usable direction.
        if (direction.LengthSquared() < 1f)
        {
            return;
        }

        direction.Normalize();
        pointerTexture ??= LoadPointerTexture();
        // Rotation 0 corresponds to straight up: a direction of (1,0) gives Atan2 0 plus π/2, a
        // quarter turn clockwise.
        float angle = MathF.Atan2(direction.Y, direction.X) + (MathF.PI / 2f);
        Vector2 playerScreen = playerCenter - new Vector2(Game1.viewport.X, Game1.viewport.Y);
        // With no game time, the pulse is 0 and the arrow is drawn static at base distance, scale
        // and alpha.
        double seconds = Game1.currentGameTime?.TotalGameTime.TotalSeconds ?? 0d;
        float pulse = MathF.Sin((float)(seconds * Math.PI * 2d / PointerAnimationPeriodSeconds));
        float alpha = Math.Clamp(PointerBaseAlpha + PointerAlphaAmplitude * pulse, 0f, 1f);
        float scale = 1f + PointerScaleAmplitude * pulse;
        float travel = PointerTravelPixels * pulse;
        Vector2 position = playerScreen + direction * (PointerDistance + travel);
        b.Draw(pointerTexture, position, null, Color.White * alpha, angle,
            new Vector2(pointerTexture.Width / 2f, pointerTexture.Height / 2f), scale,
            SpriteEffects.None, 1f);
    }

    /// <summary>
    /// If the fallback load also throws, the exception leaves Draw.
    /// </summary>
    private Texture2D LoadPointerTexture()
    {
        try
        {
            return LocalizedUiTexture.Load(services, PointerAsset);
        }
        catch
        {
            return LocalizedUiTexture.Load(services, FallbackAsset);
        }
    }

    /// <summary>
    /// Same-location targets bypass both the cache and the search.
    /// </summary>
    private Point ResolveTarget(string orderId, GameLocation current, GameLocation destination, Point destinationTile)
    {
        if (current.NameOrUniqueName.Equals(destination.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            return destinationTile;
        }

        if (cachedOrderId.Equals(orderId, StringComparison.OrdinalIgnoreCase)
            && cachedCurrentLocation.Equals(current.NameOrUniqueName, StringComparison.OrdinalIgnoreCase)
            && cachedDestinationLocation.Equals(destination.NameOrUniqueName, StringComparison.OrdinalIgnoreCase))
        {
            return cachedRouteTarget;
        }

        RouteStep? first = FindFirstRouteStep(current, destination);
        cachedOrderId = orderId;
        cachedCurrentLocation = current.NameOrUniqueName;
        cachedDestinationLocation = destination.NameOrUniqueName;
        // A failed search is cached as Point.Zero too, so an unreachable destination is not
        // searched again every frame for the same triple.
        cachedRouteTarget = first?.ApproachTile ?? Point.Zero;
        return cachedRouteTarget;
    }

    /// <summary>
    /// Runs a breadth-first search by location name. firstStep records, for every reached location,
    /// the step that leaves the start location on the way there, so the first hop is known as soon
    /// as the destination is found.
    /// </summary>
    private RouteStep? FindFirstRouteStep(GameLocation start, GameLocation destination)
    {
        string startName = start.NameOrUniqueName;
        string destinationName = destination.NameOrUniqueName;
        Queue<string> queue = new();
        Dictionary<string, RouteStep> firstStep = new(StringComparer.OrdinalIgnoreCase);
        // The start is marked visited up front so a warp back into it is never enqueued.
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase) { startName };
        queue.Enqueue(startName);

        while (queue.Count > 0)
        {
            string currentName = queue.Dequeue();
            GameLocation? location = Game1.getLocationFromName(currentName);
            if (location is null)
            {
                continue;
            }

            foreach (RouteStep step in GetAdjacentSteps(location))
            {
                if (!visited.Add(step.NextLocationName))
                {
                    continue;
                }

                // Neighbors of the start record their own step; deeper locations inherit their
                // parent's entry. With A→B→C from start A, both B and C map to the A→B step.
                firstStep[step.NextLocationName] = currentName.Equals(startName, StringComparison.OrdinalIgnoreCase)
                    ? step
                    : firstStep[currentName];
                if (step.NextLocationName.Equals(destinationName, StringComparison.OrdinalIgnoreCase))
                {
                    // Breadth-first order means this is the first hop of a route with the fewest
                    // location changes.
                    return firstStep[step.NextLocationName];
                }

                queue.Enqueue(step.NextLocationName);
            }
        }

        // Reached when the destination is unreachable through the discovered steps.
        return null;
    }

    private sealed record AdjacencyCacheEntry(ulong Topology, IReadOnlyList<RouteStep> Steps);

    /// <summary>
    /// ExitTile is the tile that leads out; ApproachTile is the walkable tile nearby that the arrow
    /// targets.
    /// </summary>
    private readonly record struct RouteStep(string NextLocationName, Point ExitTile, Point ApproachTile);

    private IReadOnlyList<RouteStep> GetAdjacentSteps(GameLocation location)
    {
        // A changed fingerprint makes the cached entry stale, and this location's neighbors are
        // rebuilt.
        ulong topology = services.RuntimeRoutes.GetRouteTopologyFingerprint(location);
        if (adjacencyCache.TryGetValue(location.NameOrUniqueName, out AdjacencyCacheEntry? cached)
            && cached.Topology == topology)
        {
            return cached.Steps;
        }

        List<RouteStep> steps = [];
        foreach (Warp warp in location.warps)
        {
            TryAddStep(location, warp.TargetName, new Point(warp.X, warp.Y), steps);
        }

        foreach (var pair in location.doors.Pairs)
        {
            Warp? doorWarp = location.getWarpFromDoor(pair.Key, Game1.player);
            // The door's resolved warp target is preferred; the door's own stored value is used
            // only when no warp is returned.
            TryAddStep(location, doorWarp?.TargetName ?? pair.Value, pair.Key, steps);
        }

        foreach (Building building in location.buildings)
        {
            if (!building.HasIndoors())
            {
                continue;
            }

            GameLocation? indoors = building.GetIndoors();
            if (indoors is not null)
            {
                // Building interiors become neighbors reached through the building's human door
                // point.
                TryAddStep(location, indoors.NameOrUniqueName, building.getPointForHumanDoor(), steps);
            }
        }

        // Scans every tile within the first layer's bounds. This full scan is part of what the
        // adjacency cache saves on later calls.
        int width = location.map.Layers[0].LayerWidth;
        int height = location.map.Layers[0].LayerHeight;
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                string? action = location.doesTileHaveProperty(x, y, "Action", "Buildings");
                if (string.IsNullOrWhiteSpace(action))
                {
                    continue;
                }

                Point tile = new(x, y);
                // Any Action containing "Warp" is resolved through the game's door-warp lookup; a
                // tile whose warp cannot be resolved is skipped.
                if (action.Contains("Warp", StringComparison.OrdinalIgnoreCase))
                {
                    Warp? warp = location.getWarpFromDoor(tile, Game1.player);
                    if (warp is not null)
                    {
                        TryAddStep(location, warp.TargetName, tile, steps);
                    }
                }
                else if (action.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                    ?.Equals("EnterSewer", StringComparison.OrdinalIgnoreCase) == true)
                {
                    TryAddStep(location, "Sewer", tile, steps);
                }
            }
        }

        // Keeps one step per neighbor, the first added in source order: plain warps, then doors,
        // then building interiors, then tile actions.
        IReadOnlyList<RouteStep> uniqueSteps = steps
            .GroupBy(step => step.NextLocationName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        adjacencyCache[location.NameOrUniqueName] = new AdjacencyCacheEntry(topology, uniqueSteps);
        return uniqueSteps;
    }

    private void TryAddStep(GameLocation location, string? nextLocationName, Point exitTile, List<RouteStep> steps)
    {
        // An empty name or an exit at (0,0) is rejected, consistent with Point.Zero meaning "none"
        // elsewhere.
        if (string.IsNullOrWhiteSpace(nextLocationName) || exitTile == Point.Zero)
        {
            return;
        }

        // Searches within a radius of 2 around the exit; exits with no walkable tile found are
        // dropped.
        Point approach = services.RuntimeRoutes.FindNearbyWalkable(location, exitTile, Game1.player, 2);
        if (approach != Point.Zero)
        {
            steps.Add(new RouteStep(nextLocationName, exitTile, approach));
        }
    }
}

public readonly record struct TakeoutStockCapacity(int AvailableQuantity, bool IsStackable);

public static class TakeoutOrderAlgorithms
{
    /// <summary>
    /// Level 3 with 4 items per level gives 12; a negative level gives 0, and a per-level value
    /// below 1 counts as 1.
    /// </summary>
    public static int CalculateTargetItemCount(int takeoutLevel, int itemsPerLevel)
    {
        return Math.Max(0, takeoutLevel) * Math.Max(1, itemsPerLevel);
    }

    /// <summary>
    /// Capacity 9 with divisor 4 gives 2; divisor 20 gives 0, which is clamped up to 1, and the
    /// result never exceeds the slot count.
    /// </summary>
    public static int CalculateVarietyLimit(int bagSlotCapacity, int capacityDivisor)
    {
        int slots = Math.Max(1, bagSlotCapacity);
        return Math.Clamp(slots / Math.Max(1, capacityDivisor), 1, slots);
    }

    /// <summary>
    /// Returns one quantity per candidate, in candidate order; all zeros when the target, variety
    /// limit or slot count is not positive.
    /// </summary>
    public static int[] AllocateQuantities(IReadOnlyList<TakeoutStockCapacity> candidates, int targetItemCount,
        int varietyLimit, int bagSlotCapacity)
    {
        int[] quantities = new int[candidates.Count];
        int remainingTarget = Math.Max(0, targetItemCount);
        int maxVariety = Math.Max(0, varietyLimit);
        int remainingSlots = Math.Max(0, bagSlotCapacity);
        if (remainingTarget == 0 || maxVariety == 0 || remainingSlots == 0)
        {
            return quantities;
        }

        List<int> selected = [];
        int allocated = 0;
        int occupiedSlots = 0;
        // First pass gives one unit to each in-stock candidate in list order until variety, target
        // or slots run out, so earlier candidates win the variety slots.
        for (int i = 0; i < candidates.Count && selected.Count < maxVariety && allocated < remainingTarget
                 && occupiedSlots < remainingSlots; i++)
        {
            if (candidates[i].AvailableQuantity > 0)
            {
                quantities[i] = 1;
                selected.Add(i);
                allocated++;
                occupiedSlots++;
            }
        }

        bool addedThisRound;
        // Round-robin top-up over the selected candidates. For example, A (5, stackable) and B (2,
        // not stackable) with target 6, variety 2 and 3 slots yield [4,2].
        do
        {
            addedThisRound = false;
            foreach (int index in selected)
            {
                if (allocated >= remainingTarget || quantities[index] >= candidates[index].AvailableQuantity)
                {
                    continue;
                }

                TakeoutStockCapacity capacity = candidates[index];
                // A stackable item adds units without using slots; each extra unit of a
                // non-stackable item needs and uses one more slot.
                if (capacity.IsStackable || occupiedSlots < remainingSlots)
                {
                    quantities[index]++;
                    allocated++;
                    if (!capacity.IsStackable)
                    {
                        occupiedSlots++;
                    }
                    addedThisRound = true;
                }
            }
        } while (addedThisRound && allocated < remainingTarget);

        return quantities;
    }
}
