// Stand-in for the game's mod loader (SMAPI): the mod's translations, read from i18n/default.json (and i18n/<locale>.json over it).
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;

namespace StardewModdingAPI;

public interface ITranslationHelper
{
    /// <summary>The current locale code; empty for the default language.</summary>
    string Locale { get; }

    Translation Get(string key);

    Translation Get(string key, object? tokens);
}

/// <summary>The text for one key, with its {{tokens}} replaced; a key with no text gives a placeholder naming the key.</summary>
public sealed class Translation
{
    private readonly string? text;

    public Translation(string key, string? text)
    {
        this.Key = key;
        this.text = text;
    }

    public string Key { get; }

    public bool HasValue() => this.text is not null;

    public override string ToString() => this.text ?? $"(no translation:{this.Key})";

    public static implicit operator string(Translation translation) => translation.ToString();
}

public sealed class TranslationHelper : ITranslationHelper
{
    private static readonly Regex TokenPattern = new(@"\{\{\s*([^{}\s]+)\s*\}\}", RegexOptions.Compiled);

    private readonly string modFolder;
    private Dictionary<string, string> texts = new(StringComparer.OrdinalIgnoreCase);

    public TranslationHelper(string modFolder)
    {
        this.modFolder = modFolder;
        this.Reload();
    }

    public string Locale { get; private set; } = "";

    /// <summary>Switches the language: i18n/&lt;locale&gt;.json, where present, overrides default.json key by key.</summary>
    public void SetLocale(string locale)
    {
        this.Locale = locale ?? "";
        this.Reload();
    }

    public Translation Get(string key) => this.Get(key, null);

    public Translation Get(string key, object? tokens)
    {
        if (!this.texts.TryGetValue(key, out string? text))
            return new Translation(key, null);
        return new Translation(key, ReplaceTokens(text, ReadTokens(tokens)));
    }

    private void Reload()
    {
        var loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ReadInto(loaded, Path.Combine(this.modFolder, "i18n", "default.json"));
        if (!string.IsNullOrWhiteSpace(this.Locale))
            ReadInto(loaded, Path.Combine(this.modFolder, "i18n", this.Locale + ".json"));
        this.texts = loaded;
    }

    private static void ReadInto(Dictionary<string, string> target, string path)
    {
        if (!File.Exists(path))
            return;
        foreach (var pair in JsonFiles.Read<Dictionary<string, string>>(path))
            target[pair.Key] = pair.Value;
    }

    /// <summary>Token values from a dictionary, or from the public properties and fields of any other object (such as an anonymous one).</summary>
    private static Dictionary<string, object?> ReadTokens(object? tokens)
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        switch (tokens)
        {
            case null:
                break;
            case IDictionary dictionary:
                foreach (DictionaryEntry entry in dictionary)
                    values[Convert.ToString(entry.Key) ?? ""] = entry.Value;
                break;
            default:
                foreach (PropertyInfo property in tokens.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (property.GetIndexParameters().Length == 0)
                        values[property.Name] = property.GetValue(tokens);
                }
                foreach (FieldInfo field in tokens.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    values[field.Name] = field.GetValue(tokens);
                break;
        }
        return values;
    }

    /// <summary>Replaces each {{name}} that has a value; a token with no value is left as written.</summary>
    private static string ReplaceTokens(string text, Dictionary<string, object?> tokens)
    {
        if (tokens.Count == 0)
            return text;
        return TokenPattern.Replace(text, match =>
            tokens.TryGetValue(match.Groups[1].Value, out object? value)
                ? Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? ""
                : match.Value);
    }
}
