// Stand-in for the game (StardewValley): a monster, a character with health that weapons damage.
using Microsoft.Xna.Framework;

namespace StardewValley.Monsters;

public class Monster : NPC
{
    public int Health { get; set; } = 1;

    public override bool IsMonster => true;

    /// <summary>The area of effect overlaps the monster's box.</summary>
    public virtual bool TakesDamageFromHitbox(Rectangle areaOfEffect)
    {
        return this.GetBoundingBox().Intersects(areaOfEffect);
    }

    public virtual bool ShouldMonsterBeRemoved() => this.Health <= 0;
}
