/*
 * Builds and caches pixel data for layered shelf rendering and animates fish inside aquarium
 * shelves. Sheet loaders read a texture from the mod folder, or from the layout's own asset path,
 * into a row-major color array. They locate colored marker rectangles inside fixed frames and
 * substitute hard-coded rectangles when a marker is absent. Every loader except the chilled-bucket
 * one caches its result under the path plus the layout version. For aquariums, a draw call first
 * looks up parsed fish render data, then fetches or creates a persistent per-fish motion state
 * keyed by shelf, item, batch, index and water bounds. It advances that state by the frame's
 * elapsed time and draws the fish sprite scaled into the on-screen frame.
 */
using System;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using CommercializationOfStardewValley.Models;
using StardewValley;

namespace CommercializationOfStardewValley.Services;

/// <summary>
/// Draws CoS-owned layered stock on top of the original placed furniture object.
/// </summary>
public sealed partial class ShelfLayeredStockRenderer
{
    /// <summary>
    /// Returns null when the layout names no front asset. Otherwise it crops the texture to the
    /// layout's source size, upscales it when the scale exceeds 1, and caches the result.
    /// </summary>
    private ShelfBaseSprite? GetFrontSprite(ShelfLayeredRenderLayout layout)
    {
        if (string.IsNullOrWhiteSpace(layout.FrontTextureAsset))
        {
            return null;
        }

        // A composite scale of zero or below is treated as 1, so ScaleSprite is skipped and the
        // crop is used unscaled.
        int scale = System.Math.Max(1, layout.CompositeScale);
        // The key holds the asset, source size, scale and layout version, so changing any of them
        // builds and stores a separate sprite.
        string key = $"{layout.FrontTextureAsset}|{layout.SourceWidth}x{layout.SourceHeight}|x{scale}|{layout.LayoutVersion}";
        if (frontCache.TryGetValue(key, out ShelfBaseSprite cached))
        {
            return cached;
        }

        Texture2D texture = services.Helper.ModContent.Load<Texture2D>(layout.FrontTextureAsset);
        // Clipping to the texture size keeps GetData inside the texture; for example, a 32x48
        // layout on a 32x32 texture reads 32x32.
        Rectangle source = new(0, 0,
            System.Math.Min(layout.SourceWidth, texture.Width),
            System.Math.Min(layout.SourceHeight, texture.Height));
        Color[] pixels = new Color[source.Width * source.Height];
        texture.GetData(0, source, pixels, 0, pixels.Length);
        ShelfBaseSprite baseSprite = scale > 1
            ? ScaleSprite(source.Width, source.Height, pixels, scale)
            : new ShelfBaseSprite(source.Width, source.Height, pixels);

        frontCache[key] = baseSprite;
        return baseSprite;
    }

    /// <summary>
    /// Alpha-blends the front sprite onto a row-major canvas of canvasWidth columns. The sprite is
    /// anchored at column 0 and row destinationY, and anything past the canvas's right or bottom
    /// edge is dropped.
    /// </summary>
    private void DrawFrontLayer(Color[] canvas, int canvasWidth, int canvasHeight, ShelfLayeredRenderLayout layout, int destinationY = 0)
    {
        ShelfBaseSprite? front = GetFrontSprite(layout);
        if (front is null)
        {
            return;
        }

        // FrontAlpha is clamped to 0..1, and a result of 0 skips the layer entirely.
        float alpha = System.Math.Clamp(layout.FrontAlpha, 0f, 1f);
        if (alpha <= 0f)
        {
            return;
        }

        int copyWidth = System.Math.Min(canvasWidth, front.Value.Width);
        // Only rows that fit below destinationY are copied; for example, a 48-row canvas with
        // destinationY 40 and a 16-row front copies 8 rows. A destinationY at or past the canvas
        // height returns.
        int copyHeight = System.Math.Min(canvasHeight - destinationY, front.Value.Height);
        if (copyHeight <= 0)
        {
            return;
        }

        for (int y = 0; y < copyHeight; y++)
        {
            for (int x = 0; x < copyWidth; x++)
            {
                // The front's own width is the row stride, because copyWidth can be narrower when
                // the canvas is smaller than the sprite.
                Color pixel = front.Value.Pixels[y * front.Value.Width + x];
                if (pixel.A == 0)
                {
                    continue;
                }

                // Opacity is scaled by the layer alpha before blending; for example, A 200 at
                // alpha 0.5 becomes ToByte(100).
                pixel.A = ToByte(pixel.A * alpha);
                int targetIndex = (destinationY + y) * canvasWidth + x;
                canvas[targetIndex] = BlendOver(pixel, canvas[targetIndex]);
            }
        }
    }

    /// <summary>
    /// Overwrites destination pixels with source pixels without blending, including transparent
    /// ones. Each target row and column is checked on its own, so negative offsets or overhang are
    /// clipped pixel by pixel rather than rejected.
    /// </summary>
    private static void CopyPixels(
        Color[] source,
        int sourceWidth,
        int sourceHeight,
        Color[] destination,
        int destinationWidth,
        int destinationHeight,
        int destinationX,
        int destinationY)
    {
        for (int y = 0; y < sourceHeight; y++)
        {
            int targetY = destinationY + y;
            if (targetY < 0 || targetY >= destinationHeight)
            {
                continue;
            }

            for (int x = 0; x < sourceWidth; x++)
            {
                int targetX = destinationX + x;
                if (targetX < 0 || targetX >= destinationWidth)
                {
                    continue;
                }

                destination[targetY * destinationWidth + targetX] = source[y * sourceWidth + x];
            }
        }
    }

    /// <summary>
    /// Reloads the texture and rescans it on every call. It takes the first component of each of
    /// the two marker colors and falls back to fixed rectangles when the found bounds have no
    /// positive width.
    /// </summary>
    private ChilledBucketSheet GetChilledBucketSheet(ShelfLayeredRenderLayout layout)
    {
        string path = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/chilled_bucket_composite.png"
            : layout.PositionTextureAsset!;
        Texture2D texture = services.Helper.ModContent.Load<Texture2D>(path);
        Color[] pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);

        MarkerBounds filledPinkBounds = FindMarkerComponents(pixels, texture.Width, texture.Height, ChilledBucketPink).FirstOrDefault();
        MarkerBounds endPinkBounds = FindMarkerComponents(pixels, texture.Width, texture.Height, ChilledBucketRed).FirstOrDefault();

        if (filledPinkBounds.Width <= 0)
        {
            filledPinkBounds = new MarkerBounds(VanillaBigCraftableWidth, 0, 16, 16);
        }

        if (endPinkBounds.Width <= 0)
        {
            endPinkBounds = new MarkerBounds(96, 0, 16, 16);
        }

        return new ChilledBucketSheet(texture.Width, texture.Height, pixels, filledPinkBounds, endPinkBounds);
    }

    /// <summary>
    /// markerRects[i] holds the red marker searched for in frame i + 1. Results are stored as
    /// found, whether or not a marker was present, and are cached under the path plus layout
    /// version.
    /// </summary>
    private FlowerShelfSheet GetFlowerShelfSheet(ShelfLayeredRenderLayout layout)
    {
        string path = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/flower_shelf_sequence.png"
            : layout.PositionTextureAsset!;
        string key = $"{path}|{layout.LayoutVersion}";
        if (flowerShelfSheetCache.TryGetValue(key, out FlowerShelfSheet cached))
        {
            return cached;
        }

        Texture2D texture = services.Helper.ModContent.Load<Texture2D>(path);
        Color[] pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        MarkerBounds[] markerRects = new MarkerBounds[3];
        for (int i = 0; i < 3; i++)
        {
            // Frames sit side by side, 32 pixels apart, and the first frame is skipped; each
            // marker is looked for inside its own frame.
            int frameX = (i + 1) * FlowerShelfFrameWidth;
            markerRects[i] = FindMarkerBoundsInFrame(
                pixels,
                texture.Width,
                texture.Height,
                frameX,
                FlowerShelfFrameWidth,
                FlowerShelfFrameHeight,
                ExhibitionMarkerRed);
        }

        FlowerShelfSheet sheet = new(texture.Width, texture.Height, pixels, markerRects);
        flowerShelfSheetCache[key] = sheet;
        return sheet;
    }

    /// <summary>
    /// Uses the same scheme as the flower shelf with the wine-cabinet frame constants; for example,
    /// i = 0 searches the frame starting at x = WineCabinetFrameWidth.
    /// </summary>
    private WineCabinetSheet GetWineCabinetSheet(ShelfLayeredRenderLayout layout)
    {
        string path = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/wine_cabinet_sequence.png"
            : layout.PositionTextureAsset!;
        string key = $"{path}|{layout.LayoutVersion}";
        if (wineCabinetSheetCache.TryGetValue(key, out WineCabinetSheet cached))
        {
            return cached;
        }

        Texture2D texture = services.Helper.ModContent.Load<Texture2D>(path);
        Color[] pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        MarkerBounds[] markerRects = new MarkerBounds[3];
        for (int i = 0; i < 3; i++)
        {
            int frameX = (i + 1) * WineCabinetFrameWidth;
            markerRects[i] = FindMarkerBoundsInFrame(
                pixels,
                texture.Width,
                texture.Height,
                frameX,
                WineCabinetFrameWidth,
                WineCabinetFrameHeight,
                ExhibitionMarkerRed);
        }

        WineCabinetSheet sheet = new(texture.Width, texture.Height, pixels, markerRects);
        wineCabinetSheetCache[key] = sheet;
        return sheet;
    }

    /// <summary>
    /// Searches three frames at fixed x offsets 16, 32 and 48. The middle frame is matched against
    /// the blue marker color and the outer two against red.
    /// </summary>
    private LowVegetableShelfSheet GetLowVegetableShelfSheet(ShelfLayeredRenderLayout layout)
    {
        string path = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/low_vegetable_shelf_sequence.png"
            : layout.PositionTextureAsset!;
        string key = $"{path}|{layout.LayoutVersion}";
        if (lowVegetableShelfSheetCache.TryGetValue(key, out LowVegetableShelfSheet cached))
        {
            return cached;
        }

        Texture2D texture = services.Helper.ModContent.Load<Texture2D>(path);
        Color[] pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        MarkerBounds[] markerRects =
        {
            FindMarkerBoundsInFrame(pixels, texture.Width, texture.Height, 16, LowVegetableShelfFrameWidth, LowVegetableShelfFrameHeight, ExhibitionMarkerRed),
            FindMarkerBoundsInFrame(pixels, texture.Width, texture.Height, 32, LowVegetableShelfFrameWidth, LowVegetableShelfFrameHeight, LowVegetableShelfBlue),
            FindMarkerBoundsInFrame(pixels, texture.Width, texture.Height, 48, LowVegetableShelfFrameWidth, LowVegetableShelfFrameHeight, ExhibitionMarkerRed)
        };

        // Each slot is replaced by its own fixed rectangle when its marker is empty in either
        // dimension, so the cached sheet always holds three usable rectangles.
        if (markerRects[0].Width <= 0 || markerRects[0].Height <= 0)
        {
            markerRects[0] = new MarkerBounds(16, 0, 16, 16);
        }

        if (markerRects[1].Width <= 0 || markerRects[1].Height <= 0)
        {
            markerRects[1] = new MarkerBounds(32, 12, 16, 11);
        }

        if (markerRects[2].Width <= 0 || markerRects[2].Height <= 0)
        {
            markerRects[2] = new MarkerBounds(48, 5, 16, 16);
        }

        LowVegetableShelfSheet sheet = new(texture.Width, texture.Height, pixels, markerRects);
        lowVegetableShelfSheetCache[key] = sheet;
        return sheet;
    }

    private MagicFlowerpotShelfSheet GetMagicFlowerpotShelfSheet(ShelfLayeredRenderLayout layout)
    {
        string path = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/magic_flowerpot_shelf_sequence.png"
            : layout.PositionTextureAsset!;
        string key = $"{path}|{layout.LayoutVersion}";
        if (magicFlowerpotShelfSheetCache.TryGetValue(key, out MagicFlowerpotShelfSheet cached))
        {
            return cached;
        }

        Texture2D texture = services.Helper.ModContent.Load<Texture2D>(path);
        Color[] pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        // Only one marker is searched for, in the frame starting at x = 32, using the flowerpot's
        // own red color.
        MarkerBounds marker = FindMarkerBoundsInFrame(
            pixels,
            texture.Width,
            texture.Height,
            32,
            MagicFlowerpotShelfFrameWidth,
            MagicFlowerpotShelfFrameHeight,
            MagicFlowerpotMarkerRed);
        if (marker.Width <= 0 || marker.Height <= 0)
        {
            marker = new MarkerBounds(32, 8, 16, 32);
        }

        MagicFlowerpotShelfSheet sheet = new(texture.Width, texture.Height, pixels, marker);
        magicFlowerpotShelfSheetCache[key] = sheet;
        return sheet;
    }

    private AquariumShelfSheet GetAquariumShelfSheet(ShelfLayeredRenderLayout layout)
    {
        string path = string.IsNullOrWhiteSpace(layout.PositionTextureAsset)
            ? "assets/furniture/aquarium_shelf_sequence.png"
            : layout.PositionTextureAsset!;
        string key = $"{path}|{layout.LayoutVersion}";
        if (aquariumShelfSheetCache.TryGetValue(key, out AquariumShelfSheet cached))
        {
            return cached;
        }

        Texture2D texture = services.Helper.ModContent.Load<Texture2D>(path);
        Color[] pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        // The marker is searched for in the second frame, which starts one frame size in from the
        // left edge.
        MarkerBounds marker = FindMarkerBoundsInFrame(
            pixels,
            texture.Width,
            texture.Height,
            AquariumShelfFrameSize,
            AquariumShelfFrameSize,
            AquariumShelfFrameSize,
            ExhibitionMarkerRed);
        // Shifting left by one frame size puts the viewport in single-frame coordinates; a marker
        // at x = AquariumShelfFrameSize + 2 gives viewport x = 2.
        Rectangle waterViewPort = new(marker.X - AquariumShelfFrameSize, marker.Y, marker.Width, marker.Height);
        // A missing marker leaves the viewport with no positive size. The first fallback then uses
        // the content bounds of that same second frame, and the second fallback uses a fixed
        // rectangle.
        if (waterViewPort.Width <= 0 || waterViewPort.Height <= 0)
        {
            waterViewPort = GetFrameContentBounds(pixels, texture.Width, texture.Height, AquariumShelfFrameSize, AquariumShelfFrameSize, 1);
        }

        if (waterViewPort.Width <= 0 || waterViewPort.Height <= 0)
        {
            waterViewPort = new Rectangle(2, 4, 28, 20);
        }

        // The sheet keeps the texture itself rather than a pixel copy, because aquarium frames are
        // drawn straight from it with SpriteBatch.
        AquariumShelfSheet sheet = new(texture, waterViewPort);
        aquariumShelfSheetCache[key] = sheet;
        return sheet;
    }

    /// <summary>
    /// Draws square frame number frameIndex from the top row of the sheet, tinted white times the
    /// clamped alpha. An index whose frame would extend past the texture draws nothing.
    /// </summary>
    private void DrawAquariumFrame(
        SpriteBatch b,
        Texture2D texture,
        Rectangle destination,
        int frameIndex,
        float alpha,
        float layerDepth)
    {
        Rectangle source = new(frameIndex * AquariumShelfFrameSize, 0, AquariumShelfFrameSize, AquariumShelfFrameSize);
        if (source.Right > texture.Width || source.Bottom > texture.Height)
        {
            return;
        }

        b.Draw(
            texture,
            destination,
            source,
            Color.White * System.Math.Clamp(alpha, 0f, 1f),
            0f,
            Vector2.Zero,
            SpriteEffects.None,
            layerDepth);
    }

    /// <summary>
    /// waterBounds is in sheet-frame pixels, and destination is that 32-pixel-wide frame on screen,
    /// so frameScale converts between the two. For example, with a 128-wide destination and 28x20
    /// water, frameScale is 4. The fish scale becomes min(4.667, 3.333) * 0.88 * 2 = 5.87, which is
    /// clamped to 5.76.
    /// </summary>
    private void DrawAquariumFish(
        SpriteBatch b,
        MixedRenderUnit unit,
        ShelfState shelf,
        Rectangle waterBounds,
        Rectangle destination,
        int index,
        float alpha,
        float layerDepth)
    {
        if (!TryGetAquariumFishRenderData(unit.Item, out AquariumFishRenderData fishData))
        {
            return;
        }

        float frameScale = destination.Width / 32f;
        float fishScale = System.Math.Min(waterBounds.Width * frameScale / 24f, waterBounds.Height * frameScale / 24f) * 0.88f;
        fishScale = System.Math.Clamp(fishScale * 2f, 0.5f, frameScale * 1.44f);
        // This is half the 24-pixel sprite in frame pixels, 17.28 in the example above. It shrinks
        // the range the fish's center may occupy.
        float halfSpriteWidth = 12f * fishScale / frameScale;
        float halfSpriteHeight = 12f * fishScale / frameScale;
        float minX = waterBounds.Left + halfSpriteWidth;
        float maxX = waterBounds.Right - halfSpriteWidth;
        float minY = waterBounds.Top + halfSpriteHeight;
        float maxY = waterBounds.Bottom - halfSpriteHeight;
        // When the sprite is wider than the water, the range collapses to the center. In the
        // example, water spanning x 2..30 gives minX 19.28 > maxX 12.72, so both become 16. Equal
        // limits keep the later Math.Clamp calls from throwing.
        if (minX > maxX)
        {
            minX = maxX = waterBounds.Center.X;
        }
        if (minY > maxY)
        {
            minY = maxY = waterBounds.Center.Y;
        }

        // Motion persists per owner key. A unit without a batch uses an empty batch id, and any
        // change to the water bounds produces a new key and so a fresh state.
        AquariumFishMotionOwner owner = new(
            shelf.InstanceId,
            unit.ItemId,
            unit.Batch?.BatchId ?? "",
            index,
            waterBounds);
        AquariumFishMotionState motion = GetAquariumFishMotionState(
            owner,
            fishData.MotionKind,
            fishData.MinimumVelocity,
            index,
            minX,
            maxX,
            minY,
            maxY);
        // Motion advances once per draw call of this fish, using the game's elapsed time for that
        // frame.
        UpdateAquariumFishMotionState(motion, waterBounds, minX, maxX, minY, maxY);
        double elapsed = Game1.currentGameTime.TotalGameTime.TotalSeconds;
        // Free-swimming fish bob on a sine wave whose amplitude is at most 0.45 frame pixels or
        // 12% of the vertical range, whichever is smaller. Grounded fish do not bob.
        float bobOffset = motion.Grounded
            ? 0f
            : MathF.Sin((float)(elapsed * 1.25 + motion.Position.X / 4f + motion.Phase)) * System.Math.Min(0.45f, System.Math.Max(0f, maxY - minY) * 0.12f);
        Vector2 local = motion.Position;
        // Frame-local coordinates are scaled onto the destination, and the origin (12, 12) centers
        // the 24x24 source on that point.
        Vector2 origin = new(destination.X + local.X * frameScale, destination.Y + (local.Y + bobOffset) * frameScale);
        SpriteEffects effects = motion.FacingLeft ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
        b.Draw(
            fishData.Texture,
            origin,
            fishData.Source,
            Color.White * System.Math.Clamp(alpha, 0f, 1f),
            0f,
            new Vector2(12f, 12f),
            fishScale,
            effects,
            layerDepth);
    }

    /// <summary>
    /// Parses the game's AquariumFish entry for the item's object id, split on '/'. Field 0 is the
    /// frame, field 1 the motion kind, and field 6 an optional texture. Only successes are cached,
    /// so a missing or unparsable entry is looked up again on the next call.
    /// </summary>
    private bool TryGetAquariumFishRenderData(CosItemDef item, out AquariumFishRenderData renderData)
    {
        string objectId = item.StardewObjectId;
        if (aquariumFishRenderDataCache.TryGetValue(objectId, out renderData))
        {
            return true;
        }

        Dictionary<string, string> aquariumFishData = DataLoader.AquariumFish(Game1.content);
        if (!aquariumFishData.TryGetValue(objectId, out string? aquariumRaw))
        {
            return false;
        }

        string[] parts = aquariumRaw.Split('/');
        if (!int.TryParse(parts.ElementAtOrDefault(0), out int frame))
        {
            return false;
        }

        Texture2D animationTexture = Game1.content.Load<Texture2D>("LooseSprites\\AquariumFish");
        string? customAnimationTexture = parts.ElementAtOrDefault(6);
        if (!string.IsNullOrWhiteSpace(customAnimationTexture))
        {
            // If the custom texture fails to load for any reason, the default aquarium fish sheet
            // is used instead.
            try
            {
                animationTexture = Game1.content.Load<Texture2D>(customAnimationTexture);
            }
            catch
            {
                animationTexture = Game1.content.Load<Texture2D>("LooseSprites\\AquariumFish");
            }
        }

        // Columns are counted in 24-pixel steps and rows advance by 48. For a 480-wide sheet (20
        // columns), frame 23 maps to (72, 48). The Max keeps a sheet narrower than 24 from
        // dividing by zero.
        int texturePixelWidth = System.Math.Max(1, animationTexture.Width / 24);
        Rectangle source = new(
            frame % texturePixelWidth * 24,
            frame / texturePixelWidth * 48,
            24,
            24);
        AquariumFishMotionKind motionKind = ParseAquariumFishMotionKind(parts.ElementAtOrDefault(1));
        renderData = new AquariumFishRenderData(
            animationTexture,
            source,
            motionKind,
            GetAquariumFishMinimumVelocity(item, motionKind));
        aquariumFishRenderDataCache[objectId] = renderData;
        return true;
    }

    /// <summary>
    /// Returns the stored state when one exists. Otherwise it seeds a Random from a stable hash of
    /// the owner fields, so the same fish starts the same way each time. X starts between 15% and
    /// 85% of its range; cephalopod, ground and crawl kinds start at the bottom.
    /// </summary>
    private AquariumFishMotionState GetAquariumFishMotionState(
        AquariumFishMotionOwner owner,
        AquariumFishMotionKind kind,
        float minimumVelocity,
        int index,
        float minX,
        float maxX,
        float minY,
        float maxY)
    {
        if (aquariumFishMotionStates.TryGetValue(owner, out AquariumFishMotionState? existing))
        {
            return existing;
        }

        string seedKey = $"{owner.ShelfInstanceId}:{owner.ItemId}:{owner.BatchId}:{owner.Index}:{owner.WaterBounds.X},{owner.WaterBounds.Y},{owner.WaterBounds.Width},{owner.WaterBounds.Height}";
        int seed = StableHash(seedKey);
        // Masking the sign bit keeps the seed non-negative.
        Random random = new(seed & int.MaxValue);
        // Index 0 gives slot 0.5, the middle of the vertical range. Index 1 gives slot 1.0, which
        // after jitter is clamped to at most 95%, so successive fish are spread downward.
        float slot = (index + 1f) / 2f;
        Vector2 initialPosition = new(
            Lerp(minX, maxX, NextRandomFloat(random, 0.15f, 0.85f)),
            kind is AquariumFishMotionKind.Cephalopod or AquariumFishMotionKind.Ground or AquariumFishMotionKind.Crawl
                ? maxY
                : Lerp(minY, maxY, System.Math.Clamp(slot + NextRandomFloat(random, -0.12f, 0.12f), 0.05f, 0.95f)));
        bool facingLeft = random.Next(2) == 0;
        Vector2 velocity = kind == AquariumFishMotionKind.Static
            ? Vector2.Zero
            : new Vector2(facingLeft ? -minimumVelocity : minimumVelocity, 0f);
        AquariumFishMotionState created = new(
            random,
            kind,
            initialPosition,
            velocity,
            facingLeft,
            minimumVelocity,
            NextRandomFloat(random, 0.1f, 4f),
            0,
            (seed % 628) / 100f);
        // The clamp covers collapsed ranges and start values that fall outside them.
        ConstrainAquariumFishMotion(created, minX, maxX, minY, maxY);
        aquariumFishMotionStates[owner] = created;
        return created;
    }

    /// <summary>
    /// Static fish are only clamped. Other kinds integrate their velocity, bounce off the range
    /// edges, decay toward their minimum speed, and periodically start a new dart.
    /// </summary>
    private void UpdateAquariumFishMotionState(
        AquariumFishMotionState state,
        Rectangle waterBounds,
        float minX,
        float maxX,
        float minY,
        float maxY)
    {
        if (state.Kind == AquariumFishMotionKind.Static)
        {
            ConstrainAquariumFishMotion(state, minX, maxX, minY, maxY);
            return;
        }

        // The elapsed time is capped at 0.12 s so a long frame cannot move a fish far in one step.
        // A zero or negative value is replaced by one 60 Hz tick.
        float elapsedSeconds = System.Math.Clamp((float)Game1.currentGameTime.ElapsedGameTime.TotalSeconds, 0f, 0.12f);
        if (elapsedSeconds <= 0f)
        {
            elapsedSeconds = 1f / 60f;
        }

        Vector2 position = state.Position;
        Vector2 velocity = state.Velocity;
        position += velocity * elapsedSeconds;

        // Horizontal walls reflect the velocity at full speed, while vertical walls keep only 15%
        // of it. A grounded fish hitting the bottom loses its vertical speed entirely.
        if (position.X < minX)
        {
            position.X = minX;
            velocity.X = System.Math.Abs(velocity.X);
        }
        else if (position.X > maxX)
        {
            position.X = maxX;
            velocity.X = -System.Math.Abs(velocity.X);
        }

        if (position.Y < minY)
        {
            position.Y = minY;
            velocity.Y = System.Math.Abs(velocity.Y) * 0.15f;
        }
        else if (position.Y > maxY)
        {
            position.Y = maxY;
            velocity.Y = -System.Math.Abs(velocity.Y) * (state.Grounded ? 0f : 0.15f);
        }

        // Only speeds above the minimum decay. The fraction elapsed * 1.35, about 0.0225 at 60 Hz,
        // pulls the speed toward MinimumVelocity while keeping its direction.
        float currentSpeed = velocity.Length();
        if (currentSpeed > state.MinimumVelocity)
        {
            float deceleratedSpeed = Lerp(currentSpeed, state.MinimumVelocity, System.Math.Clamp(elapsedSeconds * 1.35f, 0f, 1f));
            if (deceleratedSpeed < 0.0001f)
            {
                deceleratedSpeed = 0f;
            }

            if (currentSpeed > 0.0001f)
            {
                velocity.Normalize();
                velocity *= deceleratedSpeed;
            }
        }

        // When the timer expires with no darts left, a burst of 1 to 3 darts is queued after a
        // 6–12 s rest (2–5 s for cephalopods), with a 30% chance to turn around. Otherwise the
        // next dart follows in 0.1–0.5 s with a 5% chance to turn. Every expiry starts a dart.
        state.NextSwim -= elapsedSeconds;
        if (state.NextSwim <= 0f)
        {
            if (state.DartsRemaining <= 0)
            {
                state.DartsRemaining = state.Random.Next(1, 4);
                state.NextSwim = NextRandomFloat(state.Random, 6f, 12f);
                if (state.Kind == AquariumFishMotionKind.Cephalopod)
                {
                    state.NextSwim = NextRandomFloat(state.Random, 2f, 5f);
                }

                if (state.Random.NextDouble() < 0.3)
                {
                    state.FacingLeft = !state.FacingLeft;
                }
            }
            else
            {
                state.NextSwim = NextRandomFloat(state.Random, 0.1f, 0.5f);
                state.DartsRemaining--;
                if (state.Random.NextDouble() < 0.05)
                {
                    state.FacingLeft = !state.FacingLeft;
                }
            }

            // Narrow water slows darts; for example, width 28 gives factor 1 and width 14 gives
            // 0.7, with a floor of 0.5.
            float speedScale = System.Math.Clamp(waterBounds.Width / 20f, 0.5f, 1f);
            velocity.X = NextRandomFloat(state.Random, 5.5f, 8.5f)
                * speedScale
                * (state.FacingLeft ? -1f : 1f);
            // Crawlers stay level, ground fish and cephalopods push upward, and every other kind
            // gets a random vertical drift of up to 2.2.
            velocity.Y = state.Kind switch
            {
                AquariumFishMotionKind.Crawl => 0f,
                AquariumFishMotionKind.Ground => -NextRandomFloat(state.Random, 0.5f, 1.5f),
                AquariumFishMotionKind.Cephalopod => -NextRandomFloat(state.Random, 1.5f, 2.4f),
                _ => NextRandomFloat(state.Random, -2.2f, 2.2f)
            };
        }

        // Grounded fish sink back toward the bottom at 2.5 frame pixels per second.
        if (state.Grounded && position.Y < maxY)
        {
            position.Y = System.Math.Min(maxY, position.Y + elapsedSeconds * 2.5f);
        }

        state.Position = position;
        state.Velocity = velocity;
        // Facing follows the horizontal velocity only when it is clearly nonzero, so a nearly
        // stopped fish keeps its last direction.
        if (MathF.Abs(velocity.X) > 0.01f)
        {
            state.FacingLeft = velocity.X < 0f;
        }
        ConstrainAquariumFishMotion(state, minX, maxX, minY, maxY);
    }

    /// <summary>
    /// Math.Clamp throws when the minimum exceeds the maximum, which is why callers collapse
    /// inverted ranges before passing them in.
    /// </summary>
    private void ConstrainAquariumFishMotion(AquariumFishMotionState state, float minX, float maxX, float minY, float maxY)
    {
        state.Position = new Vector2(
            System.Math.Clamp(state.Position.X, minX, maxX),
            System.Math.Clamp(state.Position.Y, minY, maxY));
    }

    private static AquariumFishMotionKind ParseAquariumFishMotionKind(string? raw)
    {
        // Matching is case-insensitive and ignores surrounding spaces. "front_crawl" is treated as
        // crawl, and null, empty or unknown text becomes Normal.
        return (raw ?? "").Trim().ToLowerInvariant() switch
        {
            "eel" => AquariumFishMotionKind.Eel,
            "cephalopod" => AquariumFishMotionKind.Cephalopod,
            "ground" => AquariumFishMotionKind.Ground,
            "crawl" or "front_crawl" => AquariumFishMotionKind.Crawl,
            "static" => AquariumFishMotionKind.Static,
            "float" => AquariumFishMotionKind.Float,
            _ => AquariumFishMotionKind.Normal
        };
    }

    private static float GetAquariumFishMinimumVelocity(CosItemDef item, AquariumFishMotionKind kind)
    {
        // The kind sets the base speed. The item's Fish data entry, field 2, then overrides it:
        // "smooth" raises it to 1.4 and "dart" drops it to 0, whatever the kind. For Static fish
        // the value has no effect, because their velocity starts at zero and updates return early.
        float minimumVelocity = kind switch
        {
            AquariumFishMotionKind.Static => 0f,
            AquariumFishMotionKind.Cephalopod or AquariumFishMotionKind.Ground or AquariumFishMotionKind.Crawl => 0f,
            AquariumFishMotionKind.Eel => 1.1f,
            _ => 0.85f
        };

        if (DataLoader.Fish(Game1.content).TryGetValue(item.StardewObjectId, out string? fishRaw))
        {
            string[] parts = fishRaw.Split('/');
            string fishType = parts.ElementAtOrDefault(2) ?? "";
            if (fishType.Equals("smooth", System.StringComparison.OrdinalIgnoreCase))
            {
                minimumVelocity = 1.4f;
            }
            else if (fishType.Equals("dart", System.StringComparison.OrdinalIgnoreCase))
            {
                minimumVelocity = 0f;
            }
        }

        return minimumVelocity;
    }

}
