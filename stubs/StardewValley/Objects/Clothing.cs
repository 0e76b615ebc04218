// Stand-in for the game (StardewValley): a shirt or pants, an item the player wears, with a dye color.
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley.Objects;

public class Clothing : Item
{
    /// <summary>The dye color.</summary>
    public readonly NetColor clothesColor = new(Color.White);

    /// <summary>The clothing cycles through colors instead of its dye.</summary>
    public readonly NetBool isPrismatic = new(false);
}
