// Stand-in for the game (StardewValley): a fish pond, a building that produces an item the player collects.
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley.Buildings;

public class FishPond : Building
{
    /// <summary>The item waiting to be collected (null when none).</summary>
    public readonly NetRef<Item> output = new();

    /// <summary>The fish living in the pond (a qualified item id; empty when none).</summary>
    public readonly NetString fishType = new();

    public FishPond()
    {
    }

    public FishPond(Vector2 tile)
        : base("Fish Pond", tile, 5, 5)
    {
    }

    /// <summary>Each morning a pond with fish and nothing waiting produces one of its fish's roe (its fish, here).</summary>
    public override void dayUpdate(int dayOfMonth)
    {
        if (this.output.Value is null && !string.IsNullOrEmpty(this.fishType.Value))
            this.output.Value = ItemRegistry.Create(this.fishType.Value, 1, 0, allowNull: true);
    }

    /// <summary>An action on the pond hands its output to the player; what does not fit stays.</summary>
    public override bool doAction(Vector2 tileLocation, Farmer who)
    {
        if (this.output.Value is not { } item || !this.occupiesTile(tileLocation))
            return false;
        this.output.Value = who.addItemToInventory(item, null);
        return true;
    }
}
