/*
 * Pixel-level helpers for the layered shelf stock renderer. They find marker-coloured regions in
 * shelf art, convert between RGB and HSV, upscale sprites by whole-pixel blocks, and read and
 * cache item sprites from the game's item registry. They also blend colours, upload textures,
 * parse colour strings, scale layout rows, turn tile positions into screen rectangles and layer
 * depths, and classify a layout by its render mode name. Pixel arrays are row-major (index = y *
 * width + x) with straight alpha, and CreateTexture premultiplies a copy just before upload.
 * GetItemSprite is the one instance method and shares the itemCache, keyed by item id plus an
 * optional chilled suffix.
 */
using CommercializationOfStardewValley.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.ItemTypeDefinitions;
using System.Linq;

namespace CommercializationOfStardewValley.Services;

public sealed partial class ShelfLayeredStockRenderer
{
    /// <summary>
    /// Breadth-first flood fill that groups 4-connected pixels matching the marker RGB and returns
    /// one bounding box per group. Pixels that touch only diagonally form separate groups. Groups
    /// come out in the order of their first pixel in a top-to-bottom, left-to-right scan.
    /// </summary>
    private static MarkerBounds[] FindMarkerComponents(Color[] pixels, int width, int height, Color marker)
    {
        var visited = new bool[pixels.Length];
        var components = new List<MarkerBounds>();
        var queue = new Queue<Point>();

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                if (visited[index] || !IsExactMarker(pixels[index], marker))
                {
                    continue;
                }

                // Marking a pixel before it is queued, here and in Enqueue, keeps any pixel from
                // entering the queue twice or from seeding a second component.
                visited[index] = true;
                queue.Enqueue(new Point(x, y));
                int minX = x, minY = y, maxX = x, maxY = y;
                while (queue.Count > 0)
                {
                    var point = queue.Dequeue();
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);

                    Enqueue(point.X + 1, point.Y);
                    Enqueue(point.X - 1, point.Y);
                    Enqueue(point.X, point.Y + 1);
                    Enqueue(point.X, point.Y - 1);
                }

                // Bounds are inclusive, so a group spanning x 3..5 and y 7..7 yields width 3 and
                // height 1.
                components.Add(new MarkerBounds(minX, minY, maxX - minX + 1, maxY - minY + 1));
            }
        }

        return components.ToArray();

        // The local function shares visited, queue, pixels and marker with the loop, so neighbours
        // found here grow the component currently being drained.
        void Enqueue(int neighborX, int neighborY)
        {
            if (neighborX < 0 || neighborY < 0 || neighborX >= width || neighborY >= height)
            {
                return;
            }

            int neighborIndex = neighborY * width + neighborX;
            if (visited[neighborIndex] || !IsExactMarker(pixels[neighborIndex], marker))
            {
                return;
            }

            visited[neighborIndex] = true;
            queue.Enqueue(new Point(neighborX, neighborY));
        }
    }

    /// <summary>
    /// Alpha only has to be nonzero. A fully transparent pixel with the marker's RGB is not a
    /// match, and partial transparency still matches.
    /// </summary>
    private static bool IsExactMarker(Color color, Color marker)
    {
        return color.A > 0 && color.R == marker.R && color.G == marker.G && color.B == marker.B;
    }

    /// <summary>
    /// Standard hexcone conversion: h is in degrees within [0, 360), s and v are in [0, 1], and
    /// grey pixels (delta 0) get hue 0 and, when black, saturation 0.
    /// </summary>
    private static void RgbToHsv(Color color, out float h, out float s, out float v)
    {
        float r = color.R / 255f;
        float g = color.G / 255f;
        float b = color.B / 255f;
        float max = Math.Max(r, Math.Max(g, b));
        float min = Math.Min(r, Math.Min(g, b));
        float delta = max - min;
        h = 0;
        if (delta > 0)
        {
            if (max == r)
            {
                // C# % keeps the sign of the dividend, so this can be negative. For (255, 0, 128)
                // it gives about -30, which the wrap below turns into about 330.
                h = 60f * (((g - b) / delta) % 6f);
            }
            else if (max == g)
            {
                h = 60f * (((b - r) / delta) + 2f);
            }
            else
            {
                h = 60f * (((r - g) / delta) + 4f);
            }

            if (h < 0)
            {
                h += 360f;
            }
        }

        s = max <= 0 ? 0 : delta / max;
        v = max;
    }

    /// <summary>
    /// Inverse of RgbToHsv for h in [0, 360). For h 120, s 1, v 1: c = 1, x = 0, m = 0, the &lt;
    /// 180 branch gives (0, 1, 0), and the result is pure green. Values of 300 or more fall into
    /// the last branch. Alpha is passed through unchanged.
    /// </summary>
    private static Color HsvToRgb(float h, float s, float v, byte alpha)
    {
        float c = v * s;
        float x = c * (1f - MathF.Abs((h / 60f) % 2f - 1f));
        float m = v - c;
        var (r1, g1, b1) = h switch
        {
            < 60f => (c, x, 0f),
            < 120f => (x, c, 0f),
            < 180f => (0f, c, x),
            < 240f => (0f, x, c),
            < 300f => (x, 0f, c),
            _ => (c, 0f, x)
        };
        return new Color(ToByte((r1 + m) * 255f), ToByte((g1 + m) * 255f), ToByte((b1 + m) * 255f), alpha);
    }

    /// <summary>
    /// Nearest-neighbour integer upscale in which every source pixel becomes a scale-by-scale
    /// block. A 2x1 sprite at scale 3 becomes 6x3, and target x 4 reads source x 4 / 3 = 1.
    /// </summary>
    private static ShelfBaseSprite ScaleSprite(int width, int height, Color[] pixels, int scale)
    {
        int scaled = width * scale;
        int scaledHeight = height * scale;
        var result = new Color[scaled * scaledHeight];
        for (int y = 0; y < scaledHeight; y++)
        {
            int sourceY = y / scale;
            for (int x = 0; x < scaled; x++)
            {
                int sourceX = x / scale;
                result[y * scaled + x] = pixels[sourceY * width + sourceX];
            }
        }

        return new ShelfBaseSprite(scaled, scaledHeight, result);
    }

    /// <summary>
    /// Returns the cached sprite when present, so the texture region is read once per key. The
    /// chilled and normal variants of one item are cached separately because their pixels differ.
    /// </summary>
    private ShelfItemSprite GetItemSprite(CosItemDef item, bool chilled = false)
    {
        string cacheKey = chilled ? item.Id + "|chilled" : item.Id;
        if (this.itemCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        ParsedItemData data = ItemRegistry.GetDataOrErrorItem(GetItemRegistryId(item));
        Rectangle source = data.GetSourceRect();
        var texture = data.GetTexture();
        var pixels = new Color[source.Width * source.Height];
        // Only the item's source rectangle is copied out of its sheet, so the pixel array and the
        // bounds below are local to that rectangle.
        texture.GetData(0, source, pixels, 0, pixels.Length);
        if (chilled)
        {
            // The tint runs before caching, so the cached chilled entry already holds the tinted
            // pixels. Fully transparent pixels are untouched, so the content bounds match the
            // untinted sprite.
            ApplyColdTint(pixels);
        }
        var contentBounds = GetContentBounds(pixels, source.Width, source.Height);
        var sprite = new ShelfItemSprite(source.Width, source.Height, pixels, contentBounds);
        this.itemCache[cacheKey] = sprite;
        return sprite;
    }

    /// <summary>
    /// A non-blank QualifiedItemId wins. Otherwise weapons get the "(W)" type prefix, and every
    /// other category passes StardewObjectId through unprefixed for the registry to resolve.
    /// </summary>
    private static string GetItemRegistryId(CosItemDef item)
    {
        if (!string.IsNullOrWhiteSpace(item.QualifiedItemId))
        {
            return item.QualifiedItemId!;
        }
        return item.Category == CosItemCategory.Weapon
            ? "(W)" + item.StardewObjectId
            : item.StardewObjectId;
    }

    /// <summary>
    /// Per-channel linear scale plus offset, clamped to a byte, that pushes colours toward blue. A
    /// black pixel becomes (14, 45, 71). Alpha is kept, and fully transparent pixels are skipped so
    /// they stay invisible.
    /// </summary>
    private static void ApplyColdTint(Color[] pixels)
    {
        for (int i = 0; i < pixels.Length; i++)
        {
            var color = pixels[i];
            if (color.A == 0)
            {
                continue;
            }

            byte r = ToByte(color.R * 0.82f + 14.400001f);
            byte g = ToByte(color.G * 0.92f + 45.1f);
            byte b = ToByte(color.B * 1.05f + 71.4f);
            pixels[i] = new Color(r, g, b, color.A);
        }
    }

    /// <summary>
    /// Tight box around pixels with nonzero alpha, in sprite-local coordinates. A fully transparent
    /// sprite falls back to the whole sprite rectangle rather than an empty one.
    /// </summary>
    private static Rectangle GetContentBounds(Color[] pixels, int width, int height)
    {
        int minX = width, minY = height, maxX = -1, maxY = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (pixels[y * width + x].A == 0)
                {
                    continue;
                }
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }

        return maxX >= minX && maxY >= minY
            ? new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1)
            : new Rectangle(0, 0, width, height);
    }

    /// <summary>
    /// Same scan restricted to a sub-rectangle of a larger texture, with results in texture
    /// coordinates. Unlike the overload above, an all-transparent region returns Rectangle.Empty,
    /// so callers can test for emptiness.
    /// </summary>
    private static Rectangle GetContentBounds(Color[] pixels, int textureWidth, Rectangle source)
    {
        // The start values lie just outside the region, so the first opaque pixel replaces all
        // four, and the test below fails only when none was found.
        int minX = source.Right, minY = source.Bottom, maxX = source.Left - 1, maxY = source.Top - 1;
        for (int y = source.Top; y < source.Bottom; y++)
        {
            for (int x = source.Left; x < source.Right; x++)
            {
                if (pixels[y * textureWidth + x].A == 0)
                {
                    continue;
                }
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }

        return maxX >= minX && maxY >= minY
            ? new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1)
            : Rectangle.Empty;
    }

    /// <summary>
    /// Porter-Duff source-over on straight-alpha colours. Half-transparent red (255, 0, 0, 128)
    /// over opaque blue gives outA 1 and (128, 0, 127, 255). Dividing by outA keeps the result
    /// un-premultiplied, and an opaque source short-circuits without arithmetic.
    /// </summary>
    private static Color BlendOver(Color source, Color destination)
    {
        if (source.A == 255)
        {
            return source;
        }

        float sourceA = source.A / 255f;
        float destA = destination.A / 255f;
        float outA = sourceA + destA * (1f - sourceA);
        // Both inputs fully transparent would otherwise divide by zero.
        if (outA <= 0)
        {
            return Color.Transparent;
        }

        byte r = ToByte((source.R * sourceA + destination.R * destA * (1f - sourceA)) / outA);
        byte g = ToByte((source.G * sourceA + destination.G * destA * (1f - sourceA)) / outA);
        byte b = ToByte((source.B * sourceA + destination.B * destA * (1f - sourceA)) / outA);
        byte a = ToByte(outA * 255f);
        return new Color(r, g, b, a);
    }

    /// <summary>
    /// Needs Game1.graphics.GraphicsDevice to exist. The caller's array is not modified, because
    /// the premultiplied data goes into a new array that MonoGame's default alpha blending expects.
    /// </summary>
    private static Texture2D CreateTexture(int width, int height, Color[] pixels)
    {
        var texture = new Texture2D(Game1.graphics.GraphicsDevice, width, height);
        texture.SetData(CreatePremultipliedCopy(pixels));
        return texture;
    }

    /// <summary>
    /// Multiplies RGB by alpha. (200, 100, 50, 128) becomes (100, 50, 25, 128). Fully transparent
    /// pixels are normalised to all-zero Color.Transparent, and opaque pixels are copied as they
    /// are.
    /// </summary>
    private static Color[] CreatePremultipliedCopy(Color[] pixels)
    {
        var result = new Color[pixels.Length];
        for (int index = 0; index < pixels.Length; index++)
        {
            var color = pixels[index];
            if (color.A == 0)
            {
                result[index] = Color.Transparent;
                continue;
            }

            if (color.A == 255)
            {
                result[index] = color;
                continue;
            }

            float alpha = color.A / 255f;
            result[index] = new Color(
                ToByte(color.R * alpha),
                ToByte(color.G * alpha),
                ToByte(color.B * alpha),
                color.A);
        }
        return result;
    }

    /// <summary>
    /// Alpha is ignored, so a transparent pixel can match an opaque colour.
    /// </summary>
    private static bool SameRgb(Color left, Color right)
    {
        return left.R == right.R && left.G == right.G && left.B == right.B;
    }

    /// <summary>
    /// Rounds with MathF.Round, where midpoints go to the even integer, then clamps, so 300.4
    /// becomes 255 and -3 becomes 0. The int cast happens before the clamp.
    /// </summary>
    private static byte ToByte(float value)
    {
        return (byte)Math.Clamp((int)MathF.Round(value), 0, 255);
    }

    /// <summary>
    /// Accepts "r,g,b" or "r,g,b,a" with spaces around parts allowed. "255, 128, 0" gives opaque
    /// (255, 128, 0). Blank input, two or five parts, or any part outside 0..255 such as "256"
    /// returns false with color left White.
    /// </summary>
    private static bool TryParseColor(string raw, out Color color)
    {
        color = Color.White;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }
        var parts = raw.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length is not (3 or 4) ||
            !byte.TryParse(parts[0], out byte r) ||
            !byte.TryParse(parts[1], out byte g) ||
            !byte.TryParse(parts[2], out byte b))
        {
            return false;
        }

        // Three-part input means an opaque colour.
        byte a = 255;
        if (parts.Length == 4 && !byte.TryParse(parts[3], out a))
        {
            return false;
        }
        color = new Color(r, g, b, a);
        return true;
    }

    /// <summary>
    /// Multiplies every row rectangle by CompositeScale, treating values below 1 as 1. At scale 1
    /// the layout's own array is returned rather than a copy. Null slice and clip areas stay null,
    /// and FixedItemSlot is carried over.
    /// </summary>
    private static ShelfLayeredRenderRow[] GetScaledRows(ShelfLayeredRenderLayout layout)
    {
        int scale = Math.Max(1, layout.CompositeScale);
        if (scale == 1)
        {
            return layout.Rows;
        }
        return layout.Rows.Select(row => new ShelfLayeredRenderRow
        {
            PlacementArea = ScaleRect(row.PlacementArea, scale),
            SliceArea = row.SliceArea is null ? null : ScaleRect(row.SliceArea, scale),
            ClipArea = row.ClipArea is null ? null : ScaleRect(row.ClipArea, scale),
            FixedItemSlot = row.FixedItemSlot
        }).ToArray();
    }

    /// <summary>
    /// All four fields are scaled, so {1, 2, 3, 4} at scale 2 becomes {2, 4, 6, 8}, and the origin
    /// moves with the size.
    /// </summary>
    private static ShelfRenderRect ScaleRect(ShelfRenderRect rect, int scale)
    {
        return new ShelfRenderRect
        {
            X = rect.X * scale,
            Y = rect.Y * scale,
            Width = rect.Width * scale,
            Height = rect.Height * scale
        };
    }

    /// <summary>
    /// Maps tile (x, y) to a screen rectangle anchored bottom-centre. The tile's world point is
    /// shifted up one VanillaBigCraftableWidth, converted with GlobalToLocal, and then moved 32 px
    /// right and VanillaBigCraftableHeight down. A 32x48 texture at DrawScale 4 becomes 128x192,
    /// placed 64 px left of that anchor and 192 px above it.
    /// </summary>
    private static Rectangle GetWorldDestination(int x, int y, int textureWidth, int textureHeight, ShelfLayeredRenderLayout layout)
    {
        int drawScale = Math.Max(1, layout.DrawScale);
        int width = Math.Max(1, textureWidth) * drawScale;
        int height = Math.Max(1, textureHeight) * drawScale;
        var local = Game1.GlobalToLocal(
            Game1.viewport,
            new Vector2(x * VanillaBigCraftableWidth, y * VanillaBigCraftableWidth - VanillaBigCraftableWidth));
        int drawX = (int)MathF.Round(local.X + 32f);
        int drawY = (int)MathF.Round(local.Y + VanillaBigCraftableHeight);
        return new Rectangle(drawX - width / 2, drawY - height, width, height);
    }

    /// <summary>
    /// Depth grows with the tile row's bottom edge, less 24 px, plus any pixel offset, divided by
    /// 10000 and clamped at 0. The x * 0.00001 term separates same-row objects so their order stays
    /// stable.
    /// </summary>
    private static float GetVanillaBigCraftableLayer(int x, int y, int pixelYOffset = 0)
    {
        return Math.Max(0f, ((y + 1) * VanillaBigCraftableWidth - 24 + pixelYOffset) / 10000f)
               + (x * 0.00001f);
    }

    private static Rectangle ToRectangle(ShelfRenderRect rect)
    {
        return new Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
    }

    /// <summary>
    /// Render mode checks are case-insensitive whole-string comparisons, so a layout matches at
    /// most one of them.
    /// </summary>
    private static bool IsMixedCanvasRows(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("MixedCanvasRows", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsChilledBucket(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("ChilledBucket", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSquareShelfRows(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("SquareShelfRows", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLargeWallShelfRows(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("LargeWallShelfRows", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWaterBarrelShelf(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("WaterBarrelShelf", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMultiPurposeShelf(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("MultiPurposeShelf", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExhibitionShelf(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("ExhibitionShelf", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFlowerShelfSequence(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("FlowerShelfSequence", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWineCabinetSequence(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("WineCabinetSequence", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAquariumShelfSequence(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("AquariumShelfSequence", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLowVegetableShelfSequence(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("LowVegetableShelfSequence", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMagicFlowerpotShelfSequence(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("MagicFlowerpotShelfSequence", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsClothingMannequinShelf(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("ClothingMannequinShelf", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWallShelfRows(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("WallShelfRows", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsStarterCanvasRows(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("StarterCanvasRows", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWoodenShelfRows(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("WoodenShelfRows", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDirectionalRegister(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("DirectionalRegister", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsQueueCounter(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("QueueCounter", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsClawMachine(ShelfLayeredRenderLayout layout)
    {
        return layout.RenderMode.Equals("ClawMachine", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only for MixedItem stock whose layout matches none of the named render modes and has at
    /// least one fixed-slot row. A new render mode with its own drawing path must be added to this
    /// list, or MixedItem shelves using it would also qualify here.
    /// </summary>
    private static bool IsMixedFixedSlotShelf(ShelfDef shelfDef, ShelfLayeredRenderLayout layout)
    {
        return shelfDef.StockMode.Equals("MixedItem", StringComparison.OrdinalIgnoreCase)
               && !IsMixedCanvasRows(layout)
               && !IsChilledBucket(layout)
               && !IsSquareShelfRows(layout)
               && !IsLargeWallShelfRows(layout)
               && !IsWaterBarrelShelf(layout)
               && !IsMultiPurposeShelf(layout)
               && !IsExhibitionShelf(layout)
               && !IsFlowerShelfSequence(layout)
               && !IsWineCabinetSequence(layout)
               && !IsAquariumShelfSequence(layout)
               && !IsLowVegetableShelfSequence(layout)
               && !IsMagicFlowerpotShelfSequence(layout)
               && !IsClothingMannequinShelf(layout)
               && !IsWallShelfRows(layout)
               && !IsStarterCanvasRows(layout)
               && !IsWoodenShelfRows(layout)
               && !IsDirectionalRegister(layout)
               && !IsQueueCounter(layout)
               && !IsClawMachine(layout)
               && layout.Rows.Any(row => row.FixedItemSlot);
    }

    /// <summary>
    /// Rectangle(x, y, width, height) values in unscaled pixels for four stacked rows. The first
    /// spans y 1..13 and the rest are shorter bands lower down.
    /// </summary>
    private static readonly Rectangle[] MixedTargetRows =
    [
        new(2, 1, 28, 13),
        new(3, 16, 26, 6),
        new(3, 24, 26, 5),
        new(3, 31, 26, 5)
    ];

    /// <summary>
    /// Hue is in degrees and saturation and value are fractions. The first entry is a zero offset
    /// and the later ones shift hue further negative.
    /// </summary>
    private static readonly (float H, float S, float V)[] MixedHsvOffsets =
    [
        (0, 0, 0),
        (-6, 0.06f, -0.02f),
        (-10, 0.10f, -0.04f),
        (-14, 0.08f, -0.06f)
    ];

    /// <summary>
    /// The channels are matched exactly wherever these go through IsExactMarker or SameRgb.
    /// MagicFlowerpotMarkerRed has the same RGB as MixedCanvasRed.
    /// </summary>
    private static readonly Color MixedOutlineInner = new(103, 82, 158);
    private static readonly Color MixedOutlineOuter = new(137, 117, 185);
    private static readonly Color MixedCanvasGreen = new(106, 190, 48);
    private static readonly Color MixedCanvasRed = new(172, 50, 50);
    private static readonly Color WoodenCanvasWhite = Color.White;
    private static readonly Color ChilledBucketPink = new(250, 5, 250);
    private static readonly Color ChilledBucketRed = new(255, 25, 56);
    private static readonly Color WaterBarrelOutline = new(101, 81, 112);
    private static readonly Color ExhibitionMarkerRed = new(255, 38, 0);
    private static readonly Color MagicFlowerpotMarkerRed = new(172, 50, 50);
    private static readonly Color LowVegetableShelfBlue = new(95, 205, 228);
    private static readonly Color StarterOutline = new(151, 93, 89);
    /// <summary>
    /// Each row is one pixel tall, spanning the given x range at a single y.
    /// </summary>
    private static readonly Rectangle[] StarterTargetRows =
    [
        new(2, 23, 28, 1),
        new(3, 37, 26, 1),
        new(3, 55, 26, 1)
    ];

    /// <summary>
    /// As a record struct it compares by both strings, which makes it usable as a dictionary or set
    /// key for one shelf instance in one render mode.
    /// </summary>
    private readonly record struct ShelfTextureOwner(
        string ShelfInstanceId,
        string RenderMode);

    private readonly partial record struct ShelfStockRenderRevision(
        ulong Primary,
        ulong Secondary,
        int Quantity,
        int BatchCount);
}
