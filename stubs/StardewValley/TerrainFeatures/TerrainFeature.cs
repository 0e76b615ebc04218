// Stand-in for the game (StardewValley): something on the ground of a tile (tilled soil...).
namespace StardewValley.TerrainFeatures;

public abstract class TerrainFeature
{
    /// <summary>The location it is in.</summary>
    public GameLocation? Location { get; set; }

    /// <summary>The player's action on the feature's tile. True when it was handled.</summary>
    public virtual bool performUseAction(Microsoft.Xna.Framework.Vector2 tileLocation) => false;
}
