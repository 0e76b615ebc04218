/*
 * Builds small 16x16 head portraits for NPCs from their character sprite sheets and caches them by
 * name, ignoring case. The constructor loads a mask image once and measures its opaque area;
 * GetPortrait loads the sprite sheet, and BuildPortrait crops the opaque part of the top-left
 * frame, enlarges it by a whole-number factor and centres it in that area. CreateTexture
 * premultiplies alpha before uploading the pixels. Names that fail are remembered so they are not
 * retried or logged again, and Dispose releases the cached portraits, after which lookups return
 * null.
 */
using System;
using System.Collections.Generic;
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;

namespace CommercializationOfStardewValley.UI;

public sealed class CosNpcPortraitCache : IDisposable
{
    private const int PortraitSize = 16;
    private readonly ServiceHub services;
    private readonly Texture2D maskTexture;
    private readonly Rectangle maskBounds;
    private readonly Dictionary<string, Texture2D> cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names whose load or build threw; GetPortrait returns null for them without retrying until
    /// Dispose clears the set.
    /// </summary>
    private readonly HashSet<string> failedNames = new(StringComparer.OrdinalIgnoreCase);
    private bool disposed;

    public CosNpcPortraitCache(ServiceHub services)
    {
        this.services = services;
        this.maskTexture = LocalizedUiTexture.Load(services, "assets/ui/chat/npc_portrait_mask.png");
        // Measured once, so every portrait is centred in the same rectangle.
        this.maskBounds = GetMaskBounds(this.maskTexture);
    }

    public Texture2D GetPortrait(string npcName)
    {
        if (this.disposed || string.IsNullOrWhiteSpace(npcName))
        {
            return null;
        }

        if (this.cache.TryGetValue(npcName, out Texture2D existing))
        {
            return existing;
        }

        // Checked after the cache, so a name that once succeeded is never treated as failed.
        if (this.failedNames.Contains(npcName))
        {
            return null;
        }

        try
        {
            var source = Game1.content.Load<Texture2D>("Characters\\" + npcName);
            var portrait = this.BuildPortrait(source);
            this.cache[npcName] = portrait;
            return portrait;
        }
        catch (Exception ex)
        {
            // Add is false for a name already recorded, so at most one warning is written per
            // name.
            if (this.failedNames.Add(npcName))
            {
                this.services.Monitor.Log("COS chat portrait failed: npc=" + npcName + ", error=" + ex.Message, LogLevel.Warn);
            }

            return null;
        }
    }

    private Texture2D BuildPortrait(Texture2D source)
    {
        // The first frame in the top-left corner, clamped so sheets smaller than 32x64 still give
        // a valid rectangle.
        var headBounds = new Rectangle(0, 0, Math.Min(32, source.Width), Math.Min(64, source.Height));
        var headPixels = new Color[headBounds.Width * headBounds.Height];
        source.GetData(0, headBounds, headPixels, 0, headPixels.Length);
        var contentBounds = GetContentBounds(headPixels, headBounds.Width, headBounds.Height);
        if (contentBounds.Width <= 0 || contentBounds.Height <= 0)
        {
            // A fully transparent frame gives a blank transparent portrait, which is cached like
            // any other.
            return CreateTexture(PortraitSize, PortraitSize, new Color[PortraitSize * PortraitSize]);
        }

        // Caps the height at the larger of the content width and 16, cutting off the body below
        // the head; content 16 wide and 30 tall becomes a 16x16 crop.
        var cropHeight = Math.Min(contentBounds.Height, Math.Max(contentBounds.Width, PortraitSize));
        var crop = new Rectangle(contentBounds.X, contentBounds.Y, contentBounds.Width, cropHeight);
        var target = new Color[PortraitSize * PortraitSize];
        // Scales by a whole number only: an 8x8 crop doubles to 16x16, while a 20x16 crop gives
        // 16/20 = 0, raised to 1, and the next lines clip it to 16 wide rather than shrinking it.
        var scale = Math.Max(1, Math.Min(PortraitSize / Math.Max(1, crop.Width), PortraitSize / Math.Max(1, crop.Height)));
        var drawWidth = Math.Min(PortraitSize, crop.Width * scale);
        var drawHeight = Math.Min(PortraitSize, crop.Height * scale);
        // Centres the drawing inside the mask rectangle; when the drawing is larger than the
        // rectangle, it starts at the rectangle's top-left corner.
        var offsetX = this.maskBounds.X + Math.Max(0, (this.maskBounds.Width - drawWidth) / 2);
        var offsetY = this.maskBounds.Y + Math.Max(0, (this.maskBounds.Height - drawHeight) / 2);

        for (var y = 0; y < drawHeight; y++)
        {
            for (var x = 0; x < drawWidth; x++)
            {
                var sourceX = crop.X + Math.Min(crop.Width - 1, x / scale);
                var sourceY = crop.Y + Math.Min(crop.Height - 1, y / scale);
                var targetX = offsetX + x;
                var targetY = offsetY + y;
                // Only the mask's bounding rectangle is tested, not each mask pixel's alpha, so
                // pixels outside it stay transparent.
                if (this.maskBounds.Contains(targetX, targetY))
                {
                    target[targetY * PortraitSize + targetX] = headPixels[sourceY * headBounds.Width + sourceX];
                }
            }
        }

        return CreateTexture(PortraitSize, PortraitSize, target);
    }

    /// <summary>
    /// Finds the bounding box of every pixel with nonzero alpha; a fully transparent mask falls
    /// back to the whole 16x16 square.
    /// </summary>
    private static Rectangle GetMaskBounds(Texture2D texture)
    {
        var pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        var minX = texture.Width;
        var minY = texture.Height;
        var maxX = -1;
        var maxY = -1;
        for (var y = 0; y < texture.Height; y++)
        {
            for (var x = 0; x < texture.Width; x++)
            {
                var color = pixels[y * texture.Width + x];
                if (color.A == 0)
                {
                    continue;
                }

                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }

        if (maxX < minX)
        {
            return new Rectangle(0, 0, PortraitSize, PortraitSize);
        }

        return new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>
    /// Same scan over the head pixels, but an empty result returns Rectangle.Empty so BuildPortrait
    /// can detect a blank frame.
    /// </summary>
    private static Rectangle GetContentBounds(Color[] pixels, int width, int height)
    {
        var minX = width;
        var minY = height;
        var maxX = -1;
        var maxY = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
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

        if (maxX < minX)
        {
            return Rectangle.Empty;
        }

        return new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    private static Texture2D CreateTexture(int width, int height, Color[] pixels)
    {
        var texture = new Texture2D(Game1.graphics.GraphicsDevice, width, height);
        var premultiplied = new Color[pixels.Length];
        for (var i = 0; i < pixels.Length; i++)
        {
            var source = pixels[i];
            // Premultiplies colour by alpha: red 200 at alpha 128 becomes 200 × 0.502 ≈ 100.
            var alpha = source.A / 255f;
            premultiplied[i] = new Color(
                (byte)MathF.Round(source.R * alpha),
                (byte)MathF.Round(source.G * alpha),
                (byte)MathF.Round(source.B * alpha),
                source.A);
        }

        texture.SetData(premultiplied);
        return texture;
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so cached textures are never disposed twice.
        if (this.disposed)
        {
            return;
        }

        this.disposed = true;
        foreach (var texture in this.cache.Values)
        {
            texture.Dispose();
        }

        this.cache.Clear();
        this.failedNames.Clear();
    }
}
