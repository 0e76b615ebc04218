// Stand-in for the game's mod loader (SMAPI): a value kept per split-screen player; the stand-in has one screen, so it holds one value.
namespace StardewModdingAPI.Utilities;

public sealed class PerScreen<T>
{
    public PerScreen()
    {
        this.Value = default!;
    }

    public PerScreen(Func<T> createNewState)
    {
        this.Value = createNewState();
    }

    public T Value { get; set; }
}
