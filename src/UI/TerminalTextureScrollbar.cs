using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace CommercializationOfStardewValley.UI;

/// <summary>
/// A terminal scrollbar drawn from three textures: a cap at each end of the track (the far one
/// flipped), a middle stretched along the track and a thumb. The track is given in unscaled
/// background pixels and placed by Rebuild; Value runs from 0 (start) to 1 (end).
/// </summary>
internal sealed class TerminalTextureScrollbar
{
    private readonly Texture2D capTexture;
    private readonly Texture2D middleTexture;
    private readonly Texture2D thumbTexture;
    private readonly Rectangle middleArea;
    private readonly int pixelScale;
    private readonly bool snapToEnds;
    private readonly bool horizontal;

    private Rectangle trackBounds;
    private Rectangle startCapBounds;
    private Rectangle endCapBounds;
    private int thumbLength;
    private int dragGrabOffset;
    private float currentValue;

    /// <param name="snapToEnds">A two-page list: a released drag settles on 0 or 1.</param>
    /// <param name="horizontal">The track runs left to right instead of top to bottom.</param>
    public TerminalTextureScrollbar(Texture2D capTexture, Texture2D middleTexture, Texture2D thumbTexture, Rectangle middleArea, int pixelScale, bool snapToEnds = false, bool horizontal = false)
    {
        this.capTexture = capTexture;
        this.middleTexture = middleTexture;
        this.thumbTexture = thumbTexture;
        this.middleArea = middleArea;
        this.pixelScale = Math.Max(1, pixelScale);
        this.snapToEnds = snapToEnds;
        this.horizontal = horizontal;
    }

    public float Value
    {
        get => currentValue;
        set => currentValue = float.IsNaN(value) ? 0f : Math.Clamp(value, 0f, 1f);
    }

    public bool IsDragging { get; private set; }

    /// <summary>The second half of a two-page list is shown.</summary>
    public bool IsLowerPage => currentValue >= 0.5f;

    public void Rebuild(Rectangle backgroundBounds)
    {
        trackBounds = new Rectangle(
            backgroundBounds.X + middleArea.X * pixelScale,
            backgroundBounds.Y + middleArea.Y * pixelScale,
            middleArea.Width * pixelScale,
            middleArea.Height * pixelScale);
        // Caps and thumb keep their texture's proportions at the track's thickness, so any art
        // size fits the track.
        int thickness = horizontal ? trackBounds.Height : trackBounds.Width;
        int capLength = ScaledLength(capTexture, thickness);
        thumbLength = Math.Min(ScaledLength(thumbTexture, thickness), Math.Max(1, TrackLength));
        if (horizontal)
        {
            startCapBounds = new Rectangle(trackBounds.X - capLength, trackBounds.Y, capLength, trackBounds.Height);
            endCapBounds = new Rectangle(trackBounds.Right, trackBounds.Y, capLength, trackBounds.Height);
        }
        else
        {
            startCapBounds = new Rectangle(trackBounds.X, trackBounds.Y - capLength, trackBounds.Width, capLength);
            endCapBounds = new Rectangle(trackBounds.X, trackBounds.Bottom, trackBounds.Width, capLength);
        }
    }

    public bool Contains(int x, int y)
    {
        return trackBounds.Contains(x, y) || startCapBounds.Contains(x, y) || endCapBounds.Contains(x, y);
    }

    /// <summary>
    /// Starts a drag on the thumb, keeping the grabbed point under the cursor; a press elsewhere on
    /// the track centres the thumb there first.
    /// </summary>
    public bool TryBeginDrag(int x, int y)
    {
        if (!trackBounds.Contains(x, y))
            return false;

        int position = horizontal ? x : y;
        Rectangle thumb = GetThumbBounds();
        int thumbStart = horizontal ? thumb.X : thumb.Y;
        if (thumb.Contains(x, y))
        {
            dragGrabOffset = position - thumbStart;
        }
        else
        {
            dragGrabOffset = thumbLength / 2;
            MoveThumbTo(position);
        }

        IsDragging = true;
        return true;
    }

    public void DragTo(int position)
    {
        if (!IsDragging)
            return;

        MoveThumbTo(position);
    }

    public void EndDrag()
    {
        if (!IsDragging)
            return;

        IsDragging = false;
        if (snapToEnds)
            Value = currentValue >= 0.5f ? 1f : 0f;
    }

    public void Draw(SpriteBatch b)
    {
        if (trackBounds.Width <= 0 || trackBounds.Height <= 0)
            return;

        b.Draw(middleTexture, trackBounds, Color.White);
        b.Draw(capTexture, startCapBounds, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0f);
        b.Draw(capTexture, endCapBounds, null, Color.White, 0f, Vector2.Zero,
            horizontal ? SpriteEffects.FlipHorizontally : SpriteEffects.FlipVertically, 0f);
        b.Draw(thumbTexture, GetThumbBounds(), IsDragging ? Color.LightGray : Color.White);
    }

    private int TrackLength => horizontal ? trackBounds.Width : trackBounds.Height;

    private void MoveThumbTo(int position)
    {
        int travel = TrackLength - thumbLength;
        if (travel <= 0)
        {
            Value = 0f;
            return;
        }

        int trackStart = horizontal ? trackBounds.X : trackBounds.Y;
        Value = (position - dragGrabOffset - trackStart) / (float)travel;
    }

    private Rectangle GetThumbBounds()
    {
        int travel = Math.Max(0, TrackLength - thumbLength);
        int offset = (int)MathF.Round(travel * currentValue);
        return horizontal
            ? new Rectangle(trackBounds.X + offset, trackBounds.Y, thumbLength, trackBounds.Height)
            : new Rectangle(trackBounds.X, trackBounds.Y + offset, trackBounds.Width, thumbLength);
    }

    private int ScaledLength(Texture2D texture, int thickness)
    {
        int textureThickness = horizontal ? texture.Height : texture.Width;
        int textureLength = horizontal ? texture.Width : texture.Height;
        if (textureThickness <= 0)
            return thickness;
        return Math.Max(1, (int)MathF.Round(textureLength * thickness / (float)textureThickness));
    }
}
