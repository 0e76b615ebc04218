// Stand-in for the game's mod loader (SMAPI): the helper a mod is given, bound to the mod's folder (config, translations, content, events, commands...).
using StardewModdingAPI.Events;

namespace StardewModdingAPI;

public interface IModHelper
{
    /// <summary>The mod's folder (where manifest.json and the dll are).</summary>
    string DirectoryPath { get; }

    ModEvents Events { get; }

    CommandHelper ConsoleCommands { get; }

    ModRegistryHelper ModRegistry { get; }

    ITranslationHelper Translation { get; }

    ModContentHelper ModContent { get; }

    GameContentHelper GameContent { get; }

    InputHelper Input { get; }

    MultiplayerHelper Multiplayer { get; }

    /// <summary>The mod's data files: JSON under the mod folder and data kept per save.</summary>
    IDataHelper Data { get; }

    /// <summary>Reads config.json of the mod folder; when it is missing, writes the defaults there and returns them.</summary>
    TConfig ReadConfig<TConfig>() where TConfig : class, new();

    /// <summary>Writes config.json of the mod folder.</summary>
    void WriteConfig<TConfig>(TConfig config) where TConfig : class, new();
}

public sealed class ModHelper : IModHelper
{
    public ModHelper(string directoryPath, IManifest manifest, IMonitor monitor, ModRegistryHelper modRegistry)
    {
        this.DirectoryPath = directoryPath;
        this.Events = new ModEvents(monitor);
        this.ConsoleCommands = new CommandHelper(monitor);
        this.ModRegistry = modRegistry;
        this.Translation = new TranslationHelper(directoryPath);
        this.ModContent = new ModContentHelper(directoryPath, manifest.UniqueID);
        this.GameContent = new GameContentHelper(this.Events.Content);
        this.Input = new InputHelper();
        this.Multiplayer = new MultiplayerHelper(manifest.UniqueID);
        this.Data = new DataHelper(directoryPath, manifest.UniqueID);
    }

    public string DirectoryPath { get; }

    public ModEvents Events { get; }

    public CommandHelper ConsoleCommands { get; }

    public ModRegistryHelper ModRegistry { get; }

    public TranslationHelper Translation { get; }

    ITranslationHelper IModHelper.Translation => this.Translation;

    public ModContentHelper ModContent { get; }

    public GameContentHelper GameContent { get; }

    public InputHelper Input { get; }

    public MultiplayerHelper Multiplayer { get; }

    public DataHelper Data { get; }

    IDataHelper IModHelper.Data => this.Data;

    private string ConfigPath => Path.Combine(this.DirectoryPath, "config.json");

    public TConfig ReadConfig<TConfig>() where TConfig : class, new()
    {
        if (!File.Exists(this.ConfigPath))
        {
            var defaults = new TConfig();
            this.WriteConfig(defaults);
            return defaults;
        }
        return JsonFiles.Read<TConfig>(this.ConfigPath);
    }

    public void WriteConfig<TConfig>(TConfig config) where TConfig : class, new()
    {
        JsonFiles.Write(this.ConfigPath, config ?? throw new ArgumentNullException(nameof(config)));
    }
}
