// Stand-in for the game (StardewValley): a minigame (src only imports the namespace).
namespace StardewValley.Minigames;

public interface IMinigame
{
}
