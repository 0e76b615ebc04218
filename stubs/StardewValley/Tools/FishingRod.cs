// Stand-in for the game (StardewValley): a fishing rod; cast on water a fish bites, the player holds it up, then (on the next use) it goes to the inventory.
namespace StardewValley.Tools;

public class FishingRod : Tool
{
    /// <summary>The fish being held up after a catch (null when none).</summary>
    public Item? caughtItem;

    /// <summary>A rod has two attachment slots (bait and tackle).</summary>
    public FishingRod()
    {
        this.attachments = new Object?[2];
    }

    /// <summary>Using the rod while holding a caught fish up ends the holding; otherwise the rod is cast.</summary>
    public override bool beginUsing(GameLocation location, int x, int y, Farmer who)
    {
        if (this.caughtItem is null)
            return base.beginUsing(location, x, y, who);
        this.lastUser = who;
        this.doneHoldingFish(who);
        return true;
    }

    /// <summary>Cast at pixel (x, y): on a water tile ("Water" on the Back layer) a sunfish bites and is held up.</summary>
    public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
    {
        this.lastUser = who;
        if (location.doesTileHaveProperty(x / 64, y / 64, "Water", "Back") is not null)
            this.caughtItem = ItemRegistry.Create("(O)145", 1, 0, allowNull: true);
    }

    /// <summary>The player stops holding the caught fish up: it goes into their inventory.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void doneHoldingFish(Farmer who, bool endOfNight = false)
    {
        Item? fish = this.caughtItem;
        this.caughtItem = null;
        if (fish is not null)
            who.addItemToInventory(fish, null);
    }
}
