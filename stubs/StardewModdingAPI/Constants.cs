// Stand-in for the game's mod loader (SMAPI): paths the loader knows; the host's part sets the current save's folder.
namespace StardewModdingAPI;

public static class Constants
{
    /// <summary>The folder of the loaded save, or null when no save is loaded.</summary>
    public static string? CurrentSavePath { get; set; }
}
