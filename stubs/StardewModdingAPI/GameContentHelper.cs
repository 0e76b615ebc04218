// Stand-in for the game's mod loader (SMAPI): the mod's handle on the game's content; invalidating an asset is recorded and announced (AssetsInvalidated).
namespace StardewModdingAPI;

public sealed class GameContentHelper
{
    private readonly Events.ContentEvents events;

    public GameContentHelper(Events.ContentEvents events)
    {
        this.events = events;
    }

    /// <summary>Every asset name the mod invalidated, in order; the host's part reloads these.</summary>
    public List<IAssetName> Invalidated { get; } = new();

    public bool InvalidateCache(string assetName)
    {
        var name = new AssetName(assetName);
        this.Invalidated.Add(name);
        this.events.RaiseAssetsInvalidated(new Events.AssetsInvalidatedEventArgs(new[] { name }));
        return true;
    }
}
