// Stand-in for the game (StardewValley): a level of the mines, where broken stones can drop items.
using Microsoft.Xna.Framework;

namespace StardewValley.Locations;

public class MineShaft : GameLocation
{
    public MineShaft()
    {
    }

    /// <summary>A level of the mines with a blank map of the given size in tiles.</summary>
    public MineShaft(string name, int widthInTiles, int heightInTiles)
        : base(name, widthInTiles, heightInTiles, false)
    {
    }

    /// <summary>Item dropped by a broken stone.</summary>
    public const string StoneDropItemId = "(O)390";

    /// <summary>A stone broken on tile (x, y) by <paramref name="who"/> drops a stone item there.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual void checkStoneForItems(string stoneId, int x, int y, Farmer who)
    {
        Game1.createItemDebris(ItemRegistry.Create(StoneDropItemId), new Vector2(x * 64, y * 64), -1, this);
    }
}
