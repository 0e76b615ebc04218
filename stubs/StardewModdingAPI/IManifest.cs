// Stand-in for the game's mod loader (SMAPI): the mod's manifest.json (name, unique id, entry dll).
using System.Text.Json;

namespace StardewModdingAPI;

public interface IManifest
{
    string Name { get; }

    string UniqueID { get; }

    string EntryDll { get; }
}

public sealed class Manifest : IManifest
{
    public string Name { get; set; } = "";

    public string UniqueID { get; set; } = "";

    public string EntryDll { get; set; } = "";

    /// <summary>Reads manifest.json of a mod folder; it must name UniqueID and EntryDll.</summary>
    public static Manifest Read(string modFolder)
    {
        string path = Path.Combine(modFolder, "manifest.json");
        if (!File.Exists(path))
            throw new FileNotFoundException($"The mod folder '{modFolder}' has no manifest.json.", path);
        Manifest manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(path), JsonFiles.Options)
            ?? throw new InvalidDataException($"'{path}' is empty.");
        if (string.IsNullOrWhiteSpace(manifest.UniqueID))
            throw new InvalidDataException($"'{path}' has no UniqueID.");
        if (string.IsNullOrWhiteSpace(manifest.EntryDll))
            throw new InvalidDataException($"'{path}' has no EntryDll.");
        if (string.IsNullOrWhiteSpace(manifest.Name))
            manifest.Name = manifest.UniqueID;
        return manifest;
    }
}
