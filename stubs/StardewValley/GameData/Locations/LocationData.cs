// Stand-in for the game (StardewValley): the data of a location (src only imports the namespace).
namespace StardewValley.GameData.Locations;

public class LocationData
{
}
