// Stand-in for the game's mod loader (SMAPI): how far the game has loaded, which Context reports.
namespace StardewModdingAPI.Enums;

public enum LoadStage
{
    /// <summary>No save is loaded (title screen).</summary>
    None,

    /// <summary>A save is being loaded.</summary>
    Loading,

    /// <summary>The save is loaded and the world is ready.</summary>
    Ready
}
