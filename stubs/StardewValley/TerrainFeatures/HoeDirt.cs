// Stand-in for the game (StardewValley): tilled soil, which can hold a crop.
namespace StardewValley.TerrainFeatures;

public class HoeDirt : TerrainFeature
{
    /// <summary>The crop planted here (null when none).</summary>
    public Crop? crop;
}
