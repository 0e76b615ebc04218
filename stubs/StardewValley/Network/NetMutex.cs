// Stand-in for the game (StardewValley): a lock that one player at a time can hold (here there is one player).
namespace StardewValley.Network;

public class NetMutex
{
    private bool locked;

    public bool IsLocked() => this.locked;

    /// <summary>Takes the lock when free and runs <paramref name="acquired"/>, else runs <paramref name="failed"/>.</summary>
    public void RequestLock(Action? acquired = null, Action? failed = null)
    {
        if (this.locked)
        {
            failed?.Invoke();
            return;
        }

        this.locked = true;
        acquired?.Invoke();
    }

    public void ReleaseLock() => this.locked = false;
}
