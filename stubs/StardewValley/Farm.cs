// Stand-in for the game (StardewValley): the farm, the outdoor location where the player's buildings stand.
namespace StardewValley;

public class Farm : GameLocation
{
    public Farm()
    {
    }

    public Farm(string name, int widthInTiles, int heightInTiles)
        : base(name, widthInTiles, heightInTiles, true)
    {
    }
}
