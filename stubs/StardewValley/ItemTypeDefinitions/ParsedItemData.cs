// Stand-in for the game (StardewValley): the data of an item type entry (names, category, sprite) as the item registry reads it.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.ItemTypeDefinitions;

public class ParsedItemData
{
    /// <summary>The item's id with its type prefix, e.g. "(O)123".</summary>
    public string QualifiedItemId { get; set; } = string.Empty;

    /// <summary>The item's id without the type prefix.</summary>
    public string ItemId { get; set; } = string.Empty;

    public string InternalName { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public int Category { get; set; }

    /// <summary>The sprite sheet the item is drawn from.</summary>
    public Texture2D? Texture { get; set; }

    /// <summary>The item's area of <see cref="Texture"/>.</summary>
    public Rectangle SourceRect { get; set; } = new(0, 0, 16, 16);

    /// <summary>The sprite sheet; a blank 16x16 texture when none was given.</summary>
    public Texture2D GetTexture()
    {
        if (this.Texture is null)
        {
            this.Texture = new Texture2D(Game1.graphics.GraphicsDevice, Math.Max(1, this.SourceRect.Right), Math.Max(1, this.SourceRect.Bottom));
        }

        return this.Texture;
    }

    public Rectangle GetSourceRect() => this.SourceRect;
}
