// Stand-in for the game (StardewValley): a projectile (src only imports the namespace).
namespace StardewValley.Projectiles;

public abstract class Projectile
{
}
