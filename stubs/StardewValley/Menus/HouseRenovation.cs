// Stand-in for the game (StardewValley): a renovation to place, the location it is placed in and the text shown while placing it.
namespace StardewValley.Menus;

public class HouseRenovation
{
    public GameLocation location = null!;
    public string placementText = "";
}
