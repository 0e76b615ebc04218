/*
 * Builds cached per-shelf textures for several shelf kinds by copying a base sprite or sheet frame
 * into a pixel array, drawing stocked items onto that copy, and wrapping the result as a texture.
 * Each texture method first builds a revision from the shelf, its definition, layout, slot and,
 * for the watered kinds, the current watered flag. It returns the cached texture when that
 * revision matches, and otherwise stores the newly built one under it. BuildMixedRenderUnits
 * expands slot batches into one render unit per displayed item, capped per shelf kind. The row
 * planners then pack those units greedily into canvas rows, asking an arrange method to re-lay out
 * each row every time a candidate is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CommercializationOfStardewValley.Services;

public sealed partial class ShelfLayeredStockRenderer
{
    /// <summary>
    /// Renders the magic flowerpot from frames of one sheet. Frame 0 is used when nothing is
    /// stocked and frame 1 when anything is. Only the first unit is shown, as its crop sprite at
    /// the sheet's crop marker, and frame 3 is then blended over the crop. If that unit has no crop
    /// sprite, the stocked frame is shown without a crop.
    /// </summary>
    private Texture2D GetMagicFlowerpotShelfTexture(ShelfState shelf, ShelfDef shelfDef, CommercializationOfStardewValley.Models.ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        // The watered argument is false because this kind's look does not depend on water, so only
        // stock, layout or definition changes produce a new revision.
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot, false);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
        {
            return cached;
        }

        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, maxUnits: MagicFlowerpotShelfCapacity);
        MagicFlowerpotShelfSheet sheet = GetMagicFlowerpotShelfSheet(layout);
        Color[] pixels = new Color[MagicFlowerpotShelfFrameWidth * MagicFlowerpotShelfFrameHeight];
        int frameIndex = units.Count > 0 ? 1 : 0;
        CopyFrame(sheet.Pixels, sheet.Width, pixels, frameIndex, MagicFlowerpotShelfFrameWidth, MagicFlowerpotShelfFrameHeight);
        if (units.Count > 0 && TryGetCropSprite(units[0].Item, out CropSprite sprite))
        {
            DrawMagicFlowerpotCrop(pixels, sheet.CropMarker, sprite);
            // Blending frame 3 after the crop lets that frame's pixels sit in front of the plant;
            // it happens only when a crop was actually drawn.
            BlendFrame(pixels, sheet.Pixels, sheet.Width, 3, MagicFlowerpotShelfFrameWidth, MagicFlowerpotShelfFrameHeight);
        }

        Texture2D texture = CreateTexture(MagicFlowerpotShelfFrameWidth, MagicFlowerpotShelfFrameHeight, pixels);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Starts from the base sprite, packs units into the wall canvas rows with the mixed row
    /// planner, and draws each planned row.
    /// </summary>
    private Texture2D GetWallShelfTexture(ShelfState shelf, ShelfDef shelfDef, CommercializationOfStardewValley.Models.ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot, false);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
        {
            return cached;
        }

        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, maxUnits: WallShelfCapacity);
        ShelfBaseSprite sheet = GetBaseSprite(layout);
        Color[] pixels = new Color[sheet.Width * sheet.Height];
        // Drawing writes into this copy, so sheet.Pixels itself is not modified.
        Array.Copy(sheet.Pixels, pixels, pixels.Length);
        MixedCanvasRow[] rows = GetWallCanvasRows(layout);
        if (units.Count > 0)
        {
            // The success flag is ignored: rowPlans still holds every row that was filled, so
            // units that did not fit are simply not drawn.
            TryCreateRowPlan(shelf.InstanceId, rows, units, out MixedRowPlan[] rowPlans);
            foreach (MixedRowPlan row in rowPlans)
            {
                DrawStarterRow(pixels, sheet.Width, sheet.Height, row);
            }
        }

        Texture2D texture = CreateTexture(sheet.Width, sheet.Height, pixels);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Fills the wooden canvas rows in order with a fixed count per row and no width fitting. For
    /// example, with a row capacity of 4 and 6 units, row 0 gets units 0–3 and row 1 gets units
    /// 4–5.
    /// </summary>
    private Texture2D GetWoodenShelfTexture(ShelfState shelf, ShelfDef shelfDef, CommercializationOfStardewValley.Models.ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot, false);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
        {
            return cached;
        }

        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, maxUnits: WoodenShelfCapacity);
        ShelfBaseSprite sheet = GetBaseSprite(layout);
        Color[] pixels = new Color[sheet.Width * sheet.Height];
        Array.Copy(sheet.Pixels, pixels, pixels.Length);
        MixedCanvasRow[] rows = GetWoodenCanvasRows(layout);

        int cursor = 0;
        // The loop ends when either rows or units run out, so units beyond rows ×
        // WoodenShelfRowCapacity are left off.
        for (int rowIndex = 0; rowIndex < rows.Length && cursor < units.Count; rowIndex++)
        {
            int takeCount = Math.Min(WoodenShelfRowCapacity, units.Count - cursor);
            DrawWoodenShelfRow(pixels, sheet.Width, sheet.Height, rows[rowIndex], rowIndex, units.GetRange(cursor, takeCount));
            cursor += takeCount;
        }

        Texture2D texture = CreateTexture(sheet.Width, sheet.Height, pixels);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Draws the chilled bucket; stock is shown only while the bucket is watered. Including the
    /// watered flag in the revision makes a change in water state produce a fresh texture even when
    /// the stock is unchanged.
    /// </summary>
    private Texture2D GetChilledBucketTexture(ShelfState shelf, ShelfDef shelfDef, CommercializationOfStardewValley.Models.ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        bool wateredAtRender = this.services.Store.IsChilledBucketWatered(shelf);
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot, wateredAtRender);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
        {
            return cached;
        }

        // An unwatered bucket gets no units, so it always takes the empty path below.
        List<MixedRenderUnit> units = wateredAtRender
            ? BuildMixedRenderUnits(slot, maxUnits: ChilledBucketCapacity)
            : new List<MixedRenderUnit>();
        // The empty asset is used only when the bucket is dry and the layout names one. A watered
        // but unstocked bucket falls back to the world texture.
        string emptyTexture = wateredAtRender || string.IsNullOrWhiteSpace(layout.EmptyTextureAsset)
            ? layout.WorldTextureAsset
            : layout.EmptyTextureAsset;
        if (units.Count == 0)
        {
            ShelfBaseSprite emptyBase = GetBaseSprite(layout, emptyTexture);
            Texture2D emptyTexture2D = CreateTexture(emptyBase.Width, emptyBase.Height, emptyBase.Pixels);
            // The empty path returns the base sprite as it is, at its own size, without using the
            // frame sheet.
            return StoreGeneratedTexture(shelf, layout, revision, emptyTexture2D);
        }

        // Layers are stacked back to front: frame 0 is copied, frame 1 is blended, the first item
        // is drawn at the pink marker on layer 2 and the second at the red marker on layer 3, and
        // frame 4 is blended on top. At most two units are drawn.
        ChilledBucketSheet sheet = GetChilledBucketSheet(layout);
        Color[] pixels = new Color[ChilledBucketFrameSize * ChilledBucketFrameSize];
        CopyFrame(sheet.Pixels, sheet.Width, pixels, 0);
        BlendFrame(pixels, sheet.Pixels, sheet.Width, 1);
        if (units.Count > 0)
        {
            BlendChilledBucketItemLayer(pixels, sheet, 2, sheet.PinkMarker, GetItemSprite(units[0].Item, units[0].Chilled), false);
        }

        if (units.Count > 1)
        {
            BlendChilledBucketItemLayer(pixels, sheet, 3, sheet.RedMarker, GetItemSprite(units[1].Item, units[1].Chilled), true);
        }

        BlendFrame(pixels, sheet.Pixels, sheet.Width, 4);
        Texture2D texture = CreateTexture(ChilledBucketFrameSize, ChilledBucketFrameSize, pixels);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Draws the water barrel, showing up to two items only while it is watered. Dry barrels, or
    /// barrels without units, keep the base sprite's size.
    /// </summary>
    private Texture2D GetWaterBarrelShelfTexture(ShelfState shelf, ShelfDef shelfDef, CommercializationOfStardewValley.Models.ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        bool wateredAtRender = this.services.Store.IsShelfWatered(shelf);
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot, wateredAtRender);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
        {
            return cached;
        }

        List<MixedRenderUnit> units = wateredAtRender
            ? BuildMixedRenderUnits(slot, maxUnits: WaterBarrelShelfCapacity)
            : new List<MixedRenderUnit>();
        string emptyTexture = wateredAtRender || string.IsNullOrWhiteSpace(layout.EmptyTextureAsset)
            ? layout.WorldTextureAsset
            : layout.EmptyTextureAsset;
        ShelfBaseSprite emptyBase = GetBaseSprite(layout, emptyTexture);
        Color[] pixels = new Color[emptyBase.Width * emptyBase.Height];
        Array.Copy(emptyBase.Pixels, pixels, pixels.Length);

        if (wateredAtRender && units.Count > 0)
        {
            int width = emptyBase.Width;
            // The canvas grows upward by WaterBarrelShelfTopOverflow, and the base is copied that
            // many rows down, so items can stick out above the barrel's top edge.
            int height = emptyBase.Height + WaterBarrelShelfTopOverflow;
            Color[] lifted = new Color[width * height];
            CopyPixels(pixels, emptyBase.Width, emptyBase.Height, lifted, width, height, 0, WaterBarrelShelfTopOverflow);
            pixels = lifted;
            DrawWaterBarrelItem(
                pixels,
                width,
                height,
                GetItemSprite(units[0].Item, units[0].Chilled),
                new Point(12, 9),
                maxHeight: 9,
                clearFirst: false,
                clearToSurface: true);
            // The second item is drawn after the first, so it overlaps it where their pixels meet.
            if (units.Count > 1)
            {
                DrawWaterBarrelItem(
                    pixels,
                    width,
                    height,
                    GetItemSprite(units[1].Item, units[1].Chilled),
                    new Point(22, 13),
                    maxHeight: 8,
                    clearFirst: true,
                    clearToSurface: false);
            }

            Texture2D liftedTexture = CreateTexture(width, height, pixels);
            return StoreGeneratedTexture(shelf, layout, revision, liftedTexture);
        }

        Texture2D emptyTexture2D = CreateTexture(emptyBase.Width, emptyBase.Height, pixels);
        return StoreGeneratedTexture(shelf, layout, revision, emptyTexture2D);
    }

    /// <summary>
    /// Draws the multi-purpose shelf in two modes. When watered, the capacity is
    /// MultiPurposeShelfWaterCapacity, the canvas is widened and up to two items are drawn as in
    /// the water barrel. When dry, up to three items are drawn as fixed-height slices on the base
    /// sprite.
    /// </summary>
    private Texture2D GetMultiPurposeShelfTexture(ShelfState shelf, ShelfDef shelfDef, CommercializationOfStardewValley.Models.ShelfLayeredRenderLayout layout, ShelfSlotState slot)
    {
        bool wateredAtRender = this.services.Store.IsShelfWatered(shelf);
        GeneratedShelfTextureRevision revision = GetGeneratedTextureRevision(shelf, shelfDef, layout, slot, wateredAtRender);
        if (TryGetGeneratedTexture(shelf, layout, revision, out Texture2D cached))
        {
            return cached;
        }

        List<MixedRenderUnit> units = BuildMixedRenderUnits(slot, maxUnits: wateredAtRender ? MultiPurposeShelfWaterCapacity : MultiPurposeShelfCapacity);
        string emptyTexture = wateredAtRender || string.IsNullOrWhiteSpace(layout.EmptyTextureAsset)
            ? layout.WorldTextureAsset
            : layout.EmptyTextureAsset;
        ShelfBaseSprite emptyBase = GetBaseSprite(layout, emptyTexture);
        Color[] pixels = new Color[emptyBase.Width * emptyBase.Height];
        Array.Copy(emptyBase.Pixels, pixels, pixels.Length);
        if (wateredAtRender)
        {
            // The canvas grows 4 pixels wider, while the base is copied at an x offset of
            // MultiPurposeShelfWaterSidePadding into the new array.
            int width = emptyBase.Width + 4;
            int height = emptyBase.Height;
            Color[] lifted = new Color[width * height];
            CopyPixels(pixels, emptyBase.Width, emptyBase.Height, lifted, width, height, MultiPurposeShelfWaterSidePadding, 0);
            if (units.Count > 0)
            {
                DrawWaterBarrelItem(
                    lifted,
                    width,
                    height,
                    GetItemSprite(units[0].Item, units[0].Chilled),
                    new Point(4, 14),
                    maxHeight: 9,
                    clearFirst: false,
                    clearToSurface: true);
            }

            if (units.Count > 1)
            {
                DrawWaterBarrelItem(
                    lifted,
                    width,
                    height,
                    GetItemSprite(units[1].Item, units[1].Chilled),
                    new Point(14, 18),
                    maxHeight: 8,
                    clearFirst: true,
                    clearToSurface: false);
            }

            Texture2D liftedTexture = CreateTexture(width, height, lifted);
            return StoreGeneratedTexture(shelf, layout, revision, liftedTexture);
        }

        // These are the fixed slice heights for the first, second and third dry items.
        // Units beyond the third are not drawn.
        int[] drySliceHeights = { 6, 9, 11 };
        // Each dry item gets the slice height at its own position. For example, the second unit is
        // drawn with height 9.
        for (int index = 0; index < units.Count && index < drySliceHeights.Length; index++)
        {
            MixedRenderUnit unit = units[index];
            DrawMultiPurposeDryItem(
                pixels,
                emptyBase.Width,
                emptyBase.Height,
                GetItemSprite(unit.Item, unit.Chilled),
                drySliceHeights[index],
                true);
        }

        Texture2D texture = CreateTexture(emptyBase.Width, emptyBase.Height, pixels);
        return StoreGeneratedTexture(shelf, layout, revision, texture);
    }

    /// <summary>
    /// Walks batches in order and adds one unit per unit of quantity until the limit is reached.
    /// Batches with a non-positive quantity or an unresolvable item are skipped. For example,
    /// batches A×3 and B×2 with maxUnits 4 give A, A, A, B. A negative maxUnits is clamped to 0,
    /// which returns an empty list.
    /// </summary>
    private List<MixedRenderUnit> BuildMixedRenderUnits(ShelfSlotState slot, int maxUnits = int.MaxValue)
    {
        List<MixedRenderUnit> units = new List<MixedRenderUnit>();
        int limit = Math.Max(0, maxUnits);
        foreach (ShelfStockBatchState batch in slot.Batches)
        {
            if (batch.Quantity <= 0 || !this.services.Store.TryResolveStockItemDef(batch.ItemId, out CosItemDef? item) || item is null)
            {
                continue;
            }

            // The temperature match ignores case, so "chilled" and "CHILLED" both select the
            // chilled sprite.
            bool chilled = batch.StoredTemperature.Equals("Chilled", StringComparison.OrdinalIgnoreCase);
            int takeCount = Math.Min(batch.Quantity, limit - units.Count);
            for (int value = 0; value < takeCount; value++)
            {
                units.Add(new MixedRenderUnit(batch.ItemId, item, chilled, batch));
            }

            if (units.Count >= limit)
            {
                break;
            }
        }

        return units;
    }

    /// <summary>
    /// Finds the first batch that BuildMixedRenderUnits would expand and returns a single unit for
    /// it. It returns false and a default unit when no batch qualifies.
    /// </summary>
    private bool TryGetFirstMixedRenderUnit(ShelfSlotState slot, out MixedRenderUnit unit)
    {
        foreach (ShelfStockBatchState batch in slot.Batches)
        {
            if (batch.Quantity <= 0 || !this.services.Store.TryResolveStockItemDef(batch.ItemId, out CosItemDef? item) || item is null)
            {
                continue;
            }

            bool chilled = batch.StoredTemperature.Equals("Chilled", StringComparison.OrdinalIgnoreCase);
            unit = new MixedRenderUnit(batch.ItemId, item, chilled, batch);
            return true;
        }

        unit = default;
        return false;
    }

    /// <summary>
    /// Chooses the mixed canvas rows for the layout and delegates to the greedy row planner.
    /// </summary>
    private bool TryCreateMixedPlan(string shelfInstanceId, CommercializationOfStardewValley.Models.ShelfLayeredRenderLayout layout, IReadOnlyList<MixedRenderUnit> units, out MixedRowPlan[] plans)
    {
        MixedCanvasRow[] rows = GetMixedCanvasRows(layout);
        return TryCreateRowPlan(shelfInstanceId, rows, units, out plans);
    }

    /// <summary>
    /// Same as TryCreateMixedPlan, but with the starter canvas rows.
    /// </summary>
    private bool TryCreateStarterPlan(string shelfInstanceId, CommercializationOfStardewValley.Models.ShelfLayeredRenderLayout layout, IReadOnlyList<MixedRenderUnit> units, out MixedRowPlan[] plans)
    {
        MixedCanvasRow[] rows = GetStarterCanvasRows(layout);
        return TryCreateRowPlan(shelfInstanceId, rows, units, out plans);
    }

    /// <summary>
    /// Greedily assigns units in order to rows, using TryArrangeBaselineRow. It returns true only
    /// when every unit was placed, but plans holds all the rows that were filled either way.
    /// </summary>
    private bool TryCreateBaselinePlan(string shelfInstanceId, MixedCanvasRow[] rows, IReadOnlyList<MixedRenderUnit> units, out MixedRowPlan[] plans)
    {
        List<MixedRowPlan> builtPlans = new List<MixedRowPlan>();
        int unitCursor = 0;
        for (int rowIndex = 0; rowIndex < rows.Length && unitCursor < units.Count; rowIndex++)
        {
            MixedCanvasRow row = rows[rowIndex];
            List<MixedRenderUnit> rowUnits = new List<MixedRenderUnit>();
            MixedRowArrangement rowArrangement = new MixedRowArrangement(Array.Empty<MixedItemPlacement>(), false);
            while (unitCursor < units.Count)
            {
                MixedRenderUnit candidate = units[unitCursor];
                // A rejected candidate ends this row and is tried again as the first unit of the
                // next row; it is not skipped.
                if (!TryArrangeBaselineRow(shelfInstanceId, rowIndex, row, rowUnits, candidate, out MixedRowArrangement arrangement))
                {
                    break;
                }

                rowUnits.Add(candidate);
                // Each accepted arrangement recomputes the placements of every unit in the row, so
                // only the latest one is kept.
                rowArrangement = arrangement;
                unitCursor++;
                // A closed row takes no more units, even if another would fit.
                if (rowArrangement.Closed)
                {
                    break;
                }
            }

            // A row whose first candidate was rejected adds no plan, but its rowIndex is still
            // used up, so plan row indexes can have gaps.
            if (rowUnits.Count > 0)
            {
                builtPlans.Add(new MixedRowPlan(row, rowIndex, rowUnits.ToArray(), rowArrangement.Placements));
            }
        }

        plans = builtPlans.ToArray();
        return unitCursor >= units.Count;
    }

    /// <summary>
    /// Same greedy packing as TryCreateBaselinePlan, but each row is arranged with
    /// TryArrangeMixedRow.
    /// </summary>
    private bool TryCreateRowPlan(string shelfInstanceId, MixedCanvasRow[] rows, IReadOnlyList<MixedRenderUnit> units, out MixedRowPlan[] plans)
    {
        List<MixedRowPlan> builtPlans = new List<MixedRowPlan>();
        int unitCursor = 0;
        for (int rowIndex = 0; rowIndex < rows.Length && unitCursor < units.Count; rowIndex++)
        {
            MixedCanvasRow row = rows[rowIndex];
            List<MixedRenderUnit> rowUnits = new List<MixedRenderUnit>();
            MixedRowArrangement rowArrangement = new MixedRowArrangement(Array.Empty<MixedItemPlacement>(), false);
            while (unitCursor < units.Count)
            {
                MixedRenderUnit candidate = units[unitCursor];
                if (!TryArrangeMixedRow(shelfInstanceId, rowIndex, row, rowUnits, candidate, out MixedRowArrangement arrangement))
                {
                    break;
                }

                rowUnits.Add(candidate);
                rowArrangement = arrangement;
                unitCursor++;
                if (rowArrangement.Closed)
                {
                    break;
                }
            }

            if (rowUnits.Count > 0)
            {
                builtPlans.Add(new MixedRowPlan(row, rowIndex, rowUnits.ToArray(), rowArrangement.Placements));
            }
        }

        plans = builtPlans.ToArray();
        return unitCursor >= units.Count;
    }

    /// <summary>
    /// Lays out the existing row units plus the candidate across the row canvas, measuring each
    /// item by its sprite's content width (at least 1). The last unit is placed leftmost and
    /// earlier units sit to its right, overlapping when the row is too narrow. The candidate is
    /// rejected when the row is full, when a third item is wider than 12, or when a lone item is
    /// wider than the canvas.
    /// </summary>
    private bool TryArrangeMixedRow(
        string shelfInstanceId,
        int rowIndex,
        MixedCanvasRow row,
        IReadOnlyList<MixedRenderUnit> existing,
        MixedRenderUnit candidate,
        out MixedRowArrangement arrangement)
    {
        arrangement = new MixedRowArrangement(Array.Empty<MixedItemPlacement>(), false);
        if (existing.Count >= MixedMaxItemsPerRow)
        {
            return false;
        }

        List<MixedRenderUnit> rowUnits = existing.Concat(new[] { candidate }).ToList();
        ShelfItemSprite[] sprites = rowUnits.Select(unit => GetItemSprite(unit.Item, unit.Chilled)).ToArray();
        int count = sprites.Length;
        int[] widths = sprites.Select(sprite => Math.Max(1, sprite.ContentBounds.Width)).ToArray();
        if (count == 3 && widths[2] > 12)
        {
            return false;
        }

        int canvasWidth = Math.Max(1, row.CanvasWidth);
        int totalWidth = widths.Sum();
        int[] desiredLeft = new int[count];
        bool closed = count == 3;
        if (count == 1)
        {
            if (widths[0] > canvasWidth)
            {
                return false;
            }

            desiredLeft[0] = (canvasWidth - widths[0]) / 2;
        }
        else if (count == 2)
        {
            // Worked example: widths 10 and 12 on a 16-wide canvas give total 22 and overlap 6.
            // The second item starts at 0 and the first at 0 + 12 − 6 = 6, and the row closes.
            // With widths 5 and 6 on a 24-wide canvas, the padding is 6, so the items sit at 6 and
            // 12, and the remainder of 13 leaves the row open.
            int overlap = Math.Max(0, totalWidth - canvasWidth);
            int adjustedWidth = totalWidth - overlap;
            int paddingLeft = Math.Max(0, (canvasWidth - adjustedWidth) / 2);
            desiredLeft[1] = paddingLeft;
            desiredLeft[0] = desiredLeft[1] + widths[1] - overlap;
            int remainder = canvasWidth - totalWidth;
            closed = overlap > 0 || remainder < 8;
        }
        else
        {
            // The overlap is split between the outer pair (units 0 and 1) and the inner pair
            // (units 1 and 2). An odd leftover pixel goes to one side by hash parity, so the same
            // shelf, row and item ids always lay out the same way.
            int overlap = Math.Max(0, totalWidth - canvasWidth);
            int outer = overlap / 2;
            int inner = overlap / 2;
            if (overlap % 2 != 0)
            {
                if ((StableHash($"{shelfInstanceId}:{rowIndex}:{string.Join(",", rowUnits.Select(unit => unit.ItemId))}") & 1) == 0)
                {
                    outer++;
                }
                else
                {
                    inner++;
                }
            }

            // Example: three widths of 10 on a 25-wide canvas give overlap 5, split 2/2. If the
            // hash is even, outer becomes 3, so the lefts are 0, 10 − 2 = 8 and 8 + 10 − 3 = 15.
            int adjustedWidth = totalWidth - outer - inner;
            int paddingLeft = Math.Max(0, (canvasWidth - adjustedWidth) / 2);
            desiredLeft[2] = paddingLeft;
            desiredLeft[1] = desiredLeft[2] + widths[2] - inner;
            desiredLeft[0] = desiredLeft[1] + widths[1] - outer;
        }

        MixedItemPlacement[] placements = new MixedItemPlacement[count];
        for (int index = 0; index < count; index++)
        {
            // Subtracting ContentBounds.X makes the visible content, not the sprite's frame edge,
            // start at the desired left.
            placements[index] = new MixedItemPlacement(desiredLeft[index] - sprites[index].ContentBounds.X);
        }

        arrangement = new MixedRowArrangement(placements, closed);
        // The arrangement is accepted only if each placement, treated as 16 pixels wide from X,
        // overlaps the canvas horizontally. This test uses the raw CanvasWidth rather than the
        // clamped value.
        return placements.All(placement => placement.X < row.CanvasWidth && placement.X + 16 > 0);
    }

    /// <summary>
    /// Same layout as TryArrangeMixedRow, with three differences: any item wider than the canvas is
    /// rejected, a two-item row closes when fewer than 4 pixels remain, and the odd-overlap pixel
    /// is split differently.
    /// </summary>
    private bool TryArrangeBaselineRow(
        string shelfInstanceId,
        int rowIndex,
        MixedCanvasRow row,
        IReadOnlyList<MixedRenderUnit> existing,
        MixedRenderUnit candidate,
        out MixedRowArrangement arrangement)
    {
        arrangement = new MixedRowArrangement(Array.Empty<MixedItemPlacement>(), false);
        if (existing.Count >= MixedMaxItemsPerRow)
        {
            return false;
        }

        List<MixedRenderUnit> rowUnits = existing.Concat(new[] { candidate }).ToList();
        ShelfItemSprite[] sprites = rowUnits.Select(unit => GetItemSprite(unit.Item, unit.Chilled)).ToArray();
        int count = sprites.Length;
        int[] widths = sprites.Select(sprite => Math.Max(1, sprite.ContentBounds.Width)).ToArray();
        int canvasWidth = Math.Max(1, row.CanvasWidth);
        if (widths.Any(width => width > canvasWidth))
        {
            return false;
        }

        int totalWidth = widths.Sum();
        int[] desiredLeft = new int[count];
        bool closed = count == 3;
        if (count == 1)
        {
            desiredLeft[0] = (canvasWidth - widths[0]) / 2;
        }
        else if (count == 2)
        {
            int overlap = Math.Max(0, totalWidth - canvasWidth);
            int adjustedWidth = totalWidth - overlap;
            int paddingLeft = Math.Max(0, (canvasWidth - adjustedWidth) / 2);
            desiredLeft[1] = paddingLeft;
            desiredLeft[0] = desiredLeft[1] + widths[1] - overlap;
            int remainder = canvasWidth - totalWidth;
            closed = overlap > 0 || remainder < 4;
        }
        else
        {
            int overlap = Math.Max(0, totalWidth - canvasWidth);
            int outer = overlap / 2;
            // By default the inner pair takes the odd pixel; an odd hash swaps the sides. For
            // example, overlap 5 gives outer 2 and inner 3, or outer 3 and inner 2 after the swap.
            int inner = overlap - outer;
            if (overlap > 0 && (StableHash($"{shelfInstanceId}:{rowIndex}:{string.Join(",", rowUnits.Select(unit => unit.ItemId))}") & 1) != 0)
            {
                (outer, inner) = (inner, outer);
            }

            int adjustedWidth = totalWidth - outer - inner;
            int paddingLeft = Math.Max(0, (canvasWidth - adjustedWidth) / 2);
            desiredLeft[2] = paddingLeft;
            desiredLeft[1] = desiredLeft[2] + widths[2] - inner;
            desiredLeft[0] = desiredLeft[1] + widths[1] - outer;
        }

        MixedItemPlacement[] placements = new MixedItemPlacement[count];
        for (int index = 0; index < count; index++)
        {
            placements[index] = new MixedItemPlacement(desiredLeft[index] - sprites[index].ContentBounds.X);
        }

        arrangement = new MixedRowArrangement(placements, closed);
        // As in the mixed arrangement, each placement must overlap the canvas when treated as 16
        // pixels wide from X.
        return placements.All(placement => placement.X < row.CanvasWidth && placement.X + 16 > 0);
    }
}
