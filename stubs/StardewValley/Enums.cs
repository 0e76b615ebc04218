// Stand-in for the game (StardewValley): small enums (Season, Gender, StackDrawType, CollisionMask).
namespace StardewValley;

public enum Season
{
    Spring,
    Summer,
    Fall,
    Winter,
}

public enum Gender
{
    Male,
    Female,
    Undefined,
}

public enum StackDrawType
{
    Hide,
    Draw,
    HideButShowQuality,
    Draw_OneInclusive,
}

[Flags]
public enum CollisionMask
{
    None = 0,
    Buildings = 1,
    Characters = 2,
    Farmers = 4,
    Flooring = 8,
    Furniture = 16,
    Objects = 32,
    TerrainFeatures = 64,
    LocationSpecific = 128,
    All = 255,
}
