// Stand-in for the game's mod loader (SMAPI): input suppression; each button the mod suppresses is recorded for the host's part.
namespace StardewModdingAPI;

public sealed class InputHelper
{
    /// <summary>The buttons suppressed since the host's part last cleared this list.</summary>
    public List<SButton> Suppressed { get; } = new();

    public void Suppress(SButton button)
    {
        if (!this.Suppressed.Contains(button))
            this.Suppressed.Add(button);
    }

    public bool IsSuppressed(SButton button) => this.Suppressed.Contains(button);
}
