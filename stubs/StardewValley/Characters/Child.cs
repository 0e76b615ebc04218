// Stand-in for the game (StardewValley): a child of the player.
namespace StardewValley.Characters;

public class Child : NPC
{
}
