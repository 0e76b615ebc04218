// Stand-in for the game's mod loader (SMAPI toolkit): path normalizing for files of a mod folder and asset names.
namespace StardewModdingAPI.Toolkit.Utilities;

public static class PathUtilities
{
    /// <summary>A relative file path with this system's separators; a path that leaves the folder ("..") or is rooted is refused.</summary>
    public static string NormalizePath(string path)
    {
        string normalized = path.Replace('\\', '/').Trim().Trim('/');
        if (Path.IsPathRooted(path) || normalized.Split('/').Any(part => part == ".."))
            throw new ArgumentException($"'{path}' must be a path inside the mod folder.", nameof(path));
        return normalized.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>An asset name with forward slashes.</summary>
    public static string NormalizeAssetName(string name)
    {
        return AssetName.Normalize(name);
    }
}
