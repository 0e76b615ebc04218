namespace CommercializationOfStardewValley.Services;

/// <summary>
/// The clock the simulation counts in. ModEntry feeds it once per update tick with the game's tick
/// counter, and Tick and TotalMilliseconds move only on ticks where the world advances, so every
/// timer measured against it stands still while the game is paused.
/// </summary>
public sealed class WorldSimulationClock
{
    /// <summary>
    /// The game's tick counter at the last Update or Reset; only the difference to it counts.
    /// </summary>
    private int lastGameTicks;

    /// <summary>World ticks advanced since the last Reset; starts at 0 and never goes backward.</summary>
    public int Tick { get; private set; }

    /// <summary>Milliseconds of advancing game time since the last Reset.</summary>
    public double TotalMilliseconds { get; private set; }

    /// <summary>
    /// Whether the world advanced on the last update tick; false while the game is paused and
    /// before the first update after a Reset.
    /// </summary>
    public bool IsAdvancing { get; private set; }

    /// <summary>
    /// Starts counting again from zero at the given game tick (save loaded, return to title).
    /// </summary>
    public void Reset(int ticks)
    {
        lastGameTicks = ticks;
        Tick = 0;
        TotalMilliseconds = 0;
        IsAdvancing = false;
    }

    /// <summary>
    /// Called once per update tick. While paused, only the game tick is remembered, so the ticks
    /// that pass during a pause are never added later. Otherwise Tick moves by the game ticks
    /// passed since the last call, and by one when the game's counter did not move forward (an
    /// update raised without it, or the counter reset).
    /// </summary>
    public void Update(bool paused, int ticks, double elapsedMilliseconds)
    {
        int passed = ticks - lastGameTicks;
        lastGameTicks = ticks;
        IsAdvancing = !paused;
        if (paused)
            return;

        if (passed <= 0)
            passed = 1;
        Tick += passed;
        // A negative frame time would run timers backward, so it is clamped at 0.
        TotalMilliseconds += Math.Max(0, elapsedMilliseconds);
    }
}
