// Stand-in for the game's mod loader (SMAPI): the base class of a mod, given its helper, monitor and manifest by the loader before Entry.
namespace StardewModdingAPI;

public abstract class Mod
{
    public IModHelper Helper { get; internal set; } = null!;

    public IMonitor Monitor { get; internal set; } = null!;

    public IManifest ModManifest { get; internal set; } = null!;

    /// <summary>Called once by the loader after Helper, Monitor and ModManifest are set.</summary>
    public abstract void Entry(IModHelper helper);
}
