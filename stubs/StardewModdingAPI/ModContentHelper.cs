// Stand-in for the game's mod loader (SMAPI): loads the mod's own files (PNG textures, JSON data) from its folder.
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI.Toolkit.Utilities;

namespace StardewModdingAPI;

public sealed class ModContentHelper
{
    private readonly string modFolder;
    private readonly string assetPrefix;
    private readonly Dictionary<string, Texture2D> textures = new(StringComparer.OrdinalIgnoreCase);

    public ModContentHelper(string modFolder, string uniqueId)
    {
        this.modFolder = modFolder;
        this.assetPrefix = "SMAPI/" + uniqueId.ToLowerInvariant();
    }

    /// <summary>
    /// Loads a file of the mod folder: a .png as a <see cref="Texture2D"/> on the game's graphics device
    /// (the same texture again on later loads), a .json as <typeparamref name="T"/>.
    /// </summary>
    public T Load<T>(string relativePath) where T : notnull
    {
        string normalized = PathUtilities.NormalizePath(relativePath);
        string fullPath = Path.Combine(this.modFolder, normalized);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"The mod has no file '{relativePath}' (looked for '{fullPath}').", fullPath);

        string extension = Path.GetExtension(fullPath).ToLowerInvariant();
        if (extension == ".png")
        {
            if (typeof(T) != typeof(Texture2D))
                throw new InvalidOperationException($"'{relativePath}' is an image; it loads as Texture2D, not {typeof(T).Name}.");
            if (!this.textures.TryGetValue(normalized, out Texture2D? texture) || texture.IsDisposed)
            {
                texture = Texture2D.FromFile(StardewValley.Game1.graphics.GraphicsDevice, fullPath);
                texture.Name = this.GetInternalAssetName(normalized).BaseName;
                this.textures[normalized] = texture;
            }
            return (T)(object)texture;
        }
        if (extension == ".json")
            return JsonFiles.Read<T>(fullPath);
        throw new InvalidOperationException($"'{relativePath}': only .png and .json files of a mod can be loaded.");
    }

    /// <summary>The name under which the game's content would know a file of this mod.</summary>
    public IAssetName GetInternalAssetName(string relativePath)
    {
        return new AssetName(this.assetPrefix + "/" + PathUtilities.NormalizeAssetName(relativePath));
    }
}
