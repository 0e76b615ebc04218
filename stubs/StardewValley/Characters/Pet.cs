// Stand-in for the game (StardewValley): the player's pet.
namespace StardewValley.Characters;

public class Pet : NPC
{
}
