// Stand-in for the game (StardewValley): a quest (src only imports the namespace).
namespace StardewValley.Quests;

public class Quest
{
}
