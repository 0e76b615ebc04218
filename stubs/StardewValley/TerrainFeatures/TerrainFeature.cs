// Stand-in for the game (StardewValley): something on the ground of a tile (tilled soil...).
namespace StardewValley.TerrainFeatures;

public abstract class TerrainFeature
{
    /// <summary>The location it is in.</summary>
    public GameLocation? Location { get; set; }
}
