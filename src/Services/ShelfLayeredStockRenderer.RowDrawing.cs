/*
 * Draws shelf stock into flat Color arrays that stand for shelf pixels. Most row styles first draw
 * item sprites onto a private row canvas, where each item's visible content bottom sits on
 * GreenBottomY; they then copy that canvas into the shelf canvas, skipping transparent pixels and
 * anything outside the shelf, and blend with BlendOver. Square, water-barrel and multi-purpose
 * items are drawn straight onto the target canvas instead. Layered stock is drawn in two steps:
 * CreateRowPlans splits a quantity into lower and upper layers per row and draws fixed-slot items
 * at once. DrawLowerCroppedItems must then run before DrawUpperFullItems, because the upper pass
 * skips every pixel the lower pass marked in the shared mask. GetBaseSprite loads and caches the
 * shelf backdrop texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Object = StardewValley.Object;

namespace CommercializationOfStardewValley.Services;

public sealed partial class ShelfLayeredStockRenderer
{
    /// <summary>
    /// Builds one mixed row on its own canvas, outlines the combined silhouette, then copies it
    /// into the shelf canvas at a row-dependent vertical anchor.
    /// </summary>
    private void DrawMixedRow(
        Color[] shelfCanvas,
        int shelfWidth,
        int shelfHeight,
        MixedRowPlan plan,
        int topOverflow)
    {
        MixedCanvasRow row = plan.Row;
        // A fresh transparent canvas per row, so the outline passes below only see this row's
        // items and not the shelf behind them.
        Color[] rowCanvas = new Color[row.CanvasWidth * row.CanvasHeight];

        for (int i = 0; i < plan.Units.Length; i++)
        {
            MixedRenderUnit unit = plan.Units[i];
            // The tint offset is read by row index with no range check here, so every RowIndex
            // that reaches this method needs an entry in MixedHsvOffsets.
            ShelfItemSprite sprite = ApplyHsvOffset(GetItemSprite(unit.Item, unit.Chilled), MixedHsvOffsets[plan.RowIndex]);
            int x = plan.Placements[i].X;
            // Puts the last visible content row on GreenBottomY; Rectangle.Bottom is exclusive.
            // Example: GreenBottomY 20 and content bottom 16 give y = 5, so source row 15 lands on
            // row 20.
            int y = row.GreenBottomY - sprite.ContentBounds.Bottom + 1;
            DrawItemPixels(
                rowCanvas,
                null,
                writeLowerMask: false,
                blockByLowerMask: false,
                row.CanvasWidth,
                row.CanvasHeight,
                sprite,
                x,
                y,
                sourceY: 0,
                sprite.Height,
                new Rectangle(0, 0, row.CanvasWidth, row.CanvasHeight));
        }

        // Outlines are added after all items are drawn, so overlapping items share one outline
        // around their union rather than one each.
        bool[] mask = GetAlphaMask(rowCanvas);
        // The mask returned by the inner pass feeds the outer pass; the mask returned by the outer
        // pass is not kept.
        mask = AddRestrictedOutline(rowCanvas, row.CanvasWidth, row.CanvasHeight, mask, MixedOutlineInner);
        AddRestrictedOutline(rowCanvas, row.CanvasWidth, row.CanvasHeight, mask, MixedOutlineOuter);

        // Columns past the target width are dropped, even if the row canvas is wider.
        int width = Math.Min(row.Target.Width, row.CanvasWidth);
        // This value is a row offset into rowCanvas. Row 0 keeps its full
        // height; other rows drop CropTop rows from the top.
        int sourceY = plan.RowIndex == 0 ? 0 : Math.Clamp(row.CropTop, 0, row.CanvasHeight - 1);
        // Row 0 copies the whole canvas, so items may rise above its target; other rows copy at
        // most the target height after the crop.
        int height = plan.RowIndex == 0
            ? row.CanvasHeight
            : Math.Min(row.Target.Height, row.CanvasHeight - sourceY);
        // Row 0 maps canvas row GreenBottomY onto the target's last row; other rows put the first
        // kept canvas row on Target.Y. Example for row 0: Target.Y 10, height 12 (Bottom 22),
        // GreenBottomY 20, topOverflow 3 give destinationY 4, so the baseline lands on row 24.
        // topOverflow shifts both cases down by the same amount.
        int destinationY = plan.RowIndex == 0
            ? topOverflow + row.Target.Bottom - 1 - row.GreenBottomY
            : topOverflow + row.Target.Y;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Color pixel = rowCanvas[(sourceY + y) * row.CanvasWidth + x];
                if (pixel.A == 0)
                {
                    continue;
                }

                int targetX = row.Target.X + x;
                int targetY = destinationY + y;
                // Pixels falling outside the shelf canvas are dropped one by one, not clipped as a
                // block, so partly visible rows still draw.
                if (targetX < 0 || targetY < 0 || targetX >= shelfWidth || targetY >= shelfHeight)
                {
                    continue;
                }

                int targetIndex = targetY * shelfWidth + targetX;
                // The row pixel goes over whatever earlier rows left there, so rows drawn later
                // cover earlier ones.
                shelfCanvas[targetIndex] = BlendOver(pixel, shelfCanvas[targetIndex]);
            }
        }
    }

    /// <summary>
    /// Draws a starter row like the mixed one, but with a single bottom outline and the baseline
    /// anchored to the top of the target.
    /// </summary>
    private void DrawStarterRow(
        Color[] shelfCanvas,
        int shelfWidth,
        int shelfHeight,
        MixedRowPlan plan)
    {
        MixedCanvasRow row = plan.Row;
        Color[] rowCanvas = new Color[row.CanvasWidth * row.CanvasHeight];

        for (int i = 0; i < plan.Units.Length; i++)
        {
            MixedRenderUnit unit = plan.Units[i];
            // Rows beyond the tint table fall back to a zero offset instead of indexing past it.
            var offset = plan.RowIndex < MixedHsvOffsets.Length ? MixedHsvOffsets[plan.RowIndex] : (0f, 0f, 0f);
            ShelfItemSprite sprite = ApplyHsvOffset(GetItemSprite(unit.Item, unit.Chilled), offset);
            int x = plan.Placements[i].X;
            int y = row.GreenBottomY - sprite.ContentBounds.Bottom + 1;
            DrawItemPixels(
                rowCanvas,
                null,
                writeLowerMask: false,
                blockByLowerMask: false,
                row.CanvasWidth,
                row.CanvasHeight,
                sprite,
                x,
                y,
                sourceY: 0,
                sprite.Height,
                new Rectangle(0, 0, row.CanvasWidth, row.CanvasHeight));
        }

        // Only a bottom outline is added here, computed from the alpha of all items in the row
        // together.
        AddBottomOutline(rowCanvas, row.CanvasWidth, row.CanvasHeight, GetAlphaMask(rowCanvas), StarterOutline);

        int destinationX = row.Target.X;
        // The Max(0, …) keeps the clamp range valid when the canvas has zero height, since
        // Math.Clamp throws when min exceeds max.
        int sourceY = plan.RowIndex == 0 ? 0 : Math.Clamp(row.CropTop, 0, Math.Max(0, row.CanvasHeight - 1));
        // Canvas row r lands on Target.Y - GreenBottomY + r, so the baseline row maps onto
        // Target.Y whatever the crop. Adding sourceY keeps that mapping when the top rows are
        // skipped.
        int destinationY = row.Target.Y - row.GreenBottomY + sourceY;
        // The full canvas width is copied with no target-width limit; the shelf bounds check below
        // is the only horizontal clip.
        int height = Math.Max(0, row.CanvasHeight - sourceY);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < row.CanvasWidth; x++)
            {
                Color pixel = rowCanvas[(sourceY + y) * row.CanvasWidth + x];
                if (pixel.A == 0)
                {
                    continue;
                }

                int targetX = destinationX + x;
                int targetY = destinationY + y;
                if (targetX < 0 || targetY < 0 || targetX >= shelfWidth || targetY >= shelfHeight)
                {
                    continue;
                }

                int targetIndex = targetY * shelfWidth + targetX;
                shelfCanvas[targetIndex] = BlendOver(pixel, shelfCanvas[targetIndex]);
            }
        }
    }

    /// <summary>
    /// Draws square-shelf items straight onto the shelf canvas with no row canvas, tint or outline.
    /// GreenBottomY is used here as a shelf coordinate.
    /// </summary>
    private void DrawSquareShelfRow(
        Color[] shelfCanvas,
        int shelfWidth,
        int shelfHeight,
        MixedRowPlan plan)
    {
        MixedCanvasRow row = plan.Row;
        for (int i = 0; i < plan.Units.Length; i++)
        {
            MixedRenderUnit unit = plan.Units[i];
            ShelfItemSprite sprite = GetItemSprite(unit.Item, unit.Chilled);
            int destinationX = row.Target.X + plan.Placements[i].X;
            // Same baseline rule as the row canvases: the last visible content row lands on
            // GreenBottomY.
            int destinationY = row.GreenBottomY - sprite.ContentBounds.Bottom + 1;
            // Row index 2 shows only the top slice of each item's content; every other row draws
            // the whole sprite.
            if (plan.RowIndex == 2)
            {
                DrawSquareEffectiveTopSlice(shelfCanvas, shelfWidth, shelfHeight, sprite, row, destinationX);
            }
            else
            {
                DrawItemContentSlice(
                    shelfCanvas,
                    shelfWidth,
                    shelfHeight,
                    sprite,
                    destinationX,
                    destinationY,
                    0,
                    0,
                    sprite.Width,
                    sprite.Height,
                    new Rectangle(row.Target.X, 0, row.CanvasWidth, shelfHeight));
            }
        }
    }

    /// <summary>
    /// Draws the top rows of an item's visible content, at most SquareShelfTopSliceHeight of them,
    /// with the slice's bottom row on GreenBottomY. Example: with a slice of 5 and GreenBottomY 30,
    /// content rows content.Y to content.Y + 4 land on shelf rows 26 to 30.
    /// </summary>
    private void DrawSquareEffectiveTopSlice(
        Color[] shelfCanvas,
        int shelfWidth,
        int shelfHeight,
        ShelfItemSprite sprite,
        MixedCanvasRow row,
        int fullDestinationX)
    {
        Rectangle content = sprite.ContentBounds;
        int sliceHeight = Math.Min(SquareShelfTopSliceHeight, content.Height);
        // A fully transparent sprite has empty content bounds, and nothing is drawn for it.
        if (content.Width <= 0 || sliceHeight <= 0)
        {
            return;
        }

        // Slice pixels are placed relative to content.X, so the content offset is added back here
        // to keep the item where a full-sprite draw would have put it.
        int destinationX = fullDestinationX + content.X;
        int destinationY = row.GreenBottomY - sliceHeight + 1;
        Rectangle clipped = new(row.Target.X, 0, row.CanvasWidth, shelfHeight);
        int endY = Math.Min(sprite.Height, content.Y + sliceHeight);
        int endX = Math.Min(sprite.Width, content.X + content.Width);
        DrawSquareEffectiveSlicePixels(shelfCanvas, shelfWidth, shelfHeight, sprite, content, clipped,
            destinationX, destinationY, content.Y, endY, endX);
    }

    /// <summary>
    /// Copies source rows sourceStartY to sourceEndY - 1 and columns content.X to sourceEndX - 1.
    /// The pixel at (content.X, sourceStartY) lands on (destinationX, destinationY).
    /// </summary>
    private static void DrawSquareEffectiveSlicePixels(
        Color[] shelfCanvas,
        int shelfWidth,
        int shelfHeight,
        ShelfItemSprite sprite,
        Rectangle content,
        Rectangle clip,
        int destinationX,
        int destinationY,
        int sourceStartY,
        int sourceEndY,
        int sourceEndX)
    {
        for (int sourceY = sourceStartY; sourceY < sourceEndY; sourceY++)
        {
            for (int sourceX = content.X; sourceX < sourceEndX; sourceX++)
            {
                Color pixel = sprite.Pixels[sourceY * sprite.Width + sourceX];
                if (pixel.A == 0)
                {
                    continue;
                }

                int targetX = destinationX + sourceX - content.X;
                int targetY = destinationY + sourceY - sourceStartY;
                // Both the shelf bounds and the clip band must hold for a pixel to be written.
                if (targetX < 0 || targetY < 0 || targetX >= shelfWidth || targetY >= shelfHeight || !clip.Contains(targetX, targetY))
                {
                    continue;
                }

                int targetIndex = targetY * shelfWidth + targetX;
                shelfCanvas[targetIndex] = BlendOver(pixel, shelfCanvas[targetIndex]);
            }
        }
    }

    /// <summary>
    /// Draws the top rows of an item so that the bottom shown row sits on referencePoint. It is
    /// drawn first onto a separate transparent shelf-sized canvas, an outline row is added under
    /// it, and the result is then merged onto the shelf.
    /// </summary>
    private void DrawWaterBarrelItem(
        Color[] shelfCanvas,
        int shelfWidth,
        int shelfHeight,
        ShelfItemSprite sourceSprite,
        Point referencePoint,
        int sliceHeight = int.MaxValue,
        bool alignRight = false,
        bool flipVertical = false,
        int? maxHeight = null,
        bool clearFirst = false,
        bool clearToSurface = false)
    {
        // maxHeight is the same limit as sliceHeight: how many rows of the item show above the water.
        sliceHeight = maxHeight ?? sliceHeight;
        // Flipping makes a new sprite with new content bounds, so the rows kept below come from
        // the original sprite's bottom.
        ShelfItemSprite sprite = flipVertical ? FlipSpriteVertical(sourceSprite) : sourceSprite;
        Rectangle content = sprite.ContentBounds;
        int actualSliceHeight = Math.Min(sliceHeight, content.Height);
        if (content.Width <= 0 || actualSliceHeight <= 0)
        {
            return;
        }

        // The last source row that will be shown; it picks the anchor column and the outline row.
        int visibleBottomY = content.Y + actualSliceHeight - 1;
        // Puts the first opaque pixel of that bottom row on referencePoint.X. Scanning runs from
        // the right when alignRight is set. Example: content.X 2 and first opaque bottom pixel at
        // column 5 give destinationX = referencePoint.X - 3, so column 5 lands on
        // referencePoint.X.
        int destinationX = referencePoint.X - (FindBottomRowAnchorX(sprite, content.X, content.Width, visibleBottomY, alignRight) - content.X);
        // The last shown row lands on referencePoint.Y.
        int destinationY = referencePoint.Y - actualSliceHeight + 1;
        Color[] itemCanvas = new Color[shelfWidth * shelfHeight];
        // The mask records only the item's own pixels; the outline added below does not set it,
        // which is how clearFirst and clearToSurface differ.
        bool[] itemMask = new bool[itemCanvas.Length];
        DrawItemContentSlice(
            itemCanvas,
            shelfWidth,
            shelfHeight,
            sprite,
            destinationX,
            destinationY,
            content.X,
            content.Y,
            content.Width,
            actualSliceHeight,
            new Rectangle(0, 0, shelfWidth, shelfHeight),
            itemMask);
        // Must run after the slice is drawn, because it only fills outline pixels where the item
        // canvas is still transparent.
        AddWaterBarrelBottomRowOutline(itemCanvas, shelfWidth, shelfHeight, sprite, destinationX, destinationY, content.X, content.Y, content.Y + actualSliceHeight - 1, content.Width);

        // The item canvas has the same size as the shelf canvas, so its indexes match one to one.
        for (int i = 0; i < itemCanvas.Length; i++)
        {
            // clearFirst clears what lies under the item's own pixels before it is laid on, so it replaces an earlier item
            // there instead of blending over it; clearToSurface does the same down to the surface outline row as well.
            if ((clearFirst && itemMask[i]) || (clearToSurface && itemCanvas[i].A > 0))
                shelfCanvas[i] = Color.Transparent;
            if (itemCanvas[i].A > 0)
            {
                shelfCanvas[i] = BlendOver(itemCanvas[i], shelfCanvas[i]);
            }
        }
    }

    private void DrawMultiPurposeDryItem(
        Color[] shelfCanvas,
        int shelfWidth,
        int shelfHeight,
        ShelfItemSprite sprite,
        int sliceHeight,
        bool clipToBaseline)
    {
        // 按内容顶部裁切，底部对齐 y19 基准线，并在 12px 容器内水平居中。
        Rectangle content = sprite.ContentBounds;
        // A sliceHeight larger than the content just draws the whole content height.
        int actualSliceHeight = Math.Min(sliceHeight, content.Height);
        if (content.Width <= 0 || actualSliceHeight <= 0)
        {
            return;
        }

        // A width difference that doesn't split evenly rounds toward zero. Example: with a
        // 12-pixel container and 7-pixel content, (12 - 7) / 2 = 2, so content fills columns X+2
        // to X+8. Content wider than the container gets a negative offset and spills to the left.
        int destinationX = MultiPurposeShelfDryBaselineX + (MultiPurposeShelfDryBaselineWidth - content.Width) / 2;
        int destinationY = MultiPurposeShelfDryBaselineY - actualSliceHeight + 1;
        // With clipToBaseline, anything outside the container's columns is cut off; otherwise only
        // the shelf bounds apply.
        Rectangle clip = clipToBaseline
            ? new Rectangle(MultiPurposeShelfDryBaselineX, 0, MultiPurposeShelfDryBaselineWidth, shelfHeight)
            : new Rectangle(0, 0, shelfWidth, shelfHeight);
        DrawItemContentSlice(
            shelfCanvas,
            shelfWidth,
            shelfHeight,
            sprite,
            destinationX,
            destinationY,
            content.X,
            content.Y,
            content.Width,
            actualSliceHeight,
            clip);
    }

    /// <summary>
    /// Returns the first column with a non-transparent pixel in row sourceY, searching the given
    /// span from the left, or from the right when alignRight is set.
    /// </summary>
    private static int FindBottomRowAnchorX(
        ShelfItemSprite sprite,
        int sourceX,
        int sourceWidth,
        int sourceY,
        bool alignRight)
    {
        int start = alignRight ? sourceX + sourceWidth - 1 : sourceX;
        int end = alignRight ? sourceX - 1 : sourceX + sourceWidth;
        int step = alignRight ? -1 : 1;
        // The loop stops on end exactly, so a zero or negative width runs no steps and reaches the
        // fallback.
        for (int x = start; x != end; x += step)
        {
            // Columns or a row outside the sprite are skipped rather than read.
            if (x >= 0 && x < sprite.Width && sourceY >= 0 && sourceY < sprite.Height && sprite.Pixels[sourceY * sprite.Width + x].A > 0)
            {
                return x;
            }
        }

        // When the row is empty in that span, the span's edge is used: sourceX from the left, or
        // its last column from the right. The Max(0, …) makes a zero width give sourceX.
        return alignRight ? sourceX + Math.Max(0, sourceWidth - 1) : sourceX;
    }

    /// <summary>
    /// Adds a one-pixel outline row directly under the drawn slice, only below columns whose bottom
    /// source row is opaque.
    /// </summary>
    private static void AddWaterBarrelBottomRowOutline(
        Color[] canvas,
        int canvasWidth,
        int canvasHeight,
        ShelfItemSprite sprite,
        int destinationX,
        int destinationY,
        int sourceX,
        int sourceTopY,
        int sourceBottomY,
        int sourceWidth)
    {
        // The row just below the slice. Example: destinationY 10 and source rows 2 to 7 fill rows
        // 10 to 15, so the line goes on row 16.
        int lineY = destinationY + Math.Max(0, sourceBottomY - sourceTopY) + 1;
        int startX = Math.Max(0, sourceX);
        int endX = Math.Min(sprite.Width, sourceX + sourceWidth);
        for (int localX = startX; localX < endX; localX++)
        {
            // A bottom row outside the sprite gives no outline at all.
            if (sourceBottomY < 0 || sourceBottomY >= sprite.Height || sprite.Pixels[sourceBottomY * sprite.Width + localX].A == 0)
            {
                continue;
            }

            int x = destinationX + localX - sourceX;
            if (x < 0 || lineY < 0 || x >= canvasWidth || lineY >= canvasHeight)
            {
                continue;
            }

            int index = lineY * canvasWidth + x;
            // Existing pixels are never overwritten, so the outline only shows where the item
            // canvas is empty.
            if (canvas[index].A == 0)
            {
                canvas[index] = WaterBarrelOutline;
            }
        }
    }

    /// <summary>
    /// Returns a new sprite mirrored top to bottom; the input's pixel array is only read.
    /// </summary>
    private static ShelfItemSprite FlipSpriteVertical(ShelfItemSprite sprite)
    {
        Color[] pixels = new Color[sprite.Pixels.Length];
        for (int y = 0; y < sprite.Height; y++)
        {
            int sourceY = sprite.Height - 1 - y;
            for (int x = 0; x < sprite.Width; x++)
            {
                pixels[y * sprite.Width + x] = sprite.Pixels[sourceY * sprite.Width + x];
            }
        }

        // Content bounds are computed again because the transparent padding moves when the image
        // is flipped.
        return new ShelfItemSprite(sprite.Width, sprite.Height, pixels, GetContentBounds(pixels, sprite.Width, sprite.Height));
    }

    /// <summary>
    /// Copies a source rectangle, trimmed to the sprite's size, so that source point (sourceX,
    /// sourceY) lands on (destinationX, destinationY). When a mask is given, it marks every pixel
    /// actually written.
    /// </summary>
    private void DrawItemContentSlice(
        Color[] canvas,
        int canvasWidth,
        int canvasHeight,
        ShelfItemSprite sprite,
        int destinationX,
        int destinationY,
        int sourceX,
        int sourceY,
        int sourceWidth,
        int sourceHeight,
        Rectangle clip,
        bool[] mask = null)
    {
        int endY = Math.Min(sprite.Height, sourceY + sourceHeight);
        int endX = Math.Min(sprite.Width, sourceX + sourceWidth);
        // Starting at Max(0, …) skips source rows and columns before the sprite, while the offsets
        // below still use the raw sourceX and sourceY, so the pixels that remain keep their
        // intended positions.
        for (int y = Math.Max(0, sourceY); y < endY; y++)
        {
            for (int x = Math.Max(0, sourceX); x < endX; x++)
            {
                Color pixel = sprite.Pixels[y * sprite.Width + x];
                if (pixel.A == 0)
                {
                    continue;
                }

                int targetX = destinationX + x - sourceX;
                int targetY = destinationY + y - sourceY;
                if (targetX < 0 || targetY < 0 || targetX >= canvasWidth || targetY >= canvasHeight || !clip.Contains(targetX, targetY))
                {
                    continue;
                }

                int index = targetY * canvasWidth + targetX;
                canvas[index] = BlendOver(pixel, canvas[index]);
                if (mask != null)
                {
                    mask[index] = true;
                }
            }
        }
    }

    /// <summary>
    /// Draws a wooden shelf row: items after the front group stand at the back in full, and front
    /// items are drawn over them with their lower rows trimmed. The row canvas is then copied into
    /// the shelf with the same baseline mapping as the starter row.
    /// </summary>
    private void DrawWoodenShelfRow(
        Color[] shelfCanvas,
        int shelfWidth,
        int shelfHeight,
        MixedCanvasRow row,
        int rowIndex,
        IReadOnlyList<MixedRenderUnit> units)
    {
        Color[] rowCanvas = new Color[row.CanvasWidth * row.CanvasHeight];
        // Sprites come from GetWoodenShelfItemSprite rather than GetItemSprite, so wooden shelves
        // may use different art for the same item.
        var sprites = units.Select(unit => GetWoodenShelfItemSprite(unit.Item, unit.Chilled)).ToList();

        // Back items are the units after the first WoodenShelfFrontCapacity, capped at
        // WoodenShelfBackCapacity; extra units are not drawn.
        int longCount = Math.Min(WoodenShelfBackCapacity, Math.Max(0, sprites.Count - WoodenShelfFrontCapacity));
        for (int i = 0; i < longCount; i++)
        {
            ShelfItemSprite sprite = sprites[WoodenShelfFrontCapacity + i];
            // The first back item's content ends at the canvas's right edge; every later one
            // starts at column 0, so they may overlap each other.
            int x = i == 0
                ? row.CanvasWidth - sprite.ContentBounds.Right
                : -sprite.ContentBounds.X;
            int y = row.GreenBottomY - sprite.ContentBounds.Bottom + 1;
            DrawItemPixels(
                rowCanvas,
                null,
                writeLowerMask: false,
                blockByLowerMask: false,
                row.CanvasWidth,
                row.CanvasHeight,
                sprite,
                x,
                y,
                sourceY: 0,
                sprite.Height,
                new Rectangle(0, 0, row.CanvasWidth, row.CanvasHeight));
        }

        // Front items are drawn after the back ones so they blend over them.
        int frontCount = Math.Min(WoodenShelfFrontCapacity, sprites.Count);
        var frontPlacements = CreateWoodenFrontPlacements(row.CanvasWidth, sprites.Take(frontCount).ToArray());
        for (int i = 0; i < frontCount; i++)
        {
            ShelfItemSprite sprite = sprites[i];
            // Keeps sprite rows above ContentBounds.Bottom - WoodenShelfFrontTrimPixels. Example:
            // content bottom 16 and trim 3 give 13 rows, rows 0 to 12. Row 12 then lands on
            // GreenBottomY, so front items sit lower than back items by the trim.
            int sliceHeight = Math.Clamp(sprite.ContentBounds.Bottom - WoodenShelfFrontTrimPixels, 0, sprite.Height);
            if (sliceHeight <= 0)
            {
                continue;
            }

            int destinationY = row.GreenBottomY - sliceHeight + 1;
            DrawItemPixels(
                rowCanvas,
                null,
                writeLowerMask: false,
                blockByLowerMask: false,
                row.CanvasWidth,
                row.CanvasHeight,
                sprite,
                frontPlacements[i].X,
                destinationY,
                sourceY: 0,
                sliceHeight,
                new Rectangle(0, 0, row.CanvasWidth, row.CanvasHeight));
        }

        int width = Math.Min(row.Target.Width, row.CanvasWidth);
        // As in DrawStarterRow, row 0 keeps its full canvas and the Max(0, …) keeps the clamp
        // range valid for an empty canvas.
        int sourceY = rowIndex == 0 ? 0 : Math.Clamp(row.CropTop, 0, Math.Max(0, row.CanvasHeight - 1));
        int height = Math.Max(0, row.CanvasHeight - sourceY);
        int destinationX = row.Target.X;
        // Maps canvas row GreenBottomY onto Target.Y whatever the crop.
        int destinationRowY = row.Target.Y - row.GreenBottomY + sourceY;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Color pixel = rowCanvas[(sourceY + y) * row.CanvasWidth + x];
                if (pixel.A == 0)
                {
                    continue;
                }

                int targetX = destinationX + x;
                int targetY = destinationRowY + y;
                if (targetX < 0 || targetY < 0 || targetX >= shelfWidth || targetY >= shelfHeight)
                {
                    continue;
                }

                int targetIndex = targetY * shelfWidth + targetX;
                shelfCanvas[targetIndex] = BlendOver(pixel, shelfCanvas[targetIndex]);
            }
        }
    }

    /// <summary>
    /// Picks x positions for up to three front items, overlapping them just enough to fit the
    /// canvas width and centering them when they are narrower. Index 0 ends up rightmost.
    /// </summary>
    private static MixedItemPlacement[] CreateWoodenFrontPlacements(int canvasWidth, IReadOnlyList<ShelfItemSprite> sprites)
    {
        int count = sprites.Count;
        MixedItemPlacement[] placements = new MixedItemPlacement[count];
        if (count == 0)
        {
            return placements;
        }

        // Widths are of visible content, with a floor of 1 so an empty sprite still takes a
        // column.
        int[] widths = sprites
            .Select(sprite => Math.Max(1, sprite.ContentBounds.Width))
            .ToArray();
        int[] destinationXs = new int[count];
        int clipWidth = Math.Max(1, canvasWidth);

        if (count == 1)
        {
            destinationXs[0] = Math.Max(0, (clipWidth - widths[0]) / 2);
        }
        else if (count == 2)
        {
            // The overlap needed to fit. Example: width 16 and widths 10 and 9 give overflow 3, so
            // item 1 starts at 0 and item 0 at 0 + 9 - 3 = 6, ending at column 15.
            int overflow = Math.Max(0, widths.Sum() - clipWidth);
            int compactWidth = widths.Sum() - overflow;
            int startX = Math.Max(0, (clipWidth - compactWidth) / 2);
            destinationXs[1] = startX;
            destinationXs[0] = destinationXs[1] + widths[1] - overflow;
        }
        else
        {
            // The overlap is split between the two joints, and the left joint gets the odd pixel.
            // Example: width 16 and widths 6, 7, 8 give overflow 5, right 2, left 3, so item 2
            // starts at 0, item 1 at 5 and item 0 at 10.
            int overflow = Math.Max(0, widths.Sum() - clipWidth);
            int right = overflow / 2;
            int left = overflow - right;
            int compactWidth = widths.Sum() - right - left;
            // When the items fit without overlap, compactWidth is their plain total and the group
            // is centered.
            int startX = Math.Max(0, (clipWidth - compactWidth) / 2);
            destinationXs[2] = startX;
            destinationXs[1] = destinationXs[2] + widths[2] - left;
            destinationXs[0] = destinationXs[1] + widths[1] - right;
        }

        // The positions are where visible content starts; subtracting content.X turns them into
        // sprite origins.
        for (int i = 0; i < count; i++)
        {
            placements[i] = new MixedItemPlacement(destinationXs[i] - sprites[i].ContentBounds.X);
        }

        return placements;
    }

    /// <summary>
    /// Splits quantity over the rows in order, filling each row's lower layer and then its upper
    /// layer up to the row's capacity. Example: 7 items with capacity 3 give 3 lower and 3 upper in
    /// the first row, then 1 lower in the next. Fixed-slot rows use up one item and are drawn on
    /// the canvas right away, before the returned plans can be drawn.
    /// </summary>
    private RowDrawPlan[] CreateRowPlans(
        ShelfLayeredRenderLayout layout,
        ShelfLayeredRenderRow[] rows,
        ShelfItemSprite sprite,
        int quantity,
        Color[] canvas,
        int canvasWidth,
        int canvasHeight)
    {
        List<RowDrawPlan> plans = [];
        int remaining = quantity;

        foreach (ShelfLayeredRenderRow row in rows)
        {
            if (remaining <= 0)
            {
                break;
            }

            if (row.FixedItemSlot)
            {
                DrawFixedSlotItem(canvas, canvasWidth, canvasHeight, sprite, row.PlacementArea);
                remaining--;
                continue;
            }

            int capacity = GetRowLayerCapacity(layout, row, sprite);
            int lower = Math.Min(remaining, capacity);
            remaining -= lower;
            int upper = Math.Min(remaining, capacity);
            remaining -= upper;

            if (lower <= 0 && upper <= 0)
            {
                continue;
            }

            // Both layers are spaced for the full capacity, so a partly filled layer fills from
            // the right and lines up with a full one.
            ItemPlacement[] lowerPlacements = CreatePlacements(row.PlacementArea, sprite, lower, capacity);
            ItemPlacement[] upperPlacements = CreatePlacements(row.PlacementArea, sprite, upper, capacity);
            plans.Add(new RowDrawPlan(row, lowerPlacements, upperPlacements));
        }

        return plans.ToArray();
    }

    /// <summary>
    /// Centers the whole sprite, transparent padding included, in the slot area. A sprite larger
    /// than the area is pinned to the area's top-left corner and clipped to it.
    /// </summary>
    private void DrawFixedSlotItem(
        Color[] canvas,
        int canvasWidth,
        int canvasHeight,
        ShelfItemSprite sprite,
        ShelfRenderRect area)
    {
        int destinationX = area.X + Math.Max(0, (area.Width - sprite.Width) / 2);
        int destinationY = area.Y + Math.Max(0, (area.Height - sprite.Height) / 2);
        Rectangle clip = ToRectangle(area);
        DrawItemPixels(canvas, null, false, false, canvasWidth, canvasHeight, sprite, destinationX, destinationY, 0, sprite.Height, clip);
    }

    /// <summary>
    /// How many items fit in one layer of the row. Each item after the first advances by its
    /// content width reduced by the overlap ratio, which is clamped to 0 to 0.9. Example: width 10
    /// and overlap 0.4 give an advance of 6, so a 40-wide area fits 6; with a base of 2 and a
    /// maximum of 5 the result is 5.
    /// </summary>
    private int GetRowLayerCapacity(
        ShelfLayeredRenderLayout layout,
        ShelfLayeredRenderRow row,
        ShelfItemSprite sprite)
    {
        int fallbackMin = Math.Max(1, layout.BaseItemsPerRow);
        // The upper bound is raised to the lower one if the layout gives it smaller, so the final
        // clamp never sees min above max.
        int fallbackMax = Math.Max(fallbackMin, layout.MaxItemsPerRow);
        int contentWidth = Math.Max(1, sprite.ContentBounds.Width);
        int areaWidth = Math.Max(1, row.PlacementArea.Width);
        float advanceWidth = Math.Max(1f, contentWidth * (1f - Math.Clamp(layout.OverlapRatio, 0f, 0.9f)));
        int maxByGeometry = Math.Max(fallbackMin, (int)MathF.Floor(areaWidth / advanceWidth));
        return Math.Clamp(maxByGeometry, fallbackMin, fallbackMax);
    }

    /// <summary>
    /// Spreads rowCapacity slots so slot 0's content is flush with the area's right edge and the
    /// last slot's with its left edge; the first count slots are used. Example: area X 0, width 40,
    /// content 10, capacity 4 give step 10 and content x positions 30, 20, 10, 0. Capacity 1 puts
    /// every item at the right edge.
    /// </summary>
    private ItemPlacement[] CreatePlacements(
        ShelfRenderRect area,
        ShelfItemSprite sprite,
        int count,
        int rowCapacity)
    {
        ItemPlacement[] result = new ItemPlacement[count];
        int contentWidth = Math.Max(1, sprite.ContentBounds.Width);
        float usableWidth = area.Width - contentWidth;
        float step = rowCapacity <= 1
            ? 0f
            : usableWidth / (rowCapacity - 1);

        for (int i = 0; i < count; i++)
        {
            int occupantVisualX = (int)MathF.Round(area.X + area.Width - contentWidth - step * i);
            // PNG 四周可能有透明 padding；定位按可见内容边界，再减去内容在原图中的偏移。
            int destinationX = occupantVisualX - sprite.ContentBounds.X;
            result[i] = new ItemPlacement(destinationX);
        }

        return result;
    }

    private void DrawLowerCroppedItems(
        Color[] canvas,
        bool[] lowerMask,
        int canvasWidth,
        int canvasHeight,
        ShelfItemSprite sprite,
        ShelfLayeredRenderLayout layout,
        RowDrawPlan plan)
    {
        // Keeps the top rows of the sprite and drops the bottom SliceHeight rows, with SliceHeight
        // clamped so at least one row stays. Example: height 16 and SliceHeight 4 give 12 rows.
        int cropHeight = Math.Max(1, sprite.Height - Math.Clamp(layout.SliceHeight, 1, sprite.Height - 1));
        int layer3BottomY = GetLayer3BottomY(plan.Row, layout);
        // The cropped part ends just above layer3BottomY. Example: bottom 50 and 12 rows fill rows
        // 38 to 49.
        int destinationY = layer3BottomY - cropHeight;
        Rectangle clip = GetRowClip(plan.Row, canvasWidth, canvasHeight);

        foreach (ItemPlacement placement in plan.LowerPlacements)
        {
            // Marks every pixel written in lowerMask, so the upper pass cannot draw over these
            // items.
            DrawItemPixels(
                canvas,
                lowerMask,
                writeLowerMask: true,
                blockByLowerMask: false,
                canvasWidth,
                canvasHeight,
                sprite,
                placement.X,
                destinationY,
                sourceY: 0,
                cropHeight,
                clip);
        }
    }

    private void DrawUpperFullItems(
        Color[] canvas,
        bool[] lowerMask,
        int canvasWidth,
        int canvasHeight,
        ShelfItemSprite sprite,
        RowDrawPlan plan)
    {
        // The full sprite's bottom edge, padding included, lines up with the bottom of the
        // placement area.
        int destinationY = plan.Row.PlacementArea.Y + plan.Row.PlacementArea.Height - sprite.Height;
        Rectangle clip = GetRowClip(plan.Row, canvasWidth, canvasHeight);

        foreach (ItemPlacement placement in plan.UpperPlacements)
        {
            // Pixels already taken by the lower layer are skipped, so the lower items stay in
            // front even though the upper ones are drawn later.
            DrawItemPixels(
                canvas,
                lowerMask,
                writeLowerMask: false,
                blockByLowerMask: true,
                canvasWidth,
                canvasHeight,
                sprite,
                placement.X,
                destinationY,
                sourceY: 0,
                sprite.Height,
                clip);
        }
    }

    /// <summary>
    /// The bottom edge of the lower layer: the slice area's bottom if set, otherwise the clip
    /// area's, otherwise the placement area's bottom plus SliceHeight, with SliceHeight at least 1.
    /// </summary>
    private int GetLayer3BottomY(ShelfLayeredRenderRow row, ShelfLayeredRenderLayout layout)
    {
        if (row.SliceArea != null)
        {
            return row.SliceArea.Y + row.SliceArea.Height;
        }

        if (row.ClipArea != null)
        {
            return row.ClipArea.Y + row.ClipArea.Height;
        }

        int sliceHeight = Math.Max(1, layout.SliceHeight);
        return row.PlacementArea.Y + row.PlacementArea.Height + sliceHeight;
    }

    private Rectangle GetRowClip(ShelfLayeredRenderRow row, int canvasWidth, int canvasHeight)
    {
        return row.ClipArea != null
            ? ToRectangle(row.ClipArea)
            : new Rectangle(0, 0, canvasWidth, canvasHeight);
    }

    /// <summary>
    /// Copies sprite rows sourceY to sourceY + height - 1 across the full sprite width, with the
    /// first copied row on destinationY. The lower-mask check comes before blending, and the mask
    /// is written only after a pixel has been blended.
    /// </summary>
    private void DrawItemPixels(
        Color[] canvas,
        bool[] lowerMask,
        bool writeLowerMask,
        bool blockByLowerMask,
        int canvasWidth,
        int canvasHeight,
        ShelfItemSprite sprite,
        int destinationX,
        int destinationY,
        int sourceY,
        int height,
        Rectangle clip)
    {
        for (int y = sourceY; y < sourceY + height; y++)
        {
            for (int x = 0; x < sprite.Width; x++)
            {
                Color pixel = sprite.Pixels[y * sprite.Width + x];
                if (pixel.A == 0)
                {
                    continue;
                }

                int targetX = destinationX + x;
                int targetY = destinationY + y - sourceY;
                if (targetX < 0 || targetY < 0 || targetX >= canvasWidth || targetY >= canvasHeight || !clip.Contains(targetX, targetY))
                {
                    continue;
                }

                int targetIndex = targetY * canvasWidth + targetX;
                if (blockByLowerMask && lowerMask != null && lowerMask[targetIndex])
                {
                    continue;
                }

                canvas[targetIndex] = BlendOver(pixel, canvas[targetIndex]);
                if (writeLowerMask && lowerMask != null)
                {
                    lowerMask[targetIndex] = true;
                }
            }
        }
    }

    private ShelfBaseSprite GetBaseSprite(ShelfLayeredRenderLayout layout)
    {
        // A layout with no texture set falls back to the built-in mixed general shelf image.
        string asset = string.IsNullOrWhiteSpace(layout.WorldTextureAsset)
            ? "assets/furniture/mixed_general_shelf_world.png"
            : layout.WorldTextureAsset;
        return GetBaseSprite(layout, asset);
    }

    private ShelfBaseSprite GetBaseSprite(ShelfLayeredRenderLayout layout, string asset)
    {
        // The overload repeats the fallback for a blank asset passed in directly.
        if (string.IsNullOrWhiteSpace(asset))
        {
            asset = string.IsNullOrWhiteSpace(layout.WorldTextureAsset)
                ? "assets/furniture/mixed_general_shelf_world.png"
                : layout.WorldTextureAsset;
        }

        int scale = Math.Max(1, layout.CompositeScale);
        // The key holds the asset, the source size, the scale and the layout version, so a change
        // to any of them loads and caches a new sprite. Later calls with the same key return the
        // same object, so its pixels must not be changed.
        string cacheKey = $"{asset}|{layout.SourceWidth}x{layout.SourceHeight}|x{scale}|{layout.LayoutVersion}";
        if (baseCache.TryGetValue(cacheKey, out ShelfBaseSprite cached))
        {
            return cached;
        }

        // Loaded through SMAPI's mod content helper, relative to the mod folder.
        Texture2D texture = services.Helper.ModContent.Load<Texture2D>(asset);
        // Reads from the texture's top-left corner, trimmed to the texture's own size when the
        // layout asks for more.
        Rectangle source = new(0, 0, Math.Min(layout.SourceWidth, texture.Width), Math.Min(layout.SourceHeight, texture.Height));
        Color[] pixels = new Color[source.Width * source.Height];
        texture.GetData(0, source, pixels, 0, pixels.Length);
        // Scaling happens once here, so the cached sprite is already at composite scale.
        ShelfBaseSprite scaled = scale > 1
            ? ScaleSprite(source.Width, source.Height, pixels, scale)
            : new ShelfBaseSprite(source.Width, source.Height, pixels);
        baseCache[cacheKey] = scaled;
        return scaled;
    }
}
