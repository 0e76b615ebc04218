// Stand-in for the game's mod loader (SMAPI): the mod's handle on the game's content; invalidating an asset drops it from the game's content (its next use loads it again, edits and all), and is recorded and announced (AssetsInvalidated).
namespace StardewModdingAPI;

public sealed class GameContentHelper
{
    private readonly Events.ContentEvents events;

    public GameContentHelper(Events.ContentEvents events)
    {
        this.events = events;
    }

    /// <summary>Every asset name the mod invalidated, in order.</summary>
    public List<IAssetName> Invalidated { get; } = new();

    public bool InvalidateCache(string assetName)
    {
        var name = new AssetName(assetName);
        StardewValley.Game1.content.Invalidate(assetName);
        this.Invalidated.Add(name);
        this.events.RaiseAssetsInvalidated(new Events.AssetsInvalidatedEventArgs(new[] { name }));
        return true;
    }
}
