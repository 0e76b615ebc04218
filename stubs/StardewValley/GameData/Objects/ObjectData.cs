// Stand-in for the game (StardewValley): the data of an object type (src only imports the namespace).
namespace StardewValley.GameData.Objects;

public class ObjectData
{
}
