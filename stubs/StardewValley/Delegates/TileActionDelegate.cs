// Stand-in for the game (StardewValley): the handler of a tile action (src only imports the namespace).
namespace StardewValley.Delegates;

public delegate bool TileActionDelegate(GameLocation location, string[] args, Farmer player, Microsoft.Xna.Framework.Point tile);
