// Stand-in for the game (StardewValley): the registry of trigger actions (src only imports the namespace).
namespace StardewValley.Triggers;

public static class TriggerActionManager
{
}
