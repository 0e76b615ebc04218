// Stand-in for the game (StardewValley): a timed effect on the player (what it changes is in its effects).
using StardewValley.Buffs;

namespace StardewValley;

public class Buff
{
    public Buff(string id, int duration = -1)
    {
        this.id = id;
        this.millisecondsDuration = duration;
    }

    public string id;

    public int millisecondsDuration;

    /// <summary>What the buff changes.</summary>
    public BuffEffects effects = new();
}
