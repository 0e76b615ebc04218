// Stand-in for the game (StardewValley): what a buff changes (skill levels, stamina, speed...), each as a number.
using Netcode;

namespace StardewValley.Buffs;

public class BuffEffects
{
    public readonly NetFloat CombatLevel = new();
    public readonly NetFloat FarmingLevel = new();
    public readonly NetFloat FishingLevel = new();
    public readonly NetFloat MiningLevel = new();
    public readonly NetFloat LuckLevel = new();
    public readonly NetFloat ForagingLevel = new();
    public readonly NetFloat MaxStamina = new();
    public readonly NetFloat MagneticRadius = new();
    public readonly NetFloat Speed = new();
    public readonly NetFloat Defense = new();
    public readonly NetFloat Attack = new();
    public readonly NetFloat AttackMultiplier = new();
    public readonly NetFloat Immunity = new();
    public readonly NetFloat KnockbackMultiplier = new();
    public readonly NetFloat WeaponSpeedMultiplier = new();
    public readonly NetFloat CriticalChanceMultiplier = new();
    public readonly NetFloat CriticalPowerMultiplier = new();
    public readonly NetFloat WeaponPrecisionMultiplier = new();
}
