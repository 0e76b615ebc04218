/*
 * Maps a logical PNG path under assets/ui to a language-suffixed file that exists in the mod
 * folder, and loads that file through the mod's content helper. Candidate suffixes are the
 * normalized locale, then its part before the first hyphen, then the zh fallback; the first file
 * that exists wins, and if none exists it throws.
 */
using CommercializationOfStardewValley.Services;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;

namespace CommercializationOfStardewValley.UI;

internal static class LocalizedUiTexture
{
    /// <summary>
    /// Always tried last, so every texture needs at least this variant.
    /// </summary>
    private const string DefaultLanguageMarker = "zh";

    public static Texture2D Load(ServiceHub services, string logicalPath)
    {
        string resolved = ResolvePath(services.Helper, logicalPath);
        return services.Helper.ModContent.Load<Texture2D>(resolved);
    }

    internal static string ResolvePath(IModHelper helper, string logicalPath)
    {
        // Empty paths, paths outside assets/ui (checked case-insensitively) and non-PNG paths are
        // rejected with ArgumentException.
        if (string.IsNullOrWhiteSpace(logicalPath))
            throw new ArgumentException("The UI texture path can't be empty.", nameof(logicalPath));
        if (!logicalPath.StartsWith("assets/ui/", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Localized UI textures must be under assets/ui: {logicalPath}", nameof(logicalPath));
        if (!string.Equals(Path.GetExtension(logicalPath), ".png", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Localized UI textures must be PNG files: {logicalPath}", nameof(logicalPath));

        // For "assets/ui/hud/store_button.png" with locale "pt-BR", the candidates tried are
        // store_button_pt-br.png, store_button_pt.png and store_button_zh.png.
        string basePath = logicalPath[..^Path.GetExtension(logicalPath).Length];
        foreach (string marker in GetLanguageMarkers(helper.Translation.Locale))
        {
            string localized = $"{basePath}_{marker}.png";
            // Existence is checked on disk under the mod directory with native separators, but the
            // path returned keeps forward slashes for ModContent.Load.
            string physical = Path.Combine(helper.DirectoryPath, localized.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(physical))
            {
                return localized;
            }
        }

        throw new FileNotFoundException($"No localized UI texture was found for '{logicalPath}'. Every UI texture must provide at least the _{DefaultLanguageMarker}.png fallback.");
    }

    internal static IReadOnlyList<string> GetLanguageMarkers(string? locale)
    {
        List<string> markers = [];
        string normalized = NormalizeLanguageMarker(locale);
        // A missing or blank locale is treated as "en".
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = "en";
        }

        AddUnique(markers, normalized);
        int separatorIndex = normalized.IndexOf('-');
        if (separatorIndex > 0)
        {
            AddUnique(markers, normalized[..separatorIndex]);
        }

        AddUnique(markers, DefaultLanguageMarker);
        return markers;
    }

    private static string NormalizeLanguageMarker(string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale))
        {
            return string.Empty;
        }

        // Lowercases the locale, turns every non-alphanumeric character into a hyphen and trims
        // edge hyphens: " zh_CN " becomes "zh-cn", which yields the markers zh-cn and zh.
        char[] mapped = locale.Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character)
            ? character
            : '-').ToArray();
        return new string(mapped).Trim('-');
    }

    private static void AddUnique(List<string> markers, string marker)
    {
        if (string.IsNullOrWhiteSpace(marker))
        {
            return;
        }

        // Case-insensitive de-duplication keeps "zh" from being tried twice when the locale
        // already produced it.
        if (markers.Contains(marker, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        markers.Add(marker);
    }
}
