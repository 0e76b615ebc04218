/*
 * Builds and caches composite shelf textures that show a slot's stock, and draws a clothing-rack
 * mannequin with a dressed farmer on top. GetShelfTexture tests layout predicates in a fixed order
 * and hands off to the first matching builder; otherwise it uses the generic row renderer. Every
 * builder first computes a GeneratedShelfTextureRevision and returns the cached texture for the
 * shelf's owner key when that revision still matches. On a miss it copies base pixels into a fresh
 * buffer, paints item sprites, creates a texture and stores it, disposing whatever texture it
 * replaced. Stock digests are memoized per slot, and loaded mod-content textures are cached by
 * asset name, with failed names remembered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

public sealed partial class ShelfLayeredStockRenderer
{
    /// <summary>
    /// Returns false without drawing anything when the mannequin sheet cannot be loaded, so the
    /// caller knows no custom draw happened. Otherwise it draws one sheet frame at vanilla
    /// big-craftable depth, then a posed farmer just in front of it.
    /// </summary>
    private bool DrawClothingMannequinShelf(
        SpriteBatch b,
        ShelfState shelf,
        ShelfDef shelfDef,
        ShelfLayeredRenderLayout layout,
        ShelfSlotState slot,
        int x,
        int y,
        float alpha)
    {
        // A blank PositionTextureAsset falls back to WorldTextureAsset.
        string assetName = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? layout.WorldTextureAsset
            : layout.PositionTextureAsset;
        if (!TryLoadDrawTexture(assetName, "clothing-rack", out Texture2D mannequinSheet) || mannequinSheet is null)
            return false;

        // Frame size is the layout source size, clamped to the sheet and to at least 1 pixel. For
        // example, SourceWidth 32 on a 16-pixel-wide sheet gives a 16-pixel frame.
        int frameWidth = Math.Max(1, Math.Min(layout.SourceWidth, mannequinSheet.Width));
        int frameHeight = Math.Max(1, Math.Min(layout.SourceHeight, mannequinSheet.Height));
        bool female = IsFemaleClothingRack(shelfDef);
        // Female racks use the second frame column, starting at x = frameWidth. If the sheet has
        // no second column, the source falls back to the first. For example, a 16-wide sheet with
        // 16-wide frames gives Right = 32 > 16, so X resets to 0.
        Rectangle source = new(female ? frameWidth : 0, 0, frameWidth, frameHeight);
        if (source.Right > mannequinSheet.Width)
            source.X = 0;

        Rectangle destination = GetWorldDestination(x, y, frameWidth, frameHeight, layout);
        float vanillaDepth = GetVanillaBigCraftableLayer(x, y, 0);
        b.Draw(mannequinSheet, destination, source, Color.White * Math.Clamp(alpha, 0f, 1f), 0f, Vector2.Zero, SpriteEffects.None, vanillaDepth);

        Farmer outfitFarmer = GetClothingRackFarmer(shelf, shelfDef, layout, slot);
        // Places the farmer on the rack's tile in world pixels, with a vertical nudge of +12 for
        // female racks (-4 + 16) and +16 for male racks (-4 + 20).
        outfitFarmer.position.Value = new Vector2(
            x * VanillaBigCraftableWidth,
            y * VanillaBigCraftableWidth - 4 + (female ? 16 : 20));
        outfitFarmer.faceDirection(Game1.down);
        outfitFarmer.FarmerSprite.PauseForSingleAnimation = true;
        // The layer depth is 0.0001 above the mannequin sheet and capped at 1, so the outfit sorts
        // in front of the rack. Alpha uses the same 0..1 clamp as the sheet draw.
        outfitFarmer.FarmerRenderer.draw(
            b,
            outfitFarmer.FarmerSprite,
            outfitFarmer.FarmerSprite.SourceRect,
            outfitFarmer.getLocalPosition(Game1.viewport),
            new Vector2(0f, outfitFarmer.GetBoundingBox().Height),
            Math.Min(1f, vanillaDepth + 0.0001f),
            Color.White * Math.Clamp(alpha, 0f, 1f),
            0f,
            outfitFarmer);

        return true;
    }

    /// <summary>
    /// Looks up the name cache first, then the failed-name set, and only then loads from mod
    /// content. A failure is recorded permanently for this instance, so that asset is never
    /// retried. On every false return the out texture is null, so callers must check the result.
    /// </summary>
    private bool TryLoadDrawTexture(string asset, string context, out Texture2D texture)
    {
        texture = null!;
        if (string.IsNullOrWhiteSpace(asset))
            return false;

        if (this.drawTextureCache.TryGetValue(asset, out Texture2D? cached))
        {
            if (!cached.IsDisposed)
            {
                texture = cached;
                return true;
            }

            // A disposed cached texture is evicted and the method falls through to a fresh load,
            // unless the name is already in the failed set.
            this.drawTextureCache.Remove(asset);
        }

        if (this.failedDrawTextureAssets.Contains(asset))
            return false;

        try
        {
            texture = this.services.Helper.ModContent.Load<Texture2D>(asset);
            this.drawTextureCache[asset] = texture;
            return true;
        }
        catch (Exception ex)
        {
            this.failedDrawTextureAssets.Add(asset);
            // The warning key combines context and asset, so each asset is logged at most once per
            // context even though loading is attempted only once.
            string warningKey = context + ":" + asset;
            if (this.missingDrawAssetWarnings.Add(warningKey))
                this.services.Monitor.Log($"COS draw asset missing; skipped custom draw: context={context}, asset={asset}, error={ex.GetType().Name}: {ex.Message}", LogLevel.Warn);
            return false;
        }
    }

    /// <summary>
    /// The first predicate that matches wins, so a layout satisfying several predicates always gets
    /// the earlier builder; reordering these checks changes which renderer a shelf uses. Layouts
    /// matching none fall through to the generic layered-row path below, which uses the same
    /// revision cache.
    /// </summary>
    private Texture2D GetShelfTexture(
        ShelfState shelf,
        ShelfDef shelfDef,
        ShelfLayeredRenderLayout layout,
        ShelfSlotState slot)
    {
        if (IsMixedCanvasRows(layout)) return GetMixedShelfTexture(shelf, shelfDef, layout, slot);
        if (IsChilledBucket(layout)) return GetChilledBucketTexture(shelf, shelfDef, layout, slot);
        if (IsSquareShelfRows(layout)) return GetSquareShelfTexture(shelf, shelfDef, layout, slot);
        if (IsLargeWallShelfRows(layout)) return GetLargeWallShelfTexture(shelf, shelfDef, layout, slot);
        if (IsWaterBarrelShelf(layout)) return GetWaterBarrelShelfTexture(shelf, shelfDef, layout, slot);
        if (IsMultiPurposeShelf(layout)) return GetMultiPurposeShelfTexture(shelf, shelfDef, layout, slot);
        if (IsExhibitionShelf(layout)) return GetExhibitionShelfTexture(shelf, shelfDef, layout, slot);
        if (IsFlowerShelfSequence(layout)) return GetFlowerShelfTexture(shelf, shelfDef, layout, slot);
        if (IsWineCabinetSequence(layout)) return GetWineCabinetTexture(shelf, shelfDef, layout, slot);
        if (IsLowVegetableShelfSequence(layout)) return GetLowVegetableShelfTexture(shelf, shelfDef, layout, slot);
        if (IsMagicFlowerpotShelfSequence(layout)) return GetMagicFlowerpotShelfTexture(shelf, shelfDef, layout, slot);
        if (IsWallShelfRows(layout)) return GetWallShelfTexture(shelf, shelfDef, layout, slot);
        if (IsStarterCanvasRows(layout)) return GetStarterShelfTexture(shelf, shelfDef, layout, slot);
        if (IsWoodenShelfRows(layout)) return GetWoodenShelfTexture(shelf, shelfDef, layout, slot);
        if (IsMixedFixedSlotShelf(shelfDef, layout)) return GetMixedFixedSlotShelfTexture(shelf, shelfDef, layout, slot);
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
            return cached;
        // An empty or negative slot draws no item, and its negative quantity is treated as zero.
        string itemId = slot.Quantity > 0 ? slot.ItemId : "";
        int quantity = Math.Max(0, slot.Quantity);
        // The item sprite is chilled when any batch with positive quantity is stored as Chilled,
        // compared case-insensitively.
        bool chilled = slot.Batches.Any(batch =>
            batch.Quantity > 0
            && batch.StoredTemperature.Equals("Chilled", StringComparison.OrdinalIgnoreCase));

        ShelfBaseSprite baseSprite = GetBaseSprite(layout);
        // Drawing happens on a copy, so the shared base sprite pixels stay untouched for later
        // builds.
        Color[] result = new Color[baseSprite.Pixels.Length];
        Array.Copy(baseSprite.Pixels, result, result.Length);
        var scaledRows = GetScaledRows(layout);

        // Items are painted only when stock exists and the store resolves the item definition.
        // Otherwise the texture is the base sprite plus the front layer.
        if (quantity > 0 && this.services.Store.TryResolveStockItemDef(itemId, out CosItemDef? def) && def is not null)
        {
            ShelfItemSprite itemSprite = GetItemSprite(def, chilled);
            RowDrawPlan[] plans = CreateRowPlans(layout, scaledRows, itemSprite, quantity, result, baseSprite.Width, baseSprite.Height);
            // The lower cropped pass runs for every row before any upper full pass, and both
            // passes share reservedPixels. Marks left by the first pass are therefore visible to
            // the second.
            bool[] reservedPixels = new bool[result.Length];
            foreach (RowDrawPlan plan in plans)
                DrawLowerCroppedItems(result, reservedPixels, baseSprite.Width, baseSprite.Height, itemSprite, layout, plan);
            foreach (RowDrawPlan plan in plans)
                DrawUpperFullItems(result, reservedPixels, baseSprite.Width, baseSprite.Height, itemSprite, plan);
        }

        // The front layer goes on last so it overlays the items; offset 0 because this canvas has
        // no extra top rows.
        DrawFrontLayer(result, baseSprite.Width, baseSprite.Height, layout, 0);
        Texture2D texture = CreateTexture(baseSprite.Width, baseSprite.Height, result);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Uses the shelf's own summary version when the store index has one, otherwise the global
    /// index version. The cache is keyed by the slot object. A hit needs the same index version,
    /// quantity, batch count and item id (ordinal). Batch-field changes that leave all four
    /// unchanged reuse the cached digest until the index version moves.
    /// </summary>
    private ShelfStockRenderRevision GetShelfStockRenderRevision(ShelfState shelf, ShelfSlotState slot)
    {
        long indexVersion = this.services.ShopSimulation.StoreIndex.Version;
        if (this.services.ShopSimulation.StoreIndex.TryGetSummary(shelf.InstanceId, out ShelfSummary? summary) && summary is not null)
            indexVersion = summary.Version;
        if (this.shelfStockRevisionCache.TryGetValue(slot, out CachedShelfStockRenderRevision cached)
            && cached.ShelfIndexVersion == indexVersion
            && cached.Quantity == slot.Quantity
            && cached.BatchCount == slot.Batches.Count
            && cached.ItemId.Equals(slot.ItemId, StringComparison.Ordinal))
        {
            return cached.Revision;
        }

        ShelfStockRenderRevision revision = ComputeShelfStockRenderRevision(slot);
        this.shelfStockRevisionCache[slot] = new CachedShelfStockRenderRevision(
            indexVersion,
            slot.ItemId,
            slot.Quantity,
            slot.Batches.Count,
            revision);
        return revision;
    }

    /// <summary>
    /// Hashes the slot item id and quantity, then every batch with positive quantity field by
    /// field. Empty batches affect neither the digest nor the counts. For example, batches of 3, 0
    /// and 2 give batchCount 2 and totalQuantity 5, which can differ from slot.Quantity.
    /// </summary>
    private static ShelfStockRenderRevision ComputeShelfStockRenderRevision(ShelfSlotState slot)
    {
        var builder = new ShelfRevisionBuilder();
        builder.Add(slot.ItemId);
        builder.Add(slot.Quantity);
        int totalQuantity = 0;
        int batchCount = 0;
        foreach (ShelfStockBatchState batch in slot.Batches)
        {
            if (batch.Quantity <= 0)
                continue;
            batchCount++;
            totalQuantity += batch.Quantity;
            builder.Add(batch.ItemId);
            builder.Add(batch.Quantity);
            // Temperature is folded to a bool, so any casing of Chilled hashes the same as the
            // chilled check used for drawing.
            builder.Add(batch.StoredTemperature.Equals("Chilled", StringComparison.OrdinalIgnoreCase));
            builder.Add(batch.PreserveType);
            builder.Add(batch.PreservedItemId);
            builder.Add(batch.TintColor);
            builder.Add(batch.ColorSameIndexAsParentSheetIndex);
            builder.Add(batch.ClothingColor);
            builder.Add(batch.ClothingIsPrismatic);
        }
        (ulong digestHigh, ulong digestLow) = builder.Finish();
        return new ShelfStockRenderRevision(digestHigh, digestLow, totalQuantity, batchCount);
    }

    /// <summary>
    /// Gathers every input that changes the generated pixels: shelf id, stock digest, watered flag,
    /// layout version, scale, the four asset names and front alpha. Any difference causes a
    /// rebuild. Scale is at least 1, and FrontAlpha is clamped to 0..1 and scaled to 0..255 before
    /// ToByte; for example, 0.5 becomes 127.5.
    /// </summary>
    private GeneratedShelfTextureRevision GetGeneratedTextureRevision(ShelfState shelf, ShelfDef shelfDef, ShelfLayeredRenderLayout layout, ShelfSlotState slot, bool watered = false)
    {
        return new GeneratedShelfTextureRevision(
            shelfDef.Id,
            GetShelfStockRenderRevision(shelf, slot),
            watered,
            layout.LayoutVersion,
            Math.Max(1, layout.CompositeScale),
            layout.WorldTextureAsset,
            layout.EmptyTextureAsset,
            layout.PositionTextureAsset,
            layout.FrontTextureAsset,
            ToByte(Math.Clamp(layout.FrontAlpha, 0f, 1f) * 255f));
    }

    /// <summary>
    /// One cache entry exists per shelf instance and render mode, with a blank mode treated as
    /// LayeredRows. A new revision for the same owner therefore replaces the old texture rather
    /// than adding another.
    /// </summary>
    private static ShelfTextureOwner GetTextureOwner(ShelfState shelf, ShelfLayeredRenderLayout layout)
    {
        string mode = string.IsNullOrWhiteSpace(layout.RenderMode) ? "LayeredRows" : layout.RenderMode;
        return new ShelfTextureOwner(shelf.InstanceId, mode);
    }

    private bool TryGetGeneratedTexture(
        ShelfState shelf,
        ShelfLayeredRenderLayout layout,
        GeneratedShelfTextureRevision revision,
        out Texture2D texture)
    {
        ShelfTextureOwner owner = GetTextureOwner(shelf, layout);
        // A hit needs a matching revision and a texture that is not disposed.
        if (this.generatedTextureCache.TryGet(owner, revision, out texture) && !texture.IsDisposed)
            return true;
        // A disposed entry is removed so the caller's rebuild stores a live texture in its place.
        if (texture is not null && texture.IsDisposed)
            this.generatedTextureCache.Remove(owner, out _);
        texture = null!;
        return false;
    }

    /// <summary>
    /// When Set reports that it replaced a different texture instance, that texture is disposed.
    /// Nothing outside the cache should keep references to generated textures across rebuilds.
    /// </summary>
    private Texture2D StoreGeneratedTexture(
        ShelfState shelf,
        ShelfLayeredRenderLayout layout,
        GeneratedShelfTextureRevision revision,
        Texture2D texture)
    {
        ShelfTextureOwner owner = GetTextureOwner(shelf, layout);
        if (this.generatedTextureCache.Set(owner, revision, texture, out Texture2D? previous)
            && !ReferenceEquals(previous, texture))
        {
            DisposeOwnedTexture(previous!);
        }
        return texture;
    }

    /// <summary>
    /// Fills rows flagged FixedItemSlot one unit per slot. Units beyond the number of fixed slots
    /// are not drawn, and int.MaxValue means the unit list itself is uncapped.
    /// </summary>
    private Texture2D GetMixedFixedSlotShelfTexture(
        ShelfState shelf,
        ShelfDef shelfDef,
        ShelfLayeredRenderLayout layout,
        ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
            return cached;
        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, int.MaxValue);
        ShelfBaseSprite baseSprite = GetBaseSprite(layout);
        Color[] result = new Color[baseSprite.Pixels.Length];
        Array.Copy(baseSprite.Pixels, result, result.Length);

        // Slots are ordered top to bottom, then left to right, so the first unit lands in the
        // top-left slot.
        ShelfLayeredRenderRow[] slots = GetScaledRows(layout)
            .Where(row => row.FixedItemSlot)
            .OrderBy(row => row.PlacementArea.Y)
            .ThenBy(row => row.PlacementArea.X)
            .ToArray();
        for (int index = 0; index < units.Count && index < slots.Length; index++)
        {
            ShelfItemSprite sprite = GetItemSprite(units[index].Item, units[index].Chilled);
            DrawFixedSlotItem(result, baseSprite.Width, baseSprite.Height, sprite, slots[index].PlacementArea);
        }

        DrawFrontLayer(result, baseSprite.Width, baseSprite.Height, layout, 0);
        Texture2D texture = CreateTexture(baseSprite.Width, baseSprite.Height, result);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// The canvas is taller than the base sprite by the rows' top overflow, so items may rise above
    /// it. For example, a 32×48 base with overflow 8 gives a 32×56 canvas with the base starting at
    /// row 8.
    /// </summary>
    private Texture2D GetMixedShelfTexture(
        ShelfState shelf,
        ShelfDef shelfDef,
        ShelfLayeredRenderLayout layout,
        ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
            return cached;
        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, int.MaxValue);
        ShelfBaseSprite baseSprite = GetBaseSprite(layout);
        MixedCanvasRow[] rows = GetMixedCanvasRows(layout);
        int topOverflow = GetMixedTopOverflow(rows);
        int width = baseSprite.Width;
        int height = baseSprite.Height + topOverflow;
        Color[] result = new Color[width * height];
        CopyPixels(baseSprite.Pixels, baseSprite.Width, baseSprite.Height, result, width, height, 0, topOverflow);

        if (units.Count > 0)
        {
            // The plans from the out parameter are drawn, using the shelf instance id along with
            // the layout and units.
            TryCreateMixedPlan(shelf.InstanceId, layout, units, out MixedRowPlan[] plans);
            foreach (MixedRowPlan plan in plans)
                DrawMixedRow(result, width, height, plan, topOverflow);
        }

        // The same topOverflow offset keeps the front layer aligned with the shifted base.
        DrawFrontLayer(result, width, height, layout, topOverflow);
        Texture2D texture = CreateTexture(width, height, result);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Like the mixed builder, but the canvas is exactly the base sprite size, and it uses the
    /// starter plan and row drawer.
    /// </summary>
    private Texture2D GetStarterShelfTexture(
        ShelfState shelf,
        ShelfDef shelfDef,
        ShelfLayeredRenderLayout layout,
        ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
            return cached;
        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, int.MaxValue);
        ShelfBaseSprite baseSprite = GetBaseSprite(layout);
        Color[] result = new Color[baseSprite.Width * baseSprite.Height];
        Array.Copy(baseSprite.Pixels, result, result.Length);

        if (units.Count > 0)
        {
            TryCreateStarterPlan(shelf.InstanceId, layout, units, out MixedRowPlan[] plans);
            foreach (MixedRowPlan plan in plans)
                DrawStarterRow(result, baseSprite.Width, baseSprite.Height, plan);
        }

        DrawFrontLayer(result, baseSprite.Width, baseSprite.Height, layout, 0);
        Texture2D texture = CreateTexture(baseSprite.Width, baseSprite.Height, result);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Uses a baseline plan over the square shelf rows. Unlike most builders, it draws no front
    /// layer.
    /// </summary>
    private Texture2D GetSquareShelfTexture(
        ShelfState shelf, ShelfDef shelfDef, ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached)) return cached;
        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, int.MaxValue);
        ShelfBaseSprite baseSprite = GetBaseSprite(layout);
        Color[] result = new Color[baseSprite.Width * baseSprite.Height];
        Array.Copy(baseSprite.Pixels, result, result.Length);
        if (units.Count > 0)
        {
            TryCreateBaselinePlan(shelf.InstanceId, GetSquareShelfRows(layout), units, out MixedRowPlan[] plans);
            foreach (MixedRowPlan plan in plans) DrawSquareShelfRow(result, baseSprite.Width, baseSprite.Height, plan);
        }
        Texture2D texture = CreateTexture(baseSprite.Width, baseSprite.Height, result);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Plans over the large wall rows but paints each row with the starter row drawer. No front
    /// layer is drawn.
    /// </summary>
    private Texture2D GetLargeWallShelfTexture(
        ShelfState shelf, ShelfDef shelfDef, ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached)) return cached;
        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, int.MaxValue);
        ShelfBaseSprite baseSprite = GetBaseSprite(layout);
        Color[] result = new Color[baseSprite.Width * baseSprite.Height];
        Array.Copy(baseSprite.Pixels, result, result.Length);
        if (units.Count > 0)
        {
            TryCreateBaselinePlan(shelf.InstanceId, GetLargeWallShelfRows(layout), units, out MixedRowPlan[] plans);
            foreach (MixedRowPlan plan in plans) DrawStarterRow(result, baseSprite.Width, baseSprite.Height, plan);
        }
        Texture2D texture = CreateTexture(baseSprite.Width, baseSprite.Height, result);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Units are capped at ExhibitionShelfCapacity and placed one per marker slot. Each sprite is
    /// drawn at its marker's top-left at full height, clipped only to the whole canvas, with no
    /// reserved-pixel mask.
    /// </summary>
    private Texture2D GetExhibitionShelfTexture(
        ShelfState shelf,
        ShelfDef shelfDef,
        ShelfLayeredRenderLayout layout,
        ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
            return cached;
        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, ExhibitionShelfCapacity);
        ShelfBaseSprite baseSprite = GetBaseSprite(layout);
        Color[] result = new Color[baseSprite.Width * baseSprite.Height];
        Array.Copy(baseSprite.Pixels, result, result.Length);
        MarkerBounds[] slots = GetExhibitionSlots(layout, baseSprite.Width);

        for (int index = 0; index < units.Count && index < slots.Length; index++)
        {
            MarkerBounds bounds = slots[index];
            ShelfItemSprite sprite = GetItemSprite(units[index].Item, units[index].Chilled);
            DrawItemPixels(result, null, false, false, baseSprite.Width, baseSprite.Height, sprite, bounds.X, bounds.Y, 0, sprite.Height, new Rectangle(0, 0, baseSprite.Width, baseSprite.Height));
        }

        DrawFrontLayer(result, baseSprite.Width, baseSprite.Height, layout, 0);
        Texture2D texture = CreateTexture(baseSprite.Width, baseSprite.Height, result);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// The canvas is one sheet frame. Frame 0 is the base, and item n blends with frame n + 1 at
    /// marker n. Frame 4 is then blended fully and frame 5 at 0.65 over everything. ItemMarkers
    /// needs at least as many entries as items drawn, up to FlowerShelfCapacity.
    /// </summary>
    private Texture2D GetFlowerShelfTexture(ShelfState shelf, ShelfDef shelfDef, ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached)) return cached;
        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, FlowerShelfCapacity);
        FlowerShelfSheet sheet = GetFlowerShelfSheet(layout);
        Color[] result = new Color[FlowerShelfFrameWidth * FlowerShelfFrameHeight];
        CopyFrame(sheet.Pixels, sheet.Width, result, 0, FlowerShelfFrameWidth, FlowerShelfFrameHeight);
        for (int index = 0; index < units.Count && index < FlowerShelfCapacity; index++)
            BlendFlowerItemFrame(result, sheet, index + 1, sheet.ItemMarkers[index], GetItemSprite(units[index].Item, units[index].Chilled));
        BlendFrame(result, sheet.Pixels, sheet.Width, 4, FlowerShelfFrameWidth, FlowerShelfFrameHeight, 1f);
        BlendFrame(result, sheet.Pixels, sheet.Width, 5, FlowerShelfFrameWidth, FlowerShelfFrameHeight, 0.65f);
        Texture2D texture = CreateTexture(FlowerShelfFrameWidth, FlowerShelfFrameHeight, result);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Frame 0 is the base and each bottle uses frame index + 1 at its marker with a wine-bottle
    /// sprite. Frame 4 is blended last at 0.65 over the bottles.
    /// </summary>
    private Texture2D GetWineCabinetTexture(ShelfState shelf, ShelfDef shelfDef, ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached)) return cached;
        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, WineCabinetCapacity);
        WineCabinetSheet sheet = GetWineCabinetSheet(layout);
        Color[] result = new Color[WineCabinetFrameWidth * WineCabinetFrameHeight];
        CopyFrame(sheet.Pixels, sheet.Width, result, 0, WineCabinetFrameWidth, WineCabinetFrameHeight);
        for (int index = 0; index < units.Count && index < WineCabinetCapacity; index++)
            BlendWineCabinetItemFrame(result, sheet, index + 1, sheet.ItemMarkers[index], GetWineBottleSprite(units[index]));
        BlendFrame(result, sheet.Pixels, sheet.Width, 4, WineCabinetFrameWidth, WineCabinetFrameHeight, 0.65f);
        Texture2D texture = CreateTexture(WineCabinetFrameWidth, WineCabinetFrameHeight, result);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Copies frame 0 and draws each item at its marker, up to LowVegetableShelfCapacity, with no
    /// overlay frame afterwards.
    /// </summary>
    private Texture2D GetLowVegetableShelfTexture(ShelfState shelf, ShelfDef shelfDef, ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached)) return cached;
        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, LowVegetableShelfCapacity);
        LowVegetableShelfSheet sheet = GetLowVegetableShelfSheet(layout);
        Color[] result = new Color[LowVegetableShelfFrameWidth * LowVegetableShelfFrameHeight];
        CopyFrame(sheet.Pixels, sheet.Width, result, 0, LowVegetableShelfFrameWidth, LowVegetableShelfFrameHeight);
        for (int index = 0; index < units.Count && index < LowVegetableShelfCapacity; index++)
            DrawLowVegetableShelfItem(result, index, sheet.Markers[index], GetItemSprite(units[index].Item, units[index].Chilled));
        Texture2D texture = CreateTexture(LowVegetableShelfFrameWidth, LowVegetableShelfFrameHeight, result);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }
}
