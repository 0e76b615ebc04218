// Stand-in for the game (StardewValley): the data of an item to create (src only imports the namespace).
namespace StardewValley.GameData;

public class GenericSpawnItemData
{
}
