/*
 * Manages shelf state stored in services.Save.Current.Shelves, including prices, the shelf HUD
 * selection and scroll, lookups of placed shelves by instance id or click point, drawing hooks for
 * layered shelves and registers, the tiles an NPC stands on to use a shelf, and claw machine play
 * prices and prizes. Most paths read stock through GetShelfSlot and filter batches with Quantity
 * above zero. After a change, price edits call PersistShelfState and prize removal calls
 * RefreshShelfRuntimeState. Shared fields hold the HUD selection, a cached instance-id index and
 * the pending register facing used by every register draw.
 */
using System.Text.Json;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Pathfinding;
using StardewValley.Tools;
using Netcode;
using StardewValley.GameData;
using StardewValley.GameData.Machines;
using StardewValley.Menus;
using StardewValley.Projectiles;
using xTile.Dimensions;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Color = Microsoft.Xna.Framework.Color;
using Microsoft.Xna.Framework.Graphics;

namespace CommercializationOfStardewValley.Services;

public sealed partial class StoreService
{
    /// <summary>
    /// Returns false and changes nothing when the price is zero or negative or the shelf slot is
    /// empty. A non-blank batchId sets that batch's own price, matched without regard to case and
    /// only among batches still in stock. A blank batchId sets the price for the whole slot.
    /// </summary>
    public bool TrySetShelfPrice(ShelfState shelf, string batchId, int price)
    {
        if (price <= 0)
            return false;

        var slot = GetShelfSlot(shelf);
        if (slot.Quantity <= 0)
            return false;

        if (!string.IsNullOrWhiteSpace(batchId))
        {
            var batch = slot.Batches.FirstOrDefault(candidate => candidate.Quantity > 0 && candidate.BatchId.Equals(batchId, StringComparison.OrdinalIgnoreCase));
            if (batch is null)
                return false;

            SetBatchCustomPrice(slot, batch, price);
        }
        else
        {
            SetCustomPrice(slot, price);
        }

        GetShelfSlot(shelf);
        PersistShelfState(shelf);
        return true;
    }

    /// <summary>
    /// Keeps the purchase decision with the lowest MaxAcceptablePrice among in-stock batches, or
    /// only the named batch when batchId is given. For example, batches evaluated at 120 and 90
    /// give the 90 decision. Batches whose item definition cannot be resolved are skipped, so the
    /// method returns false when nothing usable remains.
    /// </summary>
    public bool TryGetShelfPriceLimit(ShelfState shelf, string batchId, out MarketPurchaseDecision? limit)
    {
        limit = null;
        var batches = GetShelfSlot(shelf).Batches.Where(candidate => candidate.Quantity > 0);
        if (!string.IsNullOrWhiteSpace(batchId))
            batches = batches.Where(candidate => candidate.BatchId.Equals(batchId, StringComparison.OrdinalIgnoreCase));

        foreach (var batch in batches)
        {
            if (!TryResolveStockItemDef(batch.ItemId, out var itemDef) || itemDef is null)
                continue;

            var decision = EvaluateShopOrderPurchase(batch, itemDef, 0, 0, shelf.LocationName);
            if (limit is null || decision.MaxAcceptablePrice < limit.MaxAcceptablePrice)
                limit = decision;
        }

        return limit is not null;
    }

    /// <summary>
    /// Returns false when no shelf is selected, so the caller can tell a close actually happened.
    /// Otherwise it clears the selection, the scroll offset and the selected batch together.
    /// </summary>
    public bool TryCloseShelfHud()
    {
        if (string.IsNullOrWhiteSpace(selectedShelfInstanceId))
            return false;

        selectedShelfInstanceId = "";
        selectedShelfScrollOffset = 0;
        selectedShelfBatchId = "";
        return true;
    }

    /// <summary>
    /// Registers never scroll. The method returns true whenever the mouse is over the HUD or its
    /// detail panel, even when nothing moves, so the wheel input counts as handled. Returns false
    /// when the mouse is elsewhere.
    /// </summary>
    public bool TryScrollShelfHud(int delta)
    {
        var shelf = GetActiveShelfForHud();
        if (shelf is null || IsRegister(shelf))
            return false;

        var hudRect = GetShelfHudRect(shelf);
        var entries = GetShelfHudEntries(shelf);
        var detailRect = IsShelfInventoryOpen(shelf) ? GetShelfHudDetailRect(shelf, entries) : Rectangle.Empty;
        var mouse = GetUiMouse();
        var overHud = hudRect.Contains(mouse) || detailRect.Contains(mouse);
        if (!overHud)
            return false;

        if (!IsShelfInventoryOpen(shelf))
            return true;

        // With 12 entries and 8 visible rows, maxOffset is 4. Each wheel step moves exactly one
        // row, up for a positive delta, and the offset is clamped to 0..4.
        var totalRows = entries.Count;
        var maxOffset = Math.Max(0, totalRows - GetShelfHudVisibleRowCount());
        if (maxOffset <= 0)
            return true;

        var moveBy = delta > 0 ? -1 : 1;
        selectedShelfScrollOffset = Math.Clamp(selectedShelfScrollOffset + moveBy, 0, maxOffset);
        return true;
    }

    /// <summary>
    /// Rebuilds the instance-id dictionary only when the save's shelf list is a different object or
    /// its count has changed. If two shelves share an id, the later one in the list wins. Shelves
    /// no longer bound to a placed object give null even when they are indexed.
    /// </summary>
    public ShelfState? GetPlacedShelfByInstanceId(string instanceId)
    {
        var shelves = services.Save.Current.Shelves;
        if (!ReferenceEquals(shelves, shelfInstanceIndexSource) || shelves.Count != shelfInstanceIndexCount)
        {
            shelfInstanceIndex.Clear();
            foreach (var candidate in shelves)
                shelfInstanceIndex[candidate.InstanceId] = candidate;

            shelfInstanceIndexSource = shelves;
            shelfInstanceIndexCount = shelves.Count;
        }

        if (!shelfInstanceIndex.TryGetValue(instanceId, out var shelf))
            return null;

        return IsShelfBoundToPlacedObject(shelf) ? shelf : null;
    }

    /// <summary>
    /// Resolves the location by name first. A shelf whose location cannot be found yields false
    /// with obj left null.
    /// </summary>
    public bool TryGetPlacedShelfObject(ShelfState shelf, out StardewValley.Object? obj)
    {
        obj = null;
        var location = TryGetLocationByName(shelf.LocationName);
        return location is not null && TryGetPlacedShelfObject(location, shelf, out obj);
    }

    /// <summary>
    /// Returns false for shelves without LayeredRender so the caller draws the object itself. The
    /// shelf is found through the instance id in modData. If that misses, it is looked up or
    /// created from the object's location and tile.
    /// </summary>
    public bool TryDrawLayeredShelfObject(StardewValley.Object obj, SpriteBatch b, int x, int y, float alpha)
    {
        if (!TryGetShelfDef(obj, out var shelfDef) || shelfDef is null || shelfDef.LayeredRender is null)
            return false;

        ShelfState? shelf = null;
        if (obj.modData.TryGetValue(ShelfInstanceModDataKey, out var instanceId))
            shelf = GetPlacedShelfByInstanceId(instanceId);

        if (shelf is null && obj.Location is not null)
            shelf = GetOrCreateShelfState(obj.Location, obj.TileLocation, obj, shelfDef);

        if (shelf is null)
            return false;

        var shelfSlot = GetShelfSlot(shelf);
        try
        {
            return services.ShelfStockRenderer.TryDrawShelf(b, obj, shelf, shelfDef, shelfSlot, x, y, alpha);
        }
        catch (Exception ex)
        {
            // The log shows at most the first 8 characters of the instance id. The method then
            // draws an error marker and returns true, reporting the object as drawn even though
            // the renderer threw.
            services.Monitor.Log(
                $"COS shelf layered render error: shelf={shelfDef.Id}, instance={shelf.InstanceId[..Math.Min(8, shelf.InstanceId.Length)]}, item={shelfSlot.ItemId}, quantity={shelfSlot.Quantity}, reason={ex}",
                StardewModdingAPI.LogLevel.Error);
            DrawLayeredShelfError(b, x, y, alpha);
            return true;
        }
    }

    public bool TryDrawRegisterItemInMenu(StardewValley.Object obj, SpriteBatch b, Vector2 location, float scaleSize, float transparency, Color color, float layerDepth)
    {
        if (!TryGetShelfDef(obj, out var shelfDef) || shelfDef is null || !IsRegister(shelfDef.Id))
            return false;

        // When transparency is exactly 1 but the tint colour carries alpha, the colour's alpha is
        // used instead. For example, A = 128 gives an opacity of about 0.502.
        var effectiveOpacity = transparency == 1f && color.A < 255 ? color.A / 255f : transparency;
        return services.ShelfStockRenderer.TryDrawDirectionalRegisterItem(b, shelfDef, pendingRegisterFacingDirection, location, scaleSize, effectiveOpacity, color, layerDepth, menuDraw: true);
    }

    public bool TryDrawRegisterItemWhenHeld(StardewValley.Object obj, SpriteBatch b, Vector2 objectPosition, float layerDepth)
    {
        if (!TryGetShelfDef(obj, out var shelfDef) || shelfDef is null || !IsRegister(shelfDef.Id))
            return false;

        // Draws at scale 1 and full opacity, facing pendingRegisterFacingDirection like the menu
        // and preview draws.
        return services.ShelfStockRenderer.TryDrawDirectionalRegisterItem(b, shelfDef, pendingRegisterFacingDirection, objectPosition, 1f, 1f, Color.White, layerDepth, false);
    }

    public bool TryDrawRegisterPlacementPreview(StardewValley.Object obj, SpriteBatch b, StardewValley.GameLocation location)
    {
        if (!TryGetShelfDef(obj, out var shelfDef) || shelfDef is null || !IsRegister(shelfDef.Id))
            return false;

        // The preview uses the tile under the cursor and draws nothing when that tile lies off the
        // map.
        var placementTile = Game1.currentCursorTile.ToPoint();
        if (!location.isTileOnMap(placementTile.ToVector2()))
            return false;

        return services.ShelfStockRenderer.TryDrawDirectionalRegisterAtTile(b, shelfDef, pendingRegisterFacingDirection, placementTile.X, placementTile.Y, 0.75f);
    }

    /// <summary>
    /// Excludes registers, queue counters and claw machines, keeps only shelves in the named
    /// location (compared without regard to case), and drops shelves with an empty slot.
    /// </summary>
    public IReadOnlyList<ShelfState> GetPlacedStockedShelves(string locationName)
    {
        return services.Save.Current.Shelves
            .Where(shelf => IsShelfBoundToPlacedObject(shelf) && !IsRegister(shelf) && !IsQueueCounter(shelf) && !IsClawMachine(shelf) && shelf.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase) && GetShelfSlot(shelf).Quantity > 0)
            .ToList();
    }

    /// <summary>
    /// Uses the same filter as GetPlacedStockedShelves but keeps empty shelves.
    /// </summary>
    public IReadOnlyList<ShelfState> GetPlacedShelves(string locationName)
    {
        return services.Save.Current.Shelves
            .Where(shelf => IsShelfBoundToPlacedObject(shelf) && !IsRegister(shelf) && !IsQueueCounter(shelf) && !IsClawMachine(shelf) && shelf.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Lists only claw machines that still hold stock.
    /// </summary>
    public IReadOnlyList<ShelfState> GetPlacedClawMachines(string locationName)
    {
        return services.Save.Current.Shelves
            .Where(shelf => IsShelfBoundToPlacedObject(shelf)
                && IsClawMachine(shelf)
                && shelf.LocationName.Equals(locationName, StringComparison.OrdinalIgnoreCase)
                && GetShelfSlot(shelf).Quantity > 0)
            .ToList();
    }

    /// <summary>
    /// Takes the highest batch price after value-tag adjustment, with each price at least 1, or 10
    /// when the shelf has no batches. It then charges a tenth of that, rounded up and at least 1.
    /// For example, prices 45 and 120 give ceil(12.0) = 12, and an empty machine gives 1.
    /// </summary>
    public int GetClawMachinePlayPrice(ShelfState shelf)
    {
        var maxPrice = EnumerateShelfBatches(shelf)
            .Select(entry => Math.Max(1, ApplyBaseValueTagPrice(entry.Batch.Price.CustomPrice, entry.Batch.ValueTagIds, entry.Batch.ValueTagData, shelf.LocationName)))
            .DefaultIfEmpty(10)
            .Max();
        return Math.Max(1, (int)MathF.Ceiling(maxPrice / 10f));
    }

    /// <summary>
    /// Picks uniformly among in-stock batches whose item definition resolves. The removal itself
    /// goes through TryTakeClawMachinePrizeBatch by BatchId. Returns false with an empty prize when
    /// no batch qualifies.
    /// </summary>
    public bool TryTakeRandomClawMachinePrize(ShelfState shelf, Random random, out CustomerCartItem prize)
    {
        prize = new CustomerCartItem();
        var batches = GetShelfSlot(shelf).Batches
            .Where(batch => batch.Quantity > 0 && TryResolveStockItemDef(batch.ItemId, out _))
            .ToList();
        if (batches.Count == 0)
            return false;

        var batch = batches[Math.Clamp(random.Next(batches.Count), 0, batches.Count - 1)];
        if (!TryResolveStockItemDef(batch.ItemId, out var itemDef) || itemDef is null)
            return false;

        return TryTakeClawMachinePrizeBatch(shelf, batch.BatchId, out prize);
    }

    /// <summary>
    /// Queue-facing objects and claw machines are rejected here. The lookup may create shelf state
    /// for an object that has none yet.
    /// </summary>
    public bool TryGetPlacedShelfAt(StardewValley.GameLocation location, Vector2 tile, out ShelfState? shelf)
    {
        shelf = null;
        if (!location.objects.TryGetValue(tile, out var obj) || !TryGetShelfDef(obj, out var shelfDef) || shelfDef is null || IsQueueFacingObject(shelfDef.Id) || IsClawMachine(shelfDef.Id))
            return false;

        shelf = GetOrCreateShelfState(location, tile, obj, shelfDef);
        return shelf is not null && IsShelfBoundToPlacedObject(shelf);
    }

    /// <summary>
    /// Finds the shelf under the clicked point and requires the player to be within interaction
    /// range. Pickup counters are left to other handlers. The action runs against the shelf's
    /// anchor tile rather than the clicked tile.
    /// </summary>
    public bool TryHandleShelfActionAt(StardewValley.GameLocation location, Point tile, StardewValley.Farmer who)
    {
        if (!TryFindPlacedShelfByInteractionPoint(location, tile, out var shelf, out var obj, out var shelfDef)
            || shelf is null
            || obj is null
            || shelfDef is null
            || !IsShelfWithinPlayerInteractionRange(shelf, who))
            return false;
        if (RestaurantService.IsPickupCounter(shelfDef.Id))
            return false;
        return TryHandleObjectAction(location, new Vector2(shelf.TileX, shelf.TileY), obj, who);
    }

    /// <summary>
    /// When an expected instance id is given, the world point becomes the centre of the tile and
    /// the match is made by id rather than by bounds. The result also requires command interaction
    /// range, which is separate from the player range check.
    /// </summary>
    public bool TryFindPlacedShelfByInteractionPointForCommand(StardewValley.GameLocation location, Point tile, StardewValley.Farmer who, out ShelfState? shelf, string? expectedShelfInstanceId = null)
    {
        var found = TryFindPlacedShelfByInteractionPoint(
            location,
            tile,
            out shelf,
            out _,
            out _,
            expectedShelfInstanceId is null
                ? null
                : new Point(tile.X * 64 + Game1.tileSize / 2, tile.Y * 64 + Game1.tileSize / 2),
            expectedShelfInstanceId);
        return found && shelf is not null && IsShelfWithinCommandInteractionRange(shelf, who);
    }

    /// <summary>
    /// Candidates come from the per-location, per-tile render index, which is rebuilt on demand
    /// first.
    /// </summary>
    private bool TryFindPlacedShelfByInteractionPoint(StardewValley.GameLocation location, Point tile, out ShelfState? shelf, out StardewValley.Object? obj, out ShelfDef? shelfDef, Point? worldPointOverride = null, string? expectedShelfInstanceId = null)
    {
        shelf = null;
        obj = null;
        shelfDef = null;
        if (location is null || !location.isTileOnMap(tile.ToVector2()))
            return false;

        EnsurePlacedShelfCollisionIndex();
        if (!placedShelfRenderIndex.TryGetValue(location.NameOrUniqueName, out var byTile)
            || !byTile.TryGetValue(tile, out var entries))
            return false;

        var worldPoint = worldPointOverride ?? GetWorldMousePoint(tile);
        var hasExpectedInstance = !string.IsNullOrWhiteSpace(expectedShelfInstanceId);
        PlacedShelfRenderEntry? best = null;
        foreach (var entry in entries)
        {
            if (hasExpectedInstance
                && !entry.Shelf.InstanceId.Equals(expectedShelfInstanceId, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!hasExpectedInstance && !entry.Bounds.Contains(worldPoint))
                continue;
            // Among matches, a higher Layer wins. Layers within 0.000001 of each other count as
            // equal, and then the larger TileY wins. For example, two entries at layer 0.5 on rows
            // 3 and 4 resolve to row 4. A full tie keeps the earlier entry.
            if (best is not null
                && !(entry.Layer > best.Value.Layer)
                && (!(Math.Abs(entry.Layer - best.Value.Layer) < 0.000001f) || entry.Shelf.TileY <= best.Value.Shelf.TileY))
                continue;
            best = entry;
        }

        if (best is null)
            return false;

        shelf = best.Value.Shelf;
        obj = best.Value.Object;
        shelfDef = best.Value.Definition;
        return true;
    }

    /// <summary>
    /// Keeps only walkable candidates. They are ordered by front/back priority, then by X and Y
    /// distance from the footprint centre, then by X distance from the shelf's anchor tile.
    /// </summary>
    public IReadOnlyList<Point> GetShelfStandTiles(ShelfState shelf, StardewValley.GameLocation location, StardewValley.NPC npc)
    {
        var footprint = GetShelfStandFootprintTiles(shelf);
        var center = new Vector2(footprint.Center.X, footprint.Center.Y);
        return GetShelfStandCandidateTiles(shelf)
            .Where(tile => IsNpcPathTileWalkable(location, tile, npc))
            .OrderBy(tile => GetShelfStandPriority(shelf, tile))
            .ThenBy(tile => Math.Abs(tile.X - center.X))
            .ThenBy(tile => Math.Abs(tile.Y - center.Y))
            .ThenBy(tile => Math.Abs(tile.X - shelf.TileX))
            .ToList();
    }

    /// <summary>
    /// Lists the row or column directly in front of the footprint first and the one behind it
    /// second. Sides perpendicular to the facing are never offered. A zero facing offset is treated
    /// as (0, 1). For example, a footprint at X 5..6, Y 3 facing (0, 1) gives (5,4), (6,4), then
    /// (5,2), (6,2).
    /// </summary>
    public IReadOnlyList<Point> GetShelfStandCandidateTiles(ShelfState shelf)
    {
        var footprint = GetShelfStandFootprintTiles(shelf);
        var facing = GetDirectionOffset(shelf.FacingDirection);
        if (facing == Point.Zero)
            facing = new Point(0, 1);
        var result = new List<Point>();
        if (facing.Y != 0)
        {
            var preferredY = facing.Y > 0 ? footprint.Bottom : footprint.Top - 1;
            var fallbackY = facing.Y > 0 ? footprint.Top - 1 : footprint.Bottom;
            for (var x = footprint.Left; x < footprint.Right; x++)
                result.Add(new Point(x, preferredY));
            for (var x = footprint.Left; x < footprint.Right; x++)
                result.Add(new Point(x, fallbackY));
        }
        else
        {
            var preferredX = facing.X > 0 ? footprint.Right : footprint.Left - 1;
            var fallbackX = facing.X > 0 ? footprint.Left - 1 : footprint.Right;
            for (var y = footprint.Top; y < footprint.Bottom; y++)
                result.Add(new Point(preferredX, y));
            for (var y = footprint.Top; y < footprint.Bottom; y++)
                result.Add(new Point(fallbackX, y));
        }
        return result;
    }

    /// <summary>
    /// Returns 0 for a tile on the front edge, 1 for the back edge and 2 for anything else. This
    /// matches the two groups built by GetShelfStandCandidateTiles under the same facing default.
    /// </summary>
    public int GetShelfStandPriority(ShelfState shelf, Point standTile)
    {
        var footprint = GetShelfStandFootprintTiles(shelf);
        var facing = GetDirectionOffset(shelf.FacingDirection);
        if (facing == Point.Zero)
            facing = new Point(0, 1);

        var inFootprintX = standTile.X >= footprint.Left && standTile.X < footprint.Right;
        var inFootprintY = standTile.Y >= footprint.Top && standTile.Y < footprint.Bottom;
        if ((facing.Y > 0 && standTile.Y == footprint.Bottom && inFootprintX)
            || (facing.Y < 0 && standTile.Y == footprint.Top - 1 && inFootprintX)
            || (facing.X > 0 && standTile.X == footprint.Right && inFootprintY)
            || (facing.X < 0 && standTile.X == footprint.Left - 1 && inFootprintY))
            return 0;

        if ((facing.Y > 0 && standTile.Y == footprint.Top - 1 && inFootprintX)
            || (facing.Y < 0 && standTile.Y == footprint.Bottom && inFootprintX)
            || (facing.X > 0 && standTile.X == footprint.Left - 1 && inFootprintY)
            || (facing.X < 0 && standTile.X == footprint.Right && inFootprintY))
            return 1;

        return 2;
    }

    /// <summary>
    /// Measures in pixels how far the centre of the stand tile is from the centre of the collision
    /// bounds along the edge the NPC stands on. Above or below the footprint this is the horizontal
    /// offset, otherwise the vertical one. For example, stand X 5 gives 352, and against a centre
    /// of 384 that is 32. Without a definition, the bounds default to one tile at the anchor.
    /// </summary>
    public int GetShelfStandAlignmentDistance(ShelfState shelf, Point standTile)
    {
        var footprint = GetShelfStandFootprintTiles(shelf);
        var collisionBounds = services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef)
            ? TryGetLocationByName(shelf.LocationName) is { } location
                ? GetPlacedShelfCollisionBounds(location, shelf, shelfDef)
                : GetShelfCollisionBounds(shelfDef, shelf.TileX, shelf.TileY)
            : new Rectangle(shelf.TileX * Game1.tileSize, shelf.TileY * Game1.tileSize, Game1.tileSize, Game1.tileSize);
        var standPoint = new Point(standTile.X * Game1.tileSize + Game1.tileSize / 2, standTile.Y * Game1.tileSize + Game1.tileSize / 2);
        var movesVertically = standTile.Y < footprint.Top || standTile.Y >= footprint.Bottom;
        return movesVertically
            ? Math.Abs(standPoint.X - collisionBounds.Center.X)
            : Math.Abs(standPoint.Y - collisionBounds.Center.Y);
    }

    /// <summary>
    /// Clamps the stand tile into the footprint, so a tile just below a footprint maps to the
    /// footprint tile directly above it.
    /// </summary>
    public Point GetShelfInteractionTile(ShelfState shelf, Point standTile)
    {
        var footprint = GetShelfStandFootprintTiles(shelf);
        return new Point(
            Math.Clamp(standTile.X, footprint.Left, footprint.Right - 1),
            Math.Clamp(standTile.Y, footprint.Top, footprint.Bottom - 1));
    }

    /// <summary>
    /// Falls back to a 1x1 footprint at the anchor when the definition is unknown. Placed collision
    /// bounds are used only when the location resolves.
    /// </summary>
    private Rectangle GetShelfStandFootprintTiles(ShelfState shelf)
    {
        if (!services.Data.Shelves.TryGetValue(shelf.ShelfDefId, out var shelfDef))
            return new Rectangle(shelf.TileX, shelf.TileY, 1, 1);
        var location = TryGetLocationByName(shelf.LocationName);
        var collisionBounds = location is null
            ? GetShelfCollisionBounds(shelfDef, shelf.TileX, shelf.TileY)
            : GetPlacedShelfCollisionBounds(location, shelf, shelfDef);
        return PixelBoundsToTileCenterFootprint(collisionBounds);
    }

    public bool IsNpcPathTileWalkable(StardewValley.GameLocation location, Point tile, StardewValley.Character character)
    {
        if (!location.isTileOnMap(tile.ToVector2()))
            return false;
        // The probe rectangle is inset by one pixel on each side, so it is 62x62 when tiles are 64
        // pixels. Collisions that only touch the tile edges do not block it.
        var bounds = new Rectangle(tile.X * Game1.tileSize + 1, tile.Y * Game1.tileSize + 1, Game1.tileSize - 2, Game1.tileSize - 2);
        return !location.isCollidingPosition(bounds, Game1.viewport, character is StardewValley.Farmer, 0, false, character, true, false, false, true);
    }

    /// <summary>
    /// Removes exactly one unit from the matching batch and builds a single-quantity cart line with
    /// zero base and unit price. Batch item details and freshness are copied onto the line. Returns
    /// false with an empty item when the batch cannot be peeked or its definition is missing.
    /// </summary>
    private bool TryTakeClawMachinePrizeBatch(ShelfState shelf, string batchId, out CustomerCartItem cartItem)
    {
        cartItem = new CustomerCartItem();
        if (!TryPeekShelfBatch(
                shelf,
                (candidate, _) => candidate.BatchId.Equals(batchId, StringComparison.OrdinalIgnoreCase),
                out var batch,
                out var itemDef,
                out var freshnessState)
            || batch is null
            || itemDef is null)
        {
            return false;
        }

        batch.Quantity--;
        // Value tags are recomputed from the batch's ids and data, not copied as stored.
        // ValueTagData goes into a new case-insensitive dictionary, so later edits to the cart
        // line leave the batch untouched.
        var currentValueTags = GetCurrentValueTagIds(batch.ValueTagIds, batch.ValueTagData);
        cartItem = new CustomerCartItem
        {
            LineId = Guid.NewGuid().ToString("N"),
            ItemId = batch.ItemId,
            Quantity = 1,
            BaseUnitPrice = 0,
            UnitPrice = 0,
            IsTargetItem = false,
            SourceShelfInstanceId = shelf.InstanceId,
            BatchId = batch.BatchId,
            SourceBatchSnapshot = CartInventoryRecoveryAlgorithms.CaptureSourceBatch(batch),
            StockedDay = batch.StockedDay,
            ShelfLifeDays = batch.ShelfLifeDays,
            Quality = batch.Quality,
            RecommendedTemperature = batch.RecommendedTemperature,
            StoredTemperature = batch.StoredTemperature,
            PreserveType = batch.PreserveType,
            PreservedItemId = batch.PreservedItemId,
            TintColor = batch.TintColor,
            ColorSameIndexAsParentSheetIndex = batch.ColorSameIndexAsParentSheetIndex,
            ClothingColor = batch.ClothingColor,
            ClothingIsPrismatic = batch.ClothingIsPrismatic,
            FreshnessState = freshnessState,
            ValueTagIds = currentValueTags,
            ValueTagData = new Dictionary<string, string>(batch.ValueTagData, StringComparer.OrdinalIgnoreCase)
        };
        GetShelfSlot(shelf);
        // Ends with RefreshShelfRuntimeState, whereas TrySetShelfPrice ends with
        // PersistShelfState.
        RefreshShelfRuntimeState(shelf);
        return true;
    }
}
