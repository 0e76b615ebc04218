// Stand-in for the game (StardewValley): the game's extension methods (src only imports the namespace).
namespace StardewValley.Extensions;

public static class RandomExtensions
{
}
