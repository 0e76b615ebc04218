/*
 * Derives shelf stock layout geometry from marker-colored pixel components on canvas textures, and
 * supplies the helpers that draw stocked items onto those canvases. Each layout getter picks the
 * layout's PositionTextureAsset or a default path, reads the texture's pixels, finds marker
 * components with FindMarkerComponents, sorts them top-to-bottom then left-to-right, and turns
 * them into rows or slots. When markers are missing, it builds fallback bounds in their place.
 * Results live in per-shelf-type dictionaries on this instance keyed by asset path and
 * LayoutVersion, so an edited texture at the same path is only rescanned after the version
 * changes. The remaining helpers recolor and resample item sprites, find the pixel offset for
 * vertically stacked multi-purpose shelves, pick cash register frames, and grow alpha masks into
 * outlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Objects;

namespace CommercializationOfStardewValley.Services;

public sealed partial class ShelfLayeredStockRenderer
{
    /// <summary>
    /// Builds SquareShelfRowCount rows. Row i takes the i-th green marker in reading order; any row
    /// without one gets a fallback line at x 3, y 11 + 6i, spanning the width minus 6. For example,
    /// in a 32-pixel-wide texture, row 2 with no marker becomes (3, 23, 26, 1). Each row's height
    /// is the full texture height, and its red offset is always 0.
    /// </summary>
    private MixedCanvasRow[] GetSquareShelfRows(ShelfLayeredRenderLayout layout)
    {
        var textureAsset = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/square_shelf_canvas.png"
            : layout.PositionTextureAsset;
        // The key carries LayoutVersion so that bumping it forces a rescan of the same asset path.
        var cacheKey = $"{textureAsset}|{layout.LayoutVersion}";
        if (this.squareCanvasCache.TryGetValue(cacheKey, out var cachedLayout))
        {
            return cachedLayout.Rows;
        }

        var sourceTexture = this.services.Helper.ModContent.Load<Texture2D>(textureAsset);
        var canvasPixels = new Microsoft.Xna.Framework.Color[sourceTexture.Width * sourceTexture.Height];
        // GetData fills the array row-major, so pixel (x, y) sits at y * width + x.
        sourceTexture.GetData(canvasPixels);
        var markers = FindMarkerComponents(canvasPixels, sourceTexture.Width, sourceTexture.Height, MixedCanvasGreen)
            .OrderBy(component => component.Y)
            .ThenBy(component => component.X)
            .ToArray();
        var rows = new MixedCanvasRow[SquareShelfRowCount];
        for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            var greenMarker = rowIndex < markers.Length
                ? markers[rowIndex]
                : new MarkerBounds(3, Math.Max(0, 11 + (rowIndex * 6)), Math.Max(1, sourceTexture.Width - 6), 1);
            // Only Y is clamped into the texture; X and Width pass through as found or
            // synthesized, with Width raised to at least 1.
            var clampedGreenY = Math.Clamp(greenMarker.Y, 0, Math.Max(0, sourceTexture.Height - 1));
            rows[rowIndex] = new MixedCanvasRow(
                new Microsoft.Xna.Framework.Rectangle(greenMarker.X, clampedGreenY, Math.Max(1, greenMarker.Width), 1),
                Math.Max(1, greenMarker.Width),
                Math.Max(1, sourceTexture.Height),
                clampedGreenY,
                0);
        }

        var result = new MixedCanvasLayout(rows);
        this.squareCanvasCache[cacheKey] = result;
        return rows;
    }

    /// <summary>
    /// Same green-line scheme as the square shelf, but always with three rows and a fallback at x
    /// 6, y 20 + 8i, spanning the width minus 12. Every row after the first also records the
    /// absolute Y of a red marker above its green line; row 0 keeps 0.
    /// </summary>
    private MixedCanvasRow[] GetLargeWallShelfRows(ShelfLayeredRenderLayout layout)
    {
        var textureAsset = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/large_wall_shelf_canvas.png"
            : layout.PositionTextureAsset;
        var cacheKey = $"{textureAsset}|{layout.LayoutVersion}";
        if (this.largeWallCanvasCache.TryGetValue(cacheKey, out var cachedLayout))
        {
            return cachedLayout.Rows;
        }

        var sourceTexture = this.services.Helper.ModContent.Load<Texture2D>(textureAsset);
        var canvasPixels = new Microsoft.Xna.Framework.Color[sourceTexture.Width * sourceTexture.Height];
        sourceTexture.GetData(canvasPixels);
        var greenMarkers = FindMarkerComponents(canvasPixels, sourceTexture.Width, sourceTexture.Height, MixedCanvasGreen)
            .OrderBy(component => component.Y)
            .ThenBy(component => component.X)
            .ToArray();
        var redMarkers = FindMarkerComponents(canvasPixels, sourceTexture.Width, sourceTexture.Height, MixedCanvasRed)
            .OrderBy(component => component.Y)
            .ThenBy(component => component.X)
            .ToArray();
        var rows = new MixedCanvasRow[3];
        for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            var greenMarker = rowIndex < greenMarkers.Length
                ? greenMarkers[rowIndex]
                : new MarkerBounds(6, Math.Max(0, 20 + (rowIndex * 8)), Math.Max(1, sourceTexture.Width - 12), 1);
            var clampedGreenY = Math.Clamp(greenMarker.Y, 0, Math.Max(0, sourceTexture.Height - 1));
            var redAboveGreen = 0;
            if (rowIndex > 0)
            {
                // Takes the nearest red component above this green line (largest Y below it) that
                // shares at least one column with it. The Width <= 0 test below treats the default
                // result as no match.
                var alignedRedAbove = redMarkers
                    .Where(component => ComponentsOverlapX(component, greenMarker) && component.Y < greenMarker.Y)
                    .OrderByDescending(component => component.Y)
                    .FirstOrDefault();
                // With no aligned red marker, this falls back to the red marker whose
                // reading-order index is one less than the row index, if there is one.
                if (alignedRedAbove.Width <= 0 && rowIndex - 1 < redMarkers.Length)
                {
                    alignedRedAbove = redMarkers[rowIndex - 1];
                }

                // The stored value is an absolute texture Y, not a distance from the green line.
                // It is clamped into the texture when the row is built.
                redAboveGreen = alignedRedAbove.Width > 0 ? alignedRedAbove.Y : 0;
            }

            rows[rowIndex] = new MixedCanvasRow(
                new Microsoft.Xna.Framework.Rectangle(greenMarker.X, clampedGreenY, Math.Max(1, greenMarker.Width), 1),
                Math.Max(1, greenMarker.Width),
                Math.Max(1, sourceTexture.Height),
                clampedGreenY,
                Math.Clamp(redAboveGreen, 0, Math.Max(0, sourceTexture.Height - 1)));
        }

        var result = new MixedCanvasLayout(rows);
        this.largeWallCanvasCache[cacheKey] = result;
        return rows;
    }

    /// <summary>
    /// Produces exactly one row from the topmost green marker. The row's height ends at that line:
    /// a marker at y 13 gives height 14 and a green offset of 13. With no marker, the line falls on
    /// the last pixel row, at x 2, spanning the width minus 4.
    /// </summary>
    private MixedCanvasRow[] GetWallCanvasRows(ShelfLayeredRenderLayout layout)
    {
        var textureAsset = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/wall_shelf_canvas.png"
            : layout.PositionTextureAsset;
        var cacheKey = $"{textureAsset}|{layout.LayoutVersion}";
        if (this.wallCanvasCache.TryGetValue(cacheKey, out var cachedLayout))
        {
            return cachedLayout.Rows;
        }

        var sourceTexture = this.services.Helper.ModContent.Load<Texture2D>(textureAsset);
        var canvasPixels = new Microsoft.Xna.Framework.Color[sourceTexture.Width * sourceTexture.Height];
        sourceTexture.GetData(canvasPixels);
        var markerBounds = FindMarkerComponents(canvasPixels, sourceTexture.Width, sourceTexture.Height, MixedCanvasGreen)
            .OrderBy(component => component.Y)
            .ThenBy(component => component.X)
            .FirstOrDefault();
        if (markerBounds.Width <= 0)
        {
            markerBounds = new MarkerBounds(2, Math.Max(0, sourceTexture.Height - 1), Math.Max(1, sourceTexture.Width - 4), 1);
        }

        var height = Math.Max(1, markerBounds.Y + 1);
        var rows = new[]
        {
            new MixedCanvasRow(
                new Microsoft.Xna.Framework.Rectangle(markerBounds.X, markerBounds.Y, Math.Max(1, markerBounds.Width), 1),
                Math.Max(1, markerBounds.Width),
                height,
                Math.Clamp(markerBounds.Y, 0, height - 1),
                0)
        };

        var result = new MixedCanvasLayout(rows);
        this.wallCanvasCache[cacheKey] = result;
        return rows;
    }

    /// <summary>
    /// The row height is the span from the first white marker's top to the first green line,
    /// inclusive. All rows share that height and green offset. Rows beyond the found green markers
    /// reuse the first green marker (or the fallback (4, 24, 24, 1)), not a synthesized position.
    /// </summary>
    private MixedCanvasRow[] GetWoodenCanvasRows(ShelfLayeredRenderLayout layout)
    {
        var textureAsset = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/wooden_shelf_canvas.png"
            : layout.PositionTextureAsset;
        var cacheKey = $"{textureAsset}|{layout.LayoutVersion}";
        if (this.woodenCanvasCache.TryGetValue(cacheKey, out var cachedLayout))
        {
            return cachedLayout.Rows;
        }

        var sourceTexture = this.services.Helper.ModContent.Load<Texture2D>(textureAsset);
        var canvasPixels = new Microsoft.Xna.Framework.Color[sourceTexture.Width * sourceTexture.Height];
        sourceTexture.GetData(canvasPixels);
        var sourceGreenMarkers = FindMarkerComponents(canvasPixels, sourceTexture.Width, sourceTexture.Height, MixedCanvasGreen)
            .OrderBy(component => component.Y)
            .ThenBy(component => component.X)
            .ToArray();
        var sourceWhiteMarkers = FindMarkerComponents(canvasPixels, sourceTexture.Width, sourceTexture.Height, WoodenCanvasWhite)
            .OrderBy(component => component.Y)
            .ThenBy(component => component.X)
            .ToArray();
        var sourceRedMarkers = FindMarkerComponents(canvasPixels, sourceTexture.Width, sourceTexture.Height, MixedCanvasRed)
            .OrderBy(component => component.Y)
            .ThenBy(component => component.X)
            .ToArray();
        var greenMarker = sourceGreenMarkers.Length > 0
            ? sourceGreenMarkers[0]
            : new MarkerBounds(4, 24, 24, 1);
        // With no white marker, a 15-pixel band ending just above the green line stands in. The
        // fallback green at y 24 therefore gives white y 9, height 16 and offset 15.
        var whiteMarker = sourceWhiteMarkers.Length > 0
            ? sourceWhiteMarkers[0]
            : new MarkerBounds(greenMarker.X, Math.Max(0, greenMarker.Y - 15), greenMarker.Width, 15);
        var height = Math.Max(1, greenMarker.Y - whiteMarker.Y + 1);
        var greenOffsetFromBottom = Math.Clamp(greenMarker.Y - whiteMarker.Y, 0, height - 1);
        // This is the smallest red Y, meaning the topmost red component. int.MaxValue marks that
        // none exists.
        var bottomRedY = sourceRedMarkers.Length == 0
            ? int.MaxValue
            : sourceRedMarkers.Min(component => component.Y);
        var rows = new MixedCanvasRow[WoodenShelfRowCount];
        for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            var marker = rowIndex < sourceGreenMarkers.Length ? sourceGreenMarkers[rowIndex] : greenMarker;
            // This is the top of this row's band in texture coordinates.
            var markerY = marker.Y - greenOffsetFromBottom;
            // This is the red marker's Y relative to the band top, clamped into [0, height - 1].
            // For example, red at 50 with marker y 56 and offset 15 gives markerY 41 and a value
            // of 9. Row 0, and the case with no red marker, keep 0.
            var redBottomY = rowIndex == 0 || bottomRedY == int.MaxValue
                ? 0
                : bottomRedY - markerY;
            rows[rowIndex] = new MixedCanvasRow(
                new Microsoft.Xna.Framework.Rectangle(marker.X, marker.Y, Math.Max(1, marker.Width), 1),
                Math.Max(1, marker.Width),
                height,
                greenOffsetFromBottom,
                Math.Clamp(redBottomY, 0, Math.Max(0, height - 1)));
        }

        var result = new MixedCanvasLayout(rows);
        this.woodenCanvasCache[cacheKey] = result;
        return rows;
    }

    /// <summary>
    /// shelfWidth is part of the key because slot X values depend on it. Slot X is measured from a
    /// frame of shelfWidth pixels aligned to the texture's right edge. For example, a 96-wide
    /// texture with shelfWidth 48 maps a component at X 60 to slot X 12, and components left of the
    /// frame come out negative. Only red components exactly 16×16 are kept, ordered left to right,
    /// and an empty result is cached too.
    /// </summary>
    private MarkerBounds[] GetExhibitionSlots(ShelfLayeredRenderLayout layout, int shelfWidth)
    {
        var textureAsset = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/exhibition_shelf_canvas.png"
            : layout.PositionTextureAsset;
        var cacheKey = $"{textureAsset}|{layout.LayoutVersion}|{shelfWidth}";
        if (this.exhibitionMarkerCache.TryGetValue(cacheKey, out var cachedSlots))
        {
            return cachedSlots;
        }

        var canvasTexture = this.services.Helper.ModContent.Load<Texture2D>(textureAsset);
        var canvasPixels = new Microsoft.Xna.Framework.Color[canvasTexture.Width * canvasTexture.Height];
        canvasTexture.GetData(canvasPixels);
        var markerFrameLeft = Math.Max(0, canvasTexture.Width - Math.Max(1, shelfWidth));
        var slots = FindMarkerComponents(canvasPixels, canvasTexture.Width, canvasTexture.Height, ExhibitionMarkerRed)
            .Select(component => new MarkerBounds(
                component.X - markerFrameLeft,
                component.Y,
                component.Width,
                component.Height))
            .Where(component => component.Width == 16 && component.Height == 16)
            .OrderBy(component => component.X)
            .ToArray();
        this.exhibitionMarkerCache[cacheKey] = slots;
        return slots;
    }

    /// <summary>
    /// The intervals are half-open, so edges that only touch do not overlap: a at X 0 with width 4
    /// and b at X 4 return false.
    /// </summary>
    private static bool ComponentsOverlapX(MarkerBounds a, MarkerBounds b)
    {
        return a.X < b.X + b.Width && a.X + a.Width > b.X;
    }

    /// <summary>
    /// A zero offset returns the same sprite instance. Otherwise every pixel goes into a new array,
    /// fully transparent pixels are copied untouched, and the source ContentBounds is reused.
    /// </summary>
    private ShelfItemSprite ApplyHsvOffset(ShelfItemSprite sprite, (float Hue, float Saturation, float Value) offset)
    {
        if (offset.Hue == 0f && offset.Saturation == 0f && offset.Value == 0f)
        {
            return sprite;
        }

        var pixels = new Microsoft.Xna.Framework.Color[sprite.Pixels.Length];
        for (var index = 0; index < pixels.Length; index++)
        {
            var color = sprite.Pixels[index];
            if (color.A == 0)
            {
                pixels[index] = color;
                continue;
            }

            RgbToHsv(color, out var hue, out var saturation, out var value);
            // C# % keeps the dividend's sign, so a negative result is wrapped back into [0, 360).
            // For example, hue 5 with offset -12 gives -7, which becomes 353.
            hue = (hue + offset.Hue) % 360f;
            if (hue < 0f)
            {
                hue += 360f;
            }

            saturation = Math.Clamp(saturation + offset.Saturation, 0f, 1f);
            value = Math.Clamp(value + offset.Value, 0f, 1f);
            pixels[index] = HsvToRgb(hue, saturation, value, color.A);
        }

        return new ShelfItemSprite(sprite.Width, sprite.Height, pixels, sprite.ContentBounds);
    }

    /// <summary>
    /// Applies a fixed warm-shift recolor, then nearest-neighbor resamples the sprite to a
    /// WoodenShelfItemSize square, ignoring its aspect ratio. For a 16-pixel source and a size of
    /// 12, x 11 reads floor(176 / 12) = 14. The content bounds are recomputed because the scaling
    /// moves them.
    /// </summary>
    private ShelfItemSprite GetWoodenShelfItemSprite(CosItemDef item, bool chilled)
    {
        var sprite = this.ApplyHsvOffset(this.GetItemSprite(item, chilled), (-12f, 0.06f, -0.02f));
        var pixels = new Microsoft.Xna.Framework.Color[WoodenShelfItemSize * WoodenShelfItemSize];
        for (var y = 0; y < WoodenShelfItemSize; y++)
        {
            var sourceY = Math.Min(sprite.Height - 1, (int)MathF.Floor((y * sprite.Height) / (float)WoodenShelfItemSize));
            for (var x = 0; x < WoodenShelfItemSize; x++)
            {
                var sourceX = Math.Min(sprite.Width - 1, (int)MathF.Floor((x * sprite.Width) / (float)WoodenShelfItemSize));
                pixels[(y * WoodenShelfItemSize) + x] = sprite.Pixels[(sourceY * sprite.Width) + sourceX];
            }
        }

        return new ShelfItemSprite(WoodenShelfItemSize, WoodenShelfItemSize, pixels, GetContentBounds(pixels, WoodenShelfItemSize, WoodenShelfItemSize));
    }

    /// <summary>
    /// Gathers the unbroken column of same-definition shelves directly below and above this
    /// object's tile, stopping at the first tile that fails the match. The shelf earliest in the
    /// saved shelf list counts as the top shelf, with ties broken by the smaller TileY. The result
    /// is the tile distance times MultiPurposeShelfRenderOffsetPixels: this shelf at Y 10 and the
    /// top at Y 8 give -2 times that constant. A lone shelf, or one without a location, gives 0.
    /// </summary>
    private int GetMultiPurposeShelfRenderOffset(StardewValley.Object obj, ShelfState shelf, ShelfDef shelfDef)
    {
        var location = obj.Location;
        if (location is null)
        {
            return 0;
        }

        var tile = new Microsoft.Xna.Framework.Point((int)obj.TileLocation.X, (int)obj.TileLocation.Y);
        var matchingShelves = new List<ShelfState> { shelf };
        for (var checkY = tile.Y + 1; this.TryGetSameShelfAt(location, new Microsoft.Xna.Framework.Vector2(tile.X, checkY), shelfDef.Id, out var lowerShelf) && lowerShelf != null; checkY++)
        {
            matchingShelves.Add(lowerShelf);
        }

        for (var checkY = tile.Y - 1; this.TryGetSameShelfAt(location, new Microsoft.Xna.Framework.Vector2(tile.X, checkY), shelfDef.Id, out var upperShelf) && upperShelf != null; checkY--)
        {
            matchingShelves.Add(upperShelf);
        }

        var topShelf = matchingShelves
            .OrderBy(candidate => this.GetShelfStateOrder(candidate))
            .ThenBy(candidate => candidate.TileY)
            .First();
        return (topShelf.TileY - shelf.TileY) * MultiPurposeShelfRenderOffsetPixels;
    }

    /// <summary>
    /// Does a linear, case-insensitive search by InstanceId. Shelves not in the save sort last via
    /// int.MaxValue.
    /// </summary>
    private int GetShelfStateOrder(ShelfState shelf)
    {
        var index = this.services.Save.Current.Shelves.FindIndex(candidate => candidate.InstanceId.Equals(shelf.InstanceId, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? int.MaxValue : index;
    }

    /// <summary>
    /// Both checks must pass: the game object at the tile must resolve to a definition with this
    /// ID, and the store's placed-shelf record at that tile must carry the same ID. Both
    /// comparisons ignore case.
    /// </summary>
    private bool TryGetSameShelfAt(StardewValley.GameLocation location, Microsoft.Xna.Framework.Vector2 tile, string shelfDefId, out ShelfState? shelf)
    {
        shelf = null;
        if (!location.objects.TryGetValue(tile, out var candidate)
            || !this.services.Store.TryGetShelfDef(candidate, out var candidateDef)
            || candidateDef is null
            || !candidateDef.Id.Equals(shelfDefId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return this.services.Store.TryGetPlacedShelfAt(location, tile, out shelf)
            && shelf is not null
            && shelf.ShelfDefId.Equals(shelfDefId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits the texture into three equal columns; integer division drops any leftover pixels.
    /// Facing 0 uses column 1, facings 1 and 3 use column 2 with facing 1 mirrored, and anything
    /// else uses column 0. For a 48-wide texture, facing 1 gives source x 32, width 16, flipped.
    /// </summary>
    private static (Microsoft.Xna.Framework.Rectangle SourceRect, Microsoft.Xna.Framework.Graphics.SpriteEffects Effect) GetDirectionalRegisterFrame(Texture2D texture, int facingDirection)
    {
        var frameWidth = Math.Max(1, texture.Width / 3);
        var frameHeight = Math.Max(1, texture.Height);
        var frameIndex = facingDirection switch
        {
            0 => 1,
            1 or 3 => 2,
            _ => 0
        };
        var effect = facingDirection == 1
            ? Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally
            : Microsoft.Xna.Framework.Graphics.SpriteEffects.None;
        return (new Microsoft.Xna.Framework.Rectangle(frameIndex * frameWidth, 0, frameWidth, frameHeight), effect);
    }

    /// <summary>
    /// Unlike string.GetHashCode, this gives the same value in every process. Upper-casing makes it
    /// case-insensitive, and overflow wraps in the default unchecked context. For "a": 17 * 31 + 65
    /// = 592.
    /// </summary>
    private static int StableHash(string value)
    {
        var hash = 17;
        foreach (var character in value)
        {
            hash = (hash * 31) + char.ToUpperInvariant(character);
        }

        return hash;
    }

    /// <summary>
    /// amount is not clamped, so values outside 0 to 1 extrapolate.
    /// </summary>
    private static float Lerp(float start, float end, float amount)
    {
        return start + ((end - start) * amount);
    }

    /// <summary>
    /// NextDouble is in [0, 1), so the result lies in [min, max).
    /// </summary>
    private static float NextRandomFloat(Random random, float min, float max)
    {
        return min + ((float)random.NextDouble() * (max - min));
    }

    private static bool[] GetAlphaMask(Microsoft.Xna.Framework.Color[] pixels)
    {
        var mask = new bool[pixels.Length];
        for (var index = 0; index < pixels.Length; index++)
        {
            mask[index] = pixels[index].A > 0;
        }

        return mask;
    }

    /// <summary>
    /// Returns a copy of the source mask grown by the outline pixels. Each masked pixel with an
    /// empty pixel below gains an outline pixel there. Within the bottom 8 rows of the mask bounds,
    /// a masked pixel with an empty left neighbor also gains one to its left. The color is written
    /// only onto transparent canvas pixels, but the returned mask is marked either way. Tests read
    /// the original mask, so new pixels never cascade.
    /// </summary>
    private static bool[] AddRestrictedOutline(Microsoft.Xna.Framework.Color[] canvas, int width, int height, bool[] sourceMask, Microsoft.Xna.Framework.Color color)
    {
        var expanded = new bool[sourceMask.Length];
        void WriteOutlinePixel(int x, int y)
        {
            var index = (y * width) + x;
            if (canvas[index].A == 0)
            {
                canvas[index] = color;
            }

            expanded[index] = true;
        }

        Array.Copy(sourceMask, expanded, sourceMask.Length);
        if (!TryGetMaskBounds(sourceMask, width, height, out var bounds))
        {
            return expanded;
        }

        // Rectangle.Bottom is exclusive. Bounds with top 2 and height 20 therefore give 22 - 8 =
        // 14, covering rows 14 to 21.
        var bottomFaceTop = Math.Max(bounds.Top, bounds.Bottom - 8);
        for (var y = bounds.Top; y < bounds.Bottom; y++)
        {
            for (var x = bounds.Left; x < bounds.Right; x++)
            {
                if (!sourceMask[(y * width) + x])
                {
                    continue;
                }

                if (y + 1 < height && !sourceMask[((y + 1) * width) + x])
                {
                    WriteOutlinePixel(x, y + 1);
                }

                if (y >= bottomFaceTop && x - 1 >= 0 && !sourceMask[(y * width) + x - 1])
                {
                    WriteOutlinePixel(x - 1, y);
                }
            }
        }

        return expanded;
    }

    /// <summary>
    /// The bounds call only exits early on an empty mask; the scan then covers the whole image. The
    /// last row is skipped because there is nothing below it, and the mask itself is not updated.
    /// </summary>
    private static void AddBottomOutline(Microsoft.Xna.Framework.Color[] canvas, int width, int height, bool[] sourceMask, Microsoft.Xna.Framework.Color color)
    {
        if (!TryGetMaskBounds(sourceMask, width, height, out _))
        {
            return;
        }

        for (var y = 0; y < height - 1; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var index = (y * width) + x;
                if (!sourceMask[index] || sourceMask[((y + 1) * width) + x])
                {
                    continue;
                }

                var outlineIndex = ((y + 1) * width) + x;
                if (canvas[outlineIndex].A == 0)
                {
                    canvas[outlineIndex] = color;
                }
            }
        }
    }

    /// <summary>
    /// Tracks inclusive minimum and maximum coordinates, then converts them to a size: masked
    /// pixels at x 3 to 5 on row 2 give (3, 2, 3, 1). An all-false mask leaves right below left and
    /// returns Rectangle.Empty with false.
    /// </summary>
    private static bool TryGetMaskBounds(bool[] mask, int width, int height, out Microsoft.Xna.Framework.Rectangle bounds)
    {
        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (!mask[(y * width) + x])
                {
                    continue;
                }

                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        }

        if (right < left || bottom < top)
        {
            bounds = Microsoft.Xna.Framework.Rectangle.Empty;
            return false;
        }

        bounds = new Microsoft.Xna.Framework.Rectangle(left, top, right - left + 1, bottom - top + 1);
        return true;
    }
}
