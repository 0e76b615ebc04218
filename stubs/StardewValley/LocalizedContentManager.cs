// Stand-in for the game (StardewValley): the game's content (Game1.content): each asset is loaded once (the mod loader's edits applied) and again after it is invalidated. The game's art is missing here, so each texture is a blank (transparent) placeholder of the size the mod reads, made once on the game's device and kept.
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley;

public class LocalizedContentManager
{
    public enum LanguageCode
    {
        en,
        zh,
    }

    /// <summary>Sizes of the game's textures the mod draws from, by asset name.</summary>
    private static readonly Dictionary<string, (int Width, int Height)> TextureSizes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LooseSprites\\Cursors"] = (1024, 2048),
        ["Maps\\MenuTiles"] = (512, 512),
        ["LooseSprites\\textBox"] = (192, 48),
        ["LooseSprites\\AquariumFish"] = (480, 1152),
        ["Characters\\Farmer\\farmer_base"] = (288, 672),
    };

    /// <summary>Sizes of the textures of a family of assets: a sprite sheet or portrait sheet for each character.</summary>
    private static readonly Dictionary<string, (int Width, int Height)> TextureFamilySizes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Characters\\"] = (64, 128),
        ["Portraits\\"] = (128, 128),
    };

    /// <summary>The content folder's data assets: each builds its data anew when it is loaded.</summary>
    private readonly Dictionary<string, Func<object>> sources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The assets loaded so far (edits applied), kept until invalidated.</summary>
    private readonly Dictionary<string, object> assets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Runs on each asset as it is loaded, before it is kept and returned: the mod loader's edits (AssetRequested).</summary>
    public static event Action<string, object>? AssetLoading;

    public static LanguageCode CurrentLanguageCode { get; set; } = LanguageCode.en;

    public LanguageCode GetCurrentLanguage() => CurrentLanguageCode;

    /// <summary>
    /// Loads an asset: one already loaded, else the content folder's data or a placeholder for a texture of the game's,
    /// which the mod loader's edits get before it is kept.
    /// </summary>
    public T Load<T>(string assetName)
    {
        string key = Normalize(assetName);
        if (!this.assets.TryGetValue(key, out object? existing))
        {
            if (this.sources.TryGetValue(key, out Func<object>? build))
                existing = build();
            else if (typeof(T) == typeof(Texture2D) && TryGetTextureSize(key, out (int Width, int Height) size))
            {
                if (Game1.graphics is null)
                    throw new InvalidOperationException("Game1.InitializeGraphics() must run on the game thread before textures load.");
                existing = new Texture2D(Game1.graphics.GraphicsDevice, size.Width, size.Height) { Name = key };
            }
            else
                throw new ContentLoadException($"The content file '{assetName}' was not found.");
            AssetLoading?.Invoke(key, existing);
            this.assets[key] = existing;
        }

        if (existing is T typed)
            return typed;
        throw new ContentLoadException($"Asset '{assetName}' is a {existing.GetType().Name}, not a {typeof(T).Name}.");
    }

    /// <summary>Forgets a loaded asset, so its next use loads it again; false when it was not loaded.</summary>
    public bool Invalidate(string assetName) => this.assets.Remove(Normalize(assetName));

    public bool DoesAssetExist<T>(string assetName)
    {
        string key = Normalize(assetName);
        if (this.assets.TryGetValue(key, out object? existing))
            return existing is T;
        if (this.sources.ContainsKey(key))
            return this.Load<object>(assetName) is T;
        return typeof(T) == typeof(Texture2D) && TryGetTextureSize(key, out _);
    }

    /// <summary>
    /// A string of the game's text, "Asset:Key" (for example "Strings\\UI:Name"), with {0}, {1}... replaced by the
    /// substitutions. The game's text is not here: a string no loaded asset holds comes back as its path.
    /// </summary>
    public string LoadString(string path, params object[] substitutions)
    {
        int colon = path.IndexOf(':');
        string text = path;
        if (colon > 0
            && this.DoesAssetExist<IDictionary<string, string>>(path[..colon])
            && this.Load<IDictionary<string, string>>(path[..colon]).TryGetValue(path[(colon + 1)..], out string? value))
        {
            text = value;
        }

        return substitutions.Length == 0 ? text : string.Format(text, substitutions);
    }

    /// <summary>Adds a data asset, as the game's content folder would hold it (for the stand-in's own world and data); it is built on each load.</summary>
    internal void Add(string assetName, Func<object> build)
    {
        this.sources[Normalize(assetName)] = build;
        this.assets.Remove(Normalize(assetName));
    }

    private static string Normalize(string assetName) => assetName.Replace('/', '\\').Trim();

    private static bool TryGetTextureSize(string key, out (int Width, int Height) size)
    {
        if (TextureSizes.TryGetValue(key, out size))
            return true;

        foreach ((string prefix, (int Width, int Height) familySize) in TextureFamilySizes)
        {
            string rest = key.Length > prefix.Length && key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? key[prefix.Length..] : "";
            if (rest.Length > 0 && rest.IndexOfAny(new[] { '\\', ':' }) < 0)
            {
                size = familySize;
                return true;
            }
        }

        size = default;
        return false;
    }
}
