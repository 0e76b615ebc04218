// Stand-in for the game (StardewValley): an enchantment that can be added to a tool.
namespace StardewValley.Enchantments;

public class BaseEnchantment
{
}
