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
}
