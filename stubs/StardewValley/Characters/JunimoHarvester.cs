// Stand-in for the game (StardewValley): a junimo that harvests crops and carries them to its hut's chest.
using StardewValley.Objects;

namespace StardewValley.Characters;

public class JunimoHarvester : NPC
{
    /// <summary>The chest of the hut the junimo works for.</summary>
    public Chest? hutChest;

    /// <summary>Puts a harvested item into the hut's chest (when the junimo has one).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal void tryToAddItemToHut(Item i)
    {
        this.hutChest?.addItem(i);
    }
}
