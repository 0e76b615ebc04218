// Stand-in for the game's mod loader (SMAPI): the content events (an asset requested and editable, assets invalidated, locale changed).
namespace StardewModdingAPI.Events;

public sealed class ContentEvents
{
    private readonly EventRaiser raiser;

    internal ContentEvents(EventRaiser raiser)
    {
        this.raiser = raiser;
    }

    public event EventHandler<AssetRequestedEventArgs>? AssetRequested;
    public event EventHandler<AssetsInvalidatedEventArgs>? AssetsInvalidated;
    public event EventHandler<LocaleChangedEventArgs>? LocaleChanged;

    /// <summary>Announces that an asset is being loaded; apply the edits the handlers asked for with <see cref="AssetRequestedEventArgs.ApplyEdits"/>.</summary>
    public AssetRequestedEventArgs RaiseAssetRequested(string assetName)
    {
        var args = new AssetRequestedEventArgs(new AssetName(assetName));
        this.raiser.Raise(nameof(this.AssetRequested), this.AssetRequested, this, args);
        return args;
    }

    public void RaiseAssetsInvalidated(AssetsInvalidatedEventArgs args) => this.raiser.Raise(nameof(this.AssetsInvalidated), this.AssetsInvalidated, this, args);

    public void RaiseLocaleChanged() => this.raiser.Raise(nameof(this.LocaleChanged), this.LocaleChanged, this, new LocaleChangedEventArgs());
}

/// <summary>Order in which edits of one asset apply: lower first.</summary>
public enum AssetEditPriority
{
    Default = 0,
    Late = 1000
}

public sealed class AssetRequestedEventArgs : EventArgs
{
    private readonly List<(Action<IAssetData> Apply, AssetEditPriority Priority, int Order)> edits = new();

    public AssetRequestedEventArgs(IAssetName nameWithoutLocale)
    {
        this.NameWithoutLocale = nameWithoutLocale;
    }

    public IAssetName NameWithoutLocale { get; }

    /// <summary>How many edits the handlers asked for.</summary>
    public int EditCount => this.edits.Count;

    public void Edit(Action<IAssetData> apply, AssetEditPriority priority = AssetEditPriority.Default)
    {
        this.edits.Add((apply ?? throw new ArgumentNullException(nameof(apply)), priority, this.edits.Count));
    }

    /// <summary>Runs every edit on the loaded data, by priority and then in the order asked; the data is changed in place.</summary>
    public void ApplyEdits(object data)
    {
        var asset = new AssetData(this.NameWithoutLocale, data);
        foreach (var edit in this.edits.OrderBy(edit => edit.Priority).ThenBy(edit => edit.Order))
            edit.Apply(asset);
    }
}

public sealed class AssetsInvalidatedEventArgs : EventArgs
{
    public AssetsInvalidatedEventArgs(IEnumerable<IAssetName> namesWithoutLocale)
    {
        this.NamesWithoutLocale = namesWithoutLocale.ToArray();
    }

    public IReadOnlyList<IAssetName> NamesWithoutLocale { get; }
}

public sealed class LocaleChangedEventArgs : EventArgs { }
