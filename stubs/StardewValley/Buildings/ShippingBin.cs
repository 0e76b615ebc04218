// Stand-in for the game (StardewValley): the shipping bin on the farm; what the player puts in it is sold overnight.
using Microsoft.Xna.Framework;

namespace StardewValley.Buildings;

public class ShippingBin : Building
{
    public ShippingBin(Vector2 tile)
        : base("Shipping Bin", tile, 2, 1)
    {
    }

    /// <summary>An action on the bin with an object held ships the held stack, joining a stack shipped before it can join.</summary>
    public override bool doAction(Vector2 tileLocation, Farmer who)
    {
        if (who.ActiveObject is not { } held || who.currentLocation is not Farm farm)
            return false;
        who.ActiveItem = null;
        Utility.addItemToThisInventoryList(held, farm.getShippingBin(who));
        Game1.playSound("Ship");
        return true;
    }
}
