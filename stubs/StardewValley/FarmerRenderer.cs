// Stand-in for the game (StardewValley): draws the player from its sprite sheet.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley;

public class FarmerRenderer
{
    /// <summary>The layers the player is drawn in, back to front.</summary>
    public enum FarmerSpriteLayers
    {
        Base,
        Pants,
        Shirt,
        Arms,
        Hair,
        Hat,
        ToolUp,
        ToolDown,
    }

    /// <summary>The player is being drawn in a menu rather than in the world.</summary>
    public static bool isDrawingForUI;

    /// <summary>The body sheet.</summary>
    private Texture2D? baseTexture;

    private readonly string textureName;

    public FarmerRenderer(string textureName)
    {
        this.textureName = textureName;
    }

    /// <summary>The depth of a layer just above the player's base depth.</summary>
    public static float GetLayerDepth(float baseLayerDepth, FarmerSpriteLayers layer)
    {
        return baseLayerDepth + (int)layer * 1E-06f;
    }

    public void draw(SpriteBatch b, FarmerSprite farmerSprite, Rectangle sourceRect, Vector2 position, Vector2 origin, float layerDepth, Color overrideColor, float rotation, Farmer who)
    {
        var frame = farmerSprite.CurrentAnimation is { Count: > 0 } frames
            ? frames[0]
            : new FarmerSprite.AnimationFrame(farmerSprite.currentFrame, 100);
        this.draw(b, frame, farmerSprite.currentFrame, sourceRect, position, origin, layerDepth, who.FacingDirection, overrideColor, rotation, 1f, who);
    }

    /// <summary>Draws the player's head and shoulders (the first frame of a facing) at a screen position.</summary>
    public void drawMiniPortrat(SpriteBatch b, Vector2 position, float layerDepth, float scale, int facingDirection, Farmer who)
    {
        this.baseTexture ??= Game1.content.Load<Texture2D>(this.textureName);
        int row = facingDirection switch { 0 => 2, 1 => 1, 3 => 1, _ => 0 };
        var source = new Rectangle(0, row * 32, 16, 16);
        b.Draw(this.baseTexture, position, source, Color.White, 0f, Vector2.Zero, 4f * scale, facingDirection == 3 ? SpriteEffects.FlipHorizontally : SpriteEffects.None, layerDepth);
    }

    /// <summary>Draws the body, then the arms above it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void draw(SpriteBatch b, FarmerSprite.AnimationFrame animationFrame, int currentFrame, Rectangle sourceRect, Vector2 position, Vector2 origin, float layerDepth, int facingDirection, Color overrideColor, float rotation, float scale, Farmer who)
    {
        this.baseTexture ??= Game1.content.Load<Texture2D>(this.textureName);
        SpriteEffects effects = animationFrame.flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
        Vector2 at = position + origin + new Vector2(animationFrame.xOffset * 4, animationFrame.positionOffset * 4);
        b.Draw(this.baseTexture, at, sourceRect, overrideColor, rotation, origin, 4f * scale, effects, GetLayerDepth(layerDepth, FarmerSpriteLayers.Base));
        Rectangle arms = new(sourceRect.X + 96 + animationFrame.armOffset * 16, sourceRect.Y, sourceRect.Width, sourceRect.Height);
        b.Draw(this.baseTexture, at, arms, overrideColor, rotation, origin, 4f * scale, effects, GetLayerDepth(layerDepth, FarmerSpriteLayers.Arms));
    }
}
