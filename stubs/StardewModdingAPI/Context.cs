// Stand-in for the game's mod loader (SMAPI): what state the game is in (world loaded, main player, multiplayer); the host's part sets it.
using StardewModdingAPI.Enums;

namespace StardewModdingAPI;

public static class Context
{
    /// <summary>Set by the host's part as the game loads; the world is ready at <see cref="LoadStage.Ready"/>.</summary>
    public static LoadStage LoadStage { get; set; } = LoadStage.None;

    public static bool IsWorldReady => LoadStage == LoadStage.Ready;

    /// <summary>Whether this player hosts the game (true in single player).</summary>
    public static bool IsMainPlayer { get; set; } = true;

    public static bool IsMultiplayer { get; set; }
}
