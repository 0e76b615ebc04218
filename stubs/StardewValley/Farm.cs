// Stand-in for the game (StardewValley): the farm, the outdoor location where the player's buildings stand.
namespace StardewValley;

public class Farm : GameLocation
{
    private readonly List<Item> shippingBin = new();

    /// <summary>The items shipped today, sold when the day ends.</summary>
    public IList<Item> getShippingBin(Farmer who) => this.shippingBin;

    public Farm()
    {
    }

    public Farm(string name, int widthInTiles, int heightInTiles)
        : base(name, widthInTiles, heightInTiles, true)
    {
    }
}
