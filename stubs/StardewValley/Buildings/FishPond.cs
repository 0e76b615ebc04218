// Stand-in for the game (StardewValley): a fish pond, a building that produces an item the player collects.
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley.Buildings;

public class FishPond : Building
{
    /// <summary>The item waiting to be collected (null when none).</summary>
    public readonly NetRef<Item> output = new();

    /// <summary>An action on the pond hands its output to the player; what does not fit stays.</summary>
    public override bool doAction(Vector2 tileLocation, Farmer who)
    {
        if (this.output.Value is not { } item || !this.occupiesTile(tileLocation))
            return false;
        this.output.Value = who.addItemToInventory(item, null);
        return true;
    }
}
