// Stand-in for the game's mod loader (SMAPI): the mod's data files, JSON under the mod folder and JSON kept per save (in the loaded save's folder).
using System.Text.Json;
using StardewModdingAPI.Toolkit.Utilities;

namespace StardewModdingAPI;

public interface IDataHelper
{
    /// <summary>Reads a JSON file relative to the mod folder, or null when there is none.</summary>
    TModel? ReadJsonFile<TModel>(string path) where TModel : class;

    /// <summary>Writes a JSON file relative to the mod folder (folders are created).</summary>
    void WriteJsonFile<TModel>(string path, TModel data) where TModel : class;

    /// <summary>Reads the data kept under <paramref name="key"/> for the loaded save, or null when there is none.</summary>
    TModel? ReadSaveData<TModel>(string key) where TModel : class;

    /// <summary>Keeps <paramref name="data"/> under <paramref name="key"/> for the loaded save; null removes it.</summary>
    void WriteSaveData<TModel>(string key, TModel? data) where TModel : class;
}

public sealed class DataHelper : IDataHelper
{
    /// <summary>As the mod loader's JSON files, with public fields too (the framework's Point, Vector2... hold their values in fields).</summary>
    private static readonly JsonSerializerOptions Options = new(JsonFiles.Options) { IncludeFields = true };

    private readonly string modFolder;
    private readonly string uniqueId;

    public DataHelper(string modFolder, string uniqueId)
    {
        this.modFolder = modFolder;
        this.uniqueId = uniqueId;
    }

    public TModel? ReadJsonFile<TModel>(string path) where TModel : class
    {
        return Read<TModel>(this.GetModFilePath(path));
    }

    public void WriteJsonFile<TModel>(string path, TModel data) where TModel : class
    {
        Write(this.GetModFilePath(path), data ?? throw new ArgumentNullException(nameof(data)));
    }

    public TModel? ReadSaveData<TModel>(string key) where TModel : class
    {
        return Read<TModel>(this.GetSaveDataPath(key));
    }

    public void WriteSaveData<TModel>(string key, TModel? data) where TModel : class
    {
        string path = this.GetSaveDataPath(key);
        if (data is null)
        {
            if (File.Exists(path))
                File.Delete(path);
            return;
        }
        Write(path, data);
    }

    /// <summary>A path inside the mod folder (rooted paths and paths climbing out of it are refused).</summary>
    private string GetModFilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("The data file path is empty.", nameof(path));
        return Path.Combine(this.modFolder, PathUtilities.NormalizePath(path));
    }

    /// <summary>Save data lives in the loaded save's folder, one file per mod and key; with no save loaded there is none.</summary>
    private string GetSaveDataPath(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException($"'{key}' is not a valid save data key.", nameof(key));
        string? savePath = Constants.CurrentSavePath;
        if (string.IsNullOrWhiteSpace(savePath))
            throw new InvalidOperationException($"Can't use save data for key '{key}': no save is loaded.");
        return Path.Combine(savePath, "mod-data", this.uniqueId, key + ".json");
    }

    private static TModel? Read<TModel>(string path) where TModel : class
    {
        if (!File.Exists(path))
            return null;
        return JsonSerializer.Deserialize<TModel>(File.ReadAllText(path), Options);
    }

    /// <summary>Written to a temporary file first, so an interrupted write leaves the previous file whole.</summary>
    private static void Write<TModel>(string path, TModel data)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        string temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(data, Options));
        File.Move(temporaryPath, path, overwrite: true);
    }
}
