// Stand-in for the game (StardewValley): the friendship between the player and a villager.
namespace StardewValley;

public class Friendship
{
    public int Points { get; set; }

    public int GiftsThisWeek { get; set; }

    public int GiftsToday { get; set; }

    /// <summary>The stand-in has no marriage, so no divorce either.</summary>
    public bool IsDivorced() => false;
}
