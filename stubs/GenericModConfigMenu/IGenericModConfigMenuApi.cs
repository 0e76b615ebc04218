// Stand-in for the config-menu mod (Generic Mod Config Menu): the API a mod uses to register its settings page.
using StardewModdingAPI;

namespace GenericModConfigMenu;

public interface IGenericModConfigMenuApi
{
    /// <summary>Registers a mod's page: <paramref name="reset"/> restores defaults, <paramref name="save"/> saves the values set.</summary>
    void Register(IManifest mod, Action reset, Action save);

    void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string>? tooltip);

    void AddKeybind(IManifest mod, Func<SButton> getValue, Action<SButton> setValue, Func<string> name, Func<string>? tooltip);

    void AddNumberOption(IManifest mod, Func<int> getValue, Action<int> setValue, Func<string> name, Func<string>? tooltip, int? min = null, int? max = null, int? interval = null);

    /// <summary>A text option; with <paramref name="allowedValues"/> it is a choice among them, shown through <paramref name="formatAllowedValue"/>.</summary>
    void AddTextOption(IManifest mod, Func<string> getValue, Action<string> setValue, Func<string> name, Func<string>? tooltip, string[]? allowedValues = null, Func<string, string>? formatAllowedValue = null);
}
