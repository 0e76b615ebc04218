// Stand-in for the game (StardewValley): the data of a crop type (what it yields and where its sprites are).
namespace StardewValley.GameData.Crops;

public class CropData
{
    /// <summary>The unqualified id of the item the crop yields.</summary>
    public string? HarvestItemId { get; set; }

    /// <summary>The sprite sheet asset; null for the default one.</summary>
    public string? Texture { get; set; }

    /// <summary>Which crop on the sheet.</summary>
    public int SpriteIndex { get; set; }
}
