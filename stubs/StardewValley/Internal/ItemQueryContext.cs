// Stand-in for the game (StardewValley): the context an item query (a shop's stock list) is resolved in.
namespace StardewValley.Internal;

public class ItemQueryContext
{
}
