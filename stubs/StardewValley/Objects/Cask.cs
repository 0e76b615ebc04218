// Stand-in for the game (StardewValley): a cask, a machine that ages the object it holds.
namespace StardewValley.Objects;

public class Cask : Object
{
    public Cask()
    {
    }

    /// <summary>A cask standing on a tile.</summary>
    public Cask(Microsoft.Xna.Framework.Vector2 v)
        : base(v, "163")
    {
    }

    /// <summary>Fairy dust finishes the aging at once: true when there was something to finish.</summary>
    public override bool TryApplyFairyDust(bool probe = false)
    {
        if (this.heldObject.Value is null || this.MinutesUntilReady <= 0)
            return false;
        if (!probe)
        {
            this.MinutesUntilReady = 0;
            this.readyForHarvest.Value = true;
        }

        return true;
    }
}
