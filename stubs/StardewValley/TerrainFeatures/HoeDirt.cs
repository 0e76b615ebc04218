// Stand-in for the game (StardewValley): tilled soil, which can hold a crop.
namespace StardewValley.TerrainFeatures;

public class HoeDirt : TerrainFeature
{
    /// <summary>The crop planted here (null when none).</summary>
    public Crop? crop;

    /// <summary>The fertilizer worked into the soil (its item id); empty when none.</summary>
    public readonly Netcode.NetString fertilizer = new();

    /// <summary>An action on the soil harvests its crop when it is grown.</summary>
    public override bool performUseAction(Microsoft.Xna.Framework.Vector2 tileLocation)
    {
        return this.crop is { } grown && grown.harvest((int)tileLocation.X, (int)tileLocation.Y, this);
    }
}
