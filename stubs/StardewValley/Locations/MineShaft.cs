// Stand-in for the game (StardewValley): a level of the mines, where broken stones can drop items.
using Microsoft.Xna.Framework;

namespace StardewValley.Locations;

public class MineShaft : GameLocation
{
    /// <summary>Item dropped by a broken stone.</summary>
    public const string StoneDropItemId = "(O)390";

    /// <summary>A stone broken on tile (x, y) by <paramref name="who"/> drops a stone item there.</summary>
    public virtual void checkStoneForItems(string stoneId, int x, int y, Farmer who)
    {
        Game1.createItemDebris(ItemRegistry.Create(StoneDropItemId), new Vector2(x * 64, y * 64), -1, this);
    }
}
