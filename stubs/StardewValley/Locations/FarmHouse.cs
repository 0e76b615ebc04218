// Stand-in for the game (StardewValley): the player's house on the farm.
namespace StardewValley.Locations;

public class FarmHouse : GameLocation
{
}
