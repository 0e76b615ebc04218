// Stand-in for the game (StardewValley): a melee weapon (sword, club...).
namespace StardewValley.Tools;

public class MeleeWeapon : Tool
{
    public MeleeWeapon()
    {
        this.TypeDefinitionId = ItemRegistry.type_weapon;
    }

    /// <summary>Weapons break what they hit.</summary>
    public override bool isHeavyHitter() => true;

    /// <summary>A swing at pixel (x, y) damages the monsters on that tile (2 to 5), then hits the tile.</summary>
    public override void DoFunction(GameLocation location, int x, int y, int power, Farmer who)
    {
        location.damageMonster(new Microsoft.Xna.Framework.Rectangle(x / 64 * 64, y / 64 * 64, 64, 64), 2, 5, false, 1f, 0, 0f, 1f, true, who);
        base.DoFunction(location, x, y, power, who);
    }
}
