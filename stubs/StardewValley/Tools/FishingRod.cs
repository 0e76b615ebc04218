// Stand-in for the game (StardewValley): a fishing rod; after a catch the player holds the fish up, then it goes to the inventory.
namespace StardewValley.Tools;

public class FishingRod : Tool
{
    /// <summary>The fish being held up after a catch (null when none).</summary>
    public Item? caughtItem;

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
