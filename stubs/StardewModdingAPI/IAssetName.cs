// Stand-in for the game's mod loader (SMAPI): the name of a content asset ("Data/Machines", "Maps/Farm"), compared without regard to case or slash style.
namespace StardewModdingAPI;

public interface IAssetName
{
    /// <summary>The normalized name, without locale.</summary>
    string BaseName { get; }

    bool IsEquivalentTo(string? assetName);

    bool StartsWith(string prefix, StringComparison comparison);
}

public sealed class AssetName : IAssetName
{
    public AssetName(string name)
    {
        this.BaseName = Normalize(name);
    }

    public string BaseName { get; }

    public bool IsEquivalentTo(string? assetName)
    {
        return assetName is not null
            && string.Equals(this.BaseName, Normalize(assetName), StringComparison.OrdinalIgnoreCase);
    }

    public bool StartsWith(string prefix, StringComparison comparison)
    {
        return this.BaseName.StartsWith(Normalize(prefix), comparison);
    }

    public override string ToString() => this.BaseName;

    /// <summary>Forward slashes, no leading or trailing slash, no doubled slash.</summary>
    public static string Normalize(string name)
    {
        string normalized = name.Replace('\\', '/').Trim().Trim('/');
        while (normalized.Contains("//", StringComparison.Ordinal))
            normalized = normalized.Replace("//", "/", StringComparison.Ordinal);
        return normalized;
    }
}
