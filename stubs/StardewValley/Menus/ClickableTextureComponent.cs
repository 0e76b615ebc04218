// Stand-in for the game (StardewValley): a clickable area of a menu drawn from a texture's source rectangle, growing a little while hovered.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus;

public class ClickableTextureComponent : ClickableComponent
{
    public Texture2D texture;
    public Rectangle sourceRect;
    public float baseScale;

    public ClickableTextureComponent(Rectangle bounds, Texture2D texture, Rectangle sourceRect, float scale)
        : base(bounds, "")
    {
        this.texture = texture;
        this.sourceRect = sourceRect;
        this.scale = scale;
        this.baseScale = scale;
    }

    /// <summary>Grows towards its base scale plus the increase while the point is over it, and shrinks back otherwise.</summary>
    public void tryHover(int x, int y, float maxScaleIncrease = 0.1f)
    {
        this.scale = this.containsPoint(x, y)
            ? Math.Min(this.scale + 0.04f, this.baseScale + maxScaleIncrease)
            : Math.Max(this.scale - 0.04f, this.baseScale);
    }

    /// <summary>Draws the source rectangle over the bounds, grown about their centre by how far the scale is above its base.</summary>
    public void draw(SpriteBatch b)
    {
        float grow = this.baseScale > 0f ? this.scale / this.baseScale : 1f;
        int width = (int)(this.bounds.Width * grow);
        int height = (int)(this.bounds.Height * grow);
        var destination = new Rectangle(this.bounds.Center.X - width / 2, this.bounds.Center.Y - height / 2, width, height);
        b.Draw(this.texture, destination, this.sourceRect, Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0.86f);
    }
}
