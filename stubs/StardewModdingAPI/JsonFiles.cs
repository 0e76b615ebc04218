// Stand-in for the game's mod loader (SMAPI): how it reads and writes the mod's JSON files (config.json, manifest.json, data files).
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StardewModdingAPI;

internal static class JsonFiles
{
    /// <summary>Property names match in any case, comments and trailing commas are allowed, enums are written by name.</summary>
    public static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true,
            IncludeFields = false
        };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    public static T Read<T>(string path)
    {
        string json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<T>(json, Options)
            ?? throw new InvalidDataException($"'{path}' holds no value.");
    }

    public static void Write<T>(string path, T value)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
