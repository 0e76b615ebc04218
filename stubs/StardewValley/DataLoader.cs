// Stand-in for the game (StardewValley): reads the game's data assets from its content ("Data\\...").
using StardewValley.GameData.Characters;
using StardewValley.GameData.Crops;
using StardewValley.GameData.Machines;

namespace StardewValley;

public static class DataLoader
{
    public static Dictionary<string, string> AnimationDescriptions(LocalizedContentManager content)
        => content.Load<Dictionary<string, string>>("Data\\animationDescriptions");

    public static Dictionary<string, string> AquariumFish(LocalizedContentManager content)
        => content.Load<Dictionary<string, string>>("Data\\AquariumFish");

    public static Dictionary<string, CharacterData> Characters(LocalizedContentManager content)
        => content.Load<Dictionary<string, CharacterData>>("Data\\Characters");

    public static Dictionary<string, string> CookingRecipes(LocalizedContentManager content)
        => content.Load<Dictionary<string, string>>("Data\\CookingRecipes");

    public static Dictionary<string, CropData> Crops(LocalizedContentManager content)
        => content.Load<Dictionary<string, CropData>>("Data\\Crops");

    public static Dictionary<string, string> Fish(LocalizedContentManager content)
        => content.Load<Dictionary<string, string>>("Data\\Fish");

    /// <summary>The machines, by the machine's qualified item id.</summary>
    public static Dictionary<string, MachineData> Machines(LocalizedContentManager content)
        => content.Load<Dictionary<string, MachineData>>("Data\\Machines");
}
