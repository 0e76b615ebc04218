/*
 * Draws shelf furniture whose definition carries a layered render layout, and answers how much
 * stock such a shelf holds and whether one more item fits. TryDrawShelf checks layout kinds in a
 * fixed order. Directional registers, queue counters, claw machines, aquariums and clothing
 * mannequins each get their own draw path, and every other kind draws one whole texture from
 * GetShelfTexture. GetCapacity and CanAddMixedItem also test layout predicates in sequence, and
 * the first match wins, so reordering the checks changes results for any layout that matches more
 * than one predicate. Caches keyed by strings compare case-insensitively. ClearTextureCaches drops
 * generated textures and per-instance state, and InvalidateContentCaches additionally drops
 * everything derived from loaded content.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using CommercializationOfStardewValley.Models;
using StardewModdingAPI.Utilities;
using StardewValley;
using xTile;
using xTile.Dimensions;
using xTile.Layers;
using xTile.Tiles;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace CommercializationOfStardewValley.Services;

public sealed partial class ShelfLayeredStockRenderer
{
    private const int VanillaBigCraftableWidth = 64;
    private const int VanillaBigCraftableHeight = 128;
    private const int MixedRowCount = 4;
    private const int MixedMaxItemsPerRow = 3;
    private const int MixedCanvasHeight = 32;
    private const int ChilledBucketCapacity = 2;
    private const int ChilledBucketFrameSize = 32;
    private const int SquareShelfRowCount = 3;
    /// <summary>
    /// Three rows of up to three items each, so nine items.
    /// </summary>
    private const int SquareShelfCapacity = SquareShelfRowCount * MixedMaxItemsPerRow;
    private const int SquareShelfTopSliceHeight = 9;
    private const int LargeWallShelfCapacity = 9;
    private const int WaterBarrelShelfCapacity = 2;
    private const int WaterBarrelShelfFrameSize = 32;
    private const int WaterBarrelShelfTopOverflow = 4;
    private const int MultiPurposeShelfCapacity = 3;
    private const int MultiPurposeShelfWaterCapacity = 2;
    private const int MultiPurposeShelfFrameWidth = 16;
    private const int MultiPurposeShelfFrameHeight = 32;
    private const int MultiPurposeShelfRenderOffsetPixels = 16;
    private const int MultiPurposeShelfDryBaselineX = 2;
    private const int MultiPurposeShelfDryBaselineY = 19;
    private const int MultiPurposeShelfDryBaselineWidth = 12;
    private const int MultiPurposeShelfWaterSidePadding = 2;
    private const int ExhibitionShelfCapacity = 3;
    private const int FlowerShelfCapacity = 3;
    private const int FlowerShelfFrameWidth = 32;
    private const int FlowerShelfFrameHeight = 48;
    private const int FlowerShelfFrameCount = 6;
    private const int WineCabinetCapacity = 3;
    private const int WineCabinetFrameWidth = 48;
    private const int WineCabinetFrameHeight = 48;
    private const int WineCabinetFrameCount = 5;
    private const int AquariumShelfCapacity = 1;
    private const int AquariumShelfFrameSize = 32;
    private const int AquariumShelfFrameCount = 4;
    private const int LowVegetableShelfCapacity = 3;
    private const int LowVegetableShelfFrameWidth = 16;
    private const int LowVegetableShelfFrameHeight = 32;
    private const int LowVegetableShelfFrameCount = 4;
    private const int LowVegetableShelfItemCropHeight = 12;
    private const int MagicFlowerpotShelfCapacity = 1;
    private const int MagicFlowerpotShelfFrameWidth = 16;
    private const int MagicFlowerpotShelfFrameHeight = 45;
    private const int MagicFlowerpotShelfFrameCount = 4;
    /// <summary>
    /// The magic flowerpot crop box reuses the low vegetable frame size, 16 by 32.
    /// </summary>
    private const int MagicFlowerpotCropWidth = LowVegetableShelfFrameWidth;
    private const int MagicFlowerpotCropHeight = LowVegetableShelfFrameHeight;
    private const int ClothingRackCapacity = 3;
    private const int WallShelfCapacity = 3;
    private const int StarterShelfRowCount = 3;
    /// <summary>
    /// Three rows of three, so nine items.
    /// </summary>
    private const int StarterShelfCapacity = StarterShelfRowCount * MixedMaxItemsPerRow;
    private const int WoodenShelfRowCount = 2;
    private const int WoodenShelfFrontCapacity = 3;
    private const int WoodenShelfBackCapacity = 2;
    /// <summary>
    /// Each row holds three front and two back items, so five per row and ten over both rows.
    /// </summary>
    private const int WoodenShelfRowCapacity = WoodenShelfFrontCapacity + WoodenShelfBackCapacity;
    private const int WoodenShelfCapacity = WoodenShelfRowCount * WoodenShelfRowCapacity;
    private const int WoodenShelfItemSize = 15;
    private const int WoodenShelfFrontTrimPixels = 6;
    /// <summary>
    /// Caps distinct item ids, not total quantity; CanAddMixedItem always accepts more of an id
    /// already stocked.
    /// </summary>
    private const int ClawMachineDistinctCapacity = 10;

    private readonly ServiceHub services;
    /// <summary>
    /// Textures held here are disposed when taken out in ClearTextureCaches, so this renderer owns
    /// them.
    /// </summary>
    private readonly CurrentRevisionCache<ShelfTextureOwner, GeneratedShelfTextureRevision, Texture2D> generatedTextureCache = new(null);
    /// <summary>
    /// Keyed by the slot state object itself, not by a string; emptied with the texture caches.
    /// </summary>
    private readonly Dictionary<ShelfSlotState, CachedShelfStockRenderRevision> shelfStockRevisionCache = new();
    private readonly Dictionary<string, AquariumShelfSheet> aquariumShelfSheetCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AquariumFishRenderData> aquariumFishRenderDataCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-owner fish motion; cleared with the texture caches, so motion restarts after a texture
    /// clear.
    /// </summary>
    private readonly Dictionary<AquariumFishMotionOwner, AquariumFishMotionState> aquariumFishMotionStates = new();
    /// <summary>
    /// Farmers taken out of this cache are discarded without disposal, unlike the generated
    /// textures.
    /// </summary>
    private readonly CurrentRevisionCache<string, GeneratedShelfTextureRevision, Farmer> clothingRackFarmerCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ShelfItemSprite> itemCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ShelfItemSprite> wineBottleCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ShelfBaseSprite> baseCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ShelfBaseSprite> frontCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MixedCanvasLayout> mixedCanvasCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MixedCanvasLayout> starterCanvasCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MixedCanvasLayout> woodenCanvasCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MixedCanvasLayout> wallCanvasCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MixedCanvasLayout> squareCanvasCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MixedCanvasLayout> largeWallCanvasCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MarkerBounds[]> exhibitionMarkerCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FlowerShelfSheet> flowerShelfSheetCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WineCabinetSheet> wineCabinetSheetCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, LowVegetableShelfSheet> lowVegetableShelfSheetCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MagicFlowerpotShelfSheet> magicFlowerpotShelfSheetCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CropSprite> cropSpriteCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Texture2D> drawTextureCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> failedDrawTextureAssets = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> missingDrawAssetWarnings = new(StringComparer.OrdinalIgnoreCase);

    public ShelfLayeredStockRenderer(ServiceHub services)
    {
        this.services = services;
    }

    /// <summary>
    /// Disposes every generated texture before dropping it, then clears the per-slot revisions and
    /// fish motion. The clothing rack farmer cache is emptied by TakeAll and its result ignored.
    /// Content-derived sheets and sprites survive this call.
    /// </summary>
    public void ClearTextureCaches()
    {
        foreach (Texture2D texture in generatedTextureCache.TakeAll())
            DisposeOwnedTexture(texture);
        shelfStockRevisionCache.Clear();
        aquariumFishMotionStates.Clear();
        clothingRackFarmerCache.TakeAll();
    }

    /// <summary>
    /// Starts with ClearTextureCaches so generated textures are disposed, then empties every cache
    /// built from loaded content, including the failed-asset and warning sets, so later lookups
    /// begin from an empty state.
    /// </summary>
    public void InvalidateContentCaches()
    {
        ClearTextureCaches();
        aquariumShelfSheetCache.Clear();
        aquariumFishRenderDataCache.Clear();
        itemCache.Clear();
        wineBottleCache.Clear();
        baseCache.Clear();
        frontCache.Clear();
        mixedCanvasCache.Clear();
        starterCanvasCache.Clear();
        woodenCanvasCache.Clear();
        wallCanvasCache.Clear();
        squareCanvasCache.Clear();
        largeWallCanvasCache.Clear();
        exhibitionMarkerCache.Clear();
        flowerShelfSheetCache.Clear();
        wineCabinetSheetCache.Clear();
        lowVegetableShelfSheetCache.Clear();
        magicFlowerpotShelfSheetCache.Clear();
        cropSpriteCache.Clear();
        drawTextureCache.Clear();
        failedDrawTextureAssets.Clear();
        missingDrawAssetWarnings.Clear();
    }

    /// <summary>
    /// Null entries are skipped, and any exception from Dispose is swallowed, so the foreach in
    /// ClearTextureCaches keeps disposing the remaining textures instead of stopping at the first
    /// failure.
    /// </summary>
    private static void DisposeOwnedTexture(Texture2D texture)
    {
        if (texture is null)
            return;
        try
        {
            texture.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns false when the definition has no layered layout, or when a dedicated path cannot
    /// load its texture. The caller presumably falls back to another draw in that case. The
    /// dedicated checks run before the generic texture path, and the first matching kind handles
    /// the draw.
    /// </summary>
    public bool TryDrawShelf(SpriteBatch b, StardewValley.Object obj, ShelfState shelf, ShelfDef shelfDef, ShelfSlotState slot, int x, int y, float alpha)
    {
        ShelfLayeredRenderLayout? layout = shelfDef.LayeredRender;
        if (layout is null)
            return false;

        if (IsDirectionalRegister(layout))
            return DrawDirectionalRegister(b, shelf, layout, x, y, alpha);

        if (IsQueueCounter(layout) || IsClawMachine(layout))
            return DrawStaticShelfObject(b, layout, x, y, alpha);

        if (IsAquariumShelfSequence(layout))
            return DrawAquariumShelf(b, shelf, layout, slot, x, y, alpha);

        if (IsClothingMannequinShelf(layout))
            return DrawClothingMannequinShelf(b, shelf, shelfDef, layout, slot, x, y, alpha);

        // Generic path: the generated texture's full pixel size decides the destination rectangle,
        // so no source rectangle is passed to Draw.
        Texture2D texture = GetShelfTexture(shelf, shelfDef, layout, slot);
        Rectangle destination = GetWorldDestination(x, y, texture.Width, texture.Height, layout);
        // Only the definition with this id is grown by the object's current scale; all other
        // shelves keep their unscaled destination.
        if (shelfDef.Id.Equals("queue-counter-1", StringComparison.OrdinalIgnoreCase))
            destination = ApplyVanillaMachineScale(destination, obj.getScale());
        // The same offset moves both the draw position and the layer depth, so a multi-purpose
        // shelf pushed down also sorts as if it stood lower.
        int renderOffsetPixels = 0;
        if (IsMultiPurposeShelf(layout))
        {
            renderOffsetPixels = GetMultiPurposeShelfRenderOffset(obj, shelf, shelfDef);
            destination.Offset(0, renderOffsetPixels);
        }
        float layerDepth = GetVanillaBigCraftableLayer(x, y, renderOffsetPixels);
        // Alpha is clamped to 0..1 before tinting, so out-of-range fades never overflow the white
        // tint.
        b.Draw(texture, destination, null, Color.White * Math.Clamp(alpha, 0f, 1f), 0f, Vector2.Zero, SpriteEffects.None, layerDepth);
        return true;
    }

    /// <summary>
    /// Grows the box by four times the scale, centred horizontally, with the bottom edge kept
    /// fixed. For example, scale (2, 3) gives an extra (8, 12): X moves left 4, width grows 8, Y
    /// moves up 6 and height grows 6, so Y plus Height is unchanged.
    /// </summary>
    private static Rectangle ApplyVanillaMachineScale(Rectangle destination, Vector2 scale)
    {
        Vector2 extraSize = scale * 4f;
        return new Rectangle(
            (int)(destination.X - extraSize.X / 2f),
            (int)(destination.Y - extraSize.Y / 2f),
            (int)(destination.Width + extraSize.X),
            (int)(destination.Height + extraSize.Y / 2f));
    }

    /// <summary>
    /// Returns a fixed capacity per known layout kind, checked in order. Registers and queue
    /// counters may report zero, because they use Math.Max(0, …). A shelf with no layout or no rows
    /// reports at least one.
    /// </summary>
    public int GetCapacity(ShelfDef shelfDef, CosItemDef? item)
    {
        ShelfLayeredRenderLayout? layout = shelfDef.LayeredRender;
        if (layout is null)
            return Math.Max(1, shelfDef.Capacity);
        if (IsMixedCanvasRows(layout))
            return MixedRowCount * MixedMaxItemsPerRow;
        if (IsChilledBucket(layout))
            return ChilledBucketCapacity;
        if (IsSquareShelfRows(layout))
            return SquareShelfCapacity;
        if (IsLargeWallShelfRows(layout))
            return LargeWallShelfCapacity;
        if (IsWaterBarrelShelf(layout))
            return WaterBarrelShelfCapacity;
        if (IsMultiPurposeShelf(layout))
            return MultiPurposeShelfCapacity;
        if (IsExhibitionShelf(layout))
            return ExhibitionShelfCapacity;
        if (IsFlowerShelfSequence(layout))
            return FlowerShelfCapacity;
        if (IsWineCabinetSequence(layout))
            return WineCabinetCapacity;
        if (IsAquariumShelfSequence(layout))
            return AquariumShelfCapacity;
        if (IsLowVegetableShelfSequence(layout))
            return LowVegetableShelfCapacity;
        if (IsMagicFlowerpotShelfSequence(layout))
            return MagicFlowerpotShelfCapacity;
        if (IsClothingMannequinShelf(layout))
            return ClothingRackCapacity;
        if (IsWallShelfRows(layout))
            return WallShelfCapacity;
        if (IsStarterCanvasRows(layout))
            return StarterShelfCapacity;
        if (IsWoodenShelfRows(layout))
            return WoodenShelfCapacity;
        // Unlike the no-layout case, a non-positive definition capacity yields zero here rather
        // than one.
        if (IsDirectionalRegister(layout))
            return Math.Max(0, shelfDef.Capacity);
        if (IsQueueCounter(layout))
            return Math.Max(0, shelfDef.Capacity);
        if (IsClawMachine(layout))
            return ClawMachineDistinctCapacity;
        if (layout.Rows.Length == 0)
            return Math.Max(1, shelfDef.Capacity);

        // Generic rows: each fixed-slot row adds one, and each other row adds twice its per-layer
        // capacity for the item's sprite size. For example, two fixed rows plus one row fitting
        // three sprites give 1 + 1 + 3 × 2 = 8.
        int capacity = 0;
        ShelfItemSprite? dimensionSprite = null;
        foreach (ShelfLayeredRenderRow row in GetScaledRows(layout))
        {
            if (row.FixedItemSlot)
            {
                capacity++;
                continue;
            }

            // The sprite is looked up lazily, once, and only if some row is not a fixed slot.
            dimensionSprite ??= GetItemSprite(item, false);
            capacity += GetRowLayerCapacity(layout, row, dimensionSprite.Value) * 2;
        }

        return Math.Max(1, capacity);
    }

    /// <summary>
    /// Returns false for shelves without a layout and for layout kinds not handled below. Kinds
    /// with packing rules answer by building a trial plan that includes the new item, and the plan
    /// is discarded.
    /// </summary>
    public bool CanAddMixedItem(ShelfState shelf, ShelfDef shelfDef, ShelfSlotState slot, CosItemDef item)
    {
        ShelfLayeredRenderLayout? layout = shelfDef.LayeredRender;
        if (layout is null)
            return false;

        // Requires the bucket to be watered and holds at most two items.
        if (IsChilledBucket(layout))
            return services.Store.IsChilledBucketWatered(shelf) && slot.Quantity < ChilledBucketCapacity;

        if (IsSquareShelfRows(layout))
        {
            // int.MaxValue keeps every stocked unit in the trial list, so the plan is tested
            // against the full stock plus the candidate.
            List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, int.MaxValue);
            units.Add(new MixedRenderUnit(item.Id, item, false, null));
            return TryCreateBaselinePlan(
                shelf.InstanceId,
                GetSquareShelfRows(layout),
                units,
                out _);
        }

        if (IsLargeWallShelfRows(layout))
        {
            List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, int.MaxValue);
            units.Add(new MixedRenderUnit(item.Id, item, false, null));
            return TryCreateBaselinePlan(
                shelf.InstanceId,
                GetLargeWallShelfRows(layout),
                units,
                out _);
        }

        // Water barrels accept items only while watered, and hold at most two.
        if (IsWaterBarrelShelf(layout))
            return services.Store.IsShelfWatered(shelf) && slot.Quantity < WaterBarrelShelfCapacity;

        if (IsMultiPurposeShelf(layout))
        {
            // Watered, the shelf holds two items of any kind. Dry, it holds three, and only when
            // every non-empty batch is already this item's id.
            bool watered = services.Store.IsShelfWatered(shelf);
            if (watered)
                return slot.Quantity < MultiPurposeShelfWaterCapacity;
            return slot.Quantity < MultiPurposeShelfCapacity
                && !slot.Batches.Any(batch => batch.Quantity > 0 && !batch.ItemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
        }

        if (IsExhibitionShelf(layout))
        {
            // Rejects an id already on display, so the exhibition shelf shows up to three
            // different items.
            return slot.Quantity < ExhibitionShelfCapacity
                && !slot.Batches.Any(batch => batch.Quantity > 0 && batch.ItemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase));
        }

        if (IsFlowerShelfSequence(layout))
            return slot.Quantity < FlowerShelfCapacity;
        if (IsWineCabinetSequence(layout))
            return slot.Quantity < WineCabinetCapacity;
        if (IsAquariumShelfSequence(layout))
            return slot.Quantity < AquariumShelfCapacity;
        if (IsLowVegetableShelfSequence(layout))
            return slot.Quantity < LowVegetableShelfCapacity;
        if (IsMagicFlowerpotShelfSequence(layout))
            return slot.Quantity < MagicFlowerpotShelfCapacity;
        if (IsClothingMannequinShelf(layout))
            return CanAddClothingRackItem(slot, item);
        if (IsWallShelfRows(layout))
            return slot.Quantity < WallShelfCapacity;
        if (IsWoodenShelfRows(layout))
            return slot.Quantity < WoodenShelfCapacity;
        if (IsClawMachine(layout))
        {
            // A claw machine always takes more of an id it already stocks. A new id is accepted
            // only while fewer than ten non-empty batches exist.
            if (slot.Batches.Any(batch => batch.Quantity > 0 && batch.ItemId.Equals(item.Id, StringComparison.OrdinalIgnoreCase)))
                return true;
            return slot.Batches.Count(batch => batch.Quantity > 0) < ClawMachineDistinctCapacity;
        }
        // Fixed-slot mixed shelves compare quantity against the generic row capacity for this
        // item.
        if (IsMixedFixedSlotShelf(shelfDef, layout))
            return slot.Quantity < GetCapacity(shelfDef, item);
        // Only mixed canvas and starter canvas layouts reach the plan check below; anything else
        // is refused.
        if (!IsMixedCanvasRows(layout) && !IsStarterCanvasRows(layout))
            return false;

        // Starter layouts use their own plan builder, and plain mixed canvases use the mixed plan.
        List<MixedRenderUnit> candidate = BuildMixedRenderUnits(slot, int.MaxValue);
        candidate.Add(new MixedRenderUnit(item.Id, item, false, null));
        return IsStarterCanvasRows(layout)
            ? TryCreateStarterPlan(shelf.InstanceId, layout, candidate, out _)
            : TryCreateMixedPlan(shelf.InstanceId, layout, candidate, out _);
    }

    /// <summary>
    /// Draws a register frame for a facing direction outside the shelf draw path. Returns false
    /// when the layout is not a register or its texture fails to load.
    /// </summary>
    public bool TryDrawDirectionalRegisterItem(
        SpriteBatch b,
        ShelfDef shelfDef,
        int facingDirection,
        Vector2 location,
        float scaleSize,
        float transparency,
        Color color,
        float layerDepth,
        bool menuDraw)
    {
        ShelfLayeredRenderLayout? layout = shelfDef.LayeredRender;
        if (layout is null || !IsDirectionalRegister(layout))
            return false;

        if (!TryLoadDrawTexture(layout.WorldTextureAsset, "directional-register-menu", out Texture2D? texture) || texture is null)
            return false;

        (Rectangle source, SpriteEffects flip) = GetDirectionalRegisterFrame(texture, facingDirection);
        // Menu draws pivot on the frame centre and shift by 32 pixels times scaleSize, at half the
        // world scale (2 against 4). For example, with scaleSize 1 the frame is centred at
        // location + (32, 32), drawn at 2×.
        Vector2 origin = menuDraw ? new Vector2(source.Width / 2f, source.Height / 2f) : Vector2.Zero;
        Vector2 drawLocation = menuDraw
            ? location + new Vector2(32f, 32f) * scaleSize
            : location;
        float drawScale = (menuDraw ? 2f : 4f) * scaleSize;
        b.Draw(texture, drawLocation, source, color * Math.Clamp(transparency, 0f, 1f), 0f, origin, drawScale, flip, layerDepth);
        return true;
    }

    /// <summary>
    /// Same frame choice and placement as the shelf-driven register draw, but the facing direction
    /// is passed in instead of being read from shelf state.
    /// </summary>
    public bool TryDrawDirectionalRegisterAtTile(
        SpriteBatch b,
        ShelfDef shelfDef,
        int facingDirection,
        int x,
        int y,
        float alpha)
    {
        ShelfLayeredRenderLayout? layout = shelfDef.LayeredRender;
        if (layout is null || !IsDirectionalRegister(layout))
            return false;
        if (!TryLoadDrawTexture(layout.WorldTextureAsset, "directional-register-world", out Texture2D? texture) || texture is null)
            return false;

        (Rectangle source, SpriteEffects flip) = GetDirectionalRegisterFrame(texture, facingDirection);
        // The selected frame's size, not the whole sheet, sets the destination size.
        Rectangle destination = GetWorldDestination(x, y, source.Width, source.Height, layout);
        float layerDepth = GetVanillaBigCraftableLayer(x, y, 0);
        b.Draw(texture, destination, source, Color.White * Math.Clamp(alpha, 0f, 1f), 0f, Vector2.Zero, flip, layerDepth);
        return true;
    }

    private bool DrawDirectionalRegister(
        SpriteBatch b,
        ShelfState shelf,
        ShelfLayeredRenderLayout layout,
        int x,
        int y,
        float alpha)
    {
        // A load failure returns false, letting TryDrawShelf report that nothing was drawn.
        if (!TryLoadDrawTexture(layout.WorldTextureAsset, "directional-register-layered", out Texture2D? texture) || texture is null)
            return false;

        (Rectangle source, SpriteEffects flip) frame = GetDirectionalRegisterFrame(texture, shelf.FacingDirection);
        Rectangle destination = GetWorldDestination(x, y, frame.source.Width, frame.source.Height, layout);
        float layerDepth = GetVanillaBigCraftableLayer(x, y, 0);
        b.Draw(texture, destination, frame.source, Color.White * Math.Clamp(alpha, 0f, 1f), 0f, Vector2.Zero, frame.flip, layerDepth);
        return true;
    }

    private bool DrawStaticShelfObject(
        SpriteBatch b,
        ShelfLayeredRenderLayout layout,
        int x,
        int y,
        float alpha)
    {
        if (!TryLoadDrawTexture(layout.WorldTextureAsset, "static-shelf-object", out Texture2D? texture) || texture is null)
            return false;

        // A non-positive layout size means the whole texture; any size is clamped into 1..texture
        // size. For example, a 48-pixel-wide texture with SourceWidth 0 or 100 gives 48, and with
        // 20 gives 20.
        int sourceWidth = Math.Max(1, Math.Min(layout.SourceWidth > 0 ? layout.SourceWidth : texture.Width, texture.Width));
        int sourceHeight = Math.Max(1, Math.Min(layout.SourceHeight > 0 ? layout.SourceHeight : texture.Height, texture.Height));
        // The source is always anchored at the texture's top-left corner.
        Rectangle source = new(0, 0, sourceWidth, sourceHeight);
        Rectangle destination = GetWorldDestination(x, y, source.Width, source.Height, layout);
        float layerDepth = GetVanillaBigCraftableLayer(x, y, 0);
        b.Draw(texture, destination, source, Color.White * Math.Clamp(alpha, 0f, 1f), 0f, Vector2.Zero, SpriteEffects.None, layerDepth);
        return true;
    }

    private bool DrawAquariumShelf(
        SpriteBatch b,
        ShelfState shelf,
        ShelfLayeredRenderLayout layout,
        ShelfSlotState slot,
        int x,
        int y,
        float alpha)
    {
        // The aquarium draws layered frames from one sheet, all into the same 32-pixel
        // destination, with small layer depth steps deciding their order.
        AquariumShelfSheet sheet = GetAquariumShelfSheet(layout);
        Rectangle destination = GetWorldDestination(x, y, AquariumShelfFrameSize, AquariumShelfFrameSize, layout);
        float layerDepth = GetVanillaBigCraftableLayer(x, y, 0);
        float resolvedAlpha = Math.Clamp(alpha, 0f, 1f);
        // Frame 0 is drawn first at the base depth, under everything else.
        DrawAquariumFrame(b, sheet.Texture, destination, 0, resolvedAlpha, layerDepth);
        // Capacity is one, so only the first stocked unit is drawn as a fish; an empty slot draws
        // just the frames.
        if (TryGetFirstMixedRenderUnit(slot, out MixedRenderUnit unit))
        {
            // The fish sits just above the base frame, inside the sheet's water bounds. Its depth
            // is capped at 1 so it stays in SpriteBatch's valid range.
            DrawAquariumFish(
                b,
                unit,
                shelf,
                sheet.WaterBounds,
                destination,
                0,
                resolvedAlpha,
                Math.Min(1f, layerDepth + 0.00002f));
        }
        // Frame 2 goes over the fish at 65% of the alpha, and frame 3 is drawn last at full alpha.
        // Their increasing depth offsets keep this order under depth sorting.
        DrawAquariumFrame(b, sheet.Texture, destination, 2, resolvedAlpha * 0.65f, Math.Min(1f, layerDepth + 0.00005f));
        DrawAquariumFrame(b, sheet.Texture, destination, 3, resolvedAlpha, Math.Min(1f, layerDepth + 0.00006f));
        return true;
    }
}
