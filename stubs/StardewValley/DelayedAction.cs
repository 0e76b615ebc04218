// Stand-in for the game (StardewValley): an action run after a delay (Game1.delayedActions, advanced by the world's update).
using Microsoft.Xna.Framework;

namespace StardewValley;

public class DelayedAction
{
    public int timeUntilAction;

    public Action? behavior;

    public DelayedAction(int delay, Action behavior)
    {
        this.timeUntilAction = delay;
        this.behavior = behavior;
    }

    /// <summary>Counts down by the elapsed time and runs the action once due. Returns true when it ran.</summary>
    public bool update(GameTime time)
    {
        this.timeUntilAction -= (int)time.ElapsedGameTime.TotalMilliseconds;
        if (this.timeUntilAction > 0)
            return false;
        this.behavior?.Invoke();
        return true;
    }
}
