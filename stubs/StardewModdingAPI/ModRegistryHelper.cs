// Stand-in for the game's mod loader (SMAPI): which other mods are loaded and the APIs they offer, as the host's part registered them.
namespace StardewModdingAPI;

public sealed class ModRegistryHelper
{
    private readonly Dictionary<string, object?> mods = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Marks a mod as loaded, with the API object it offers (or none).</summary>
    public void Register(string uniqueId, object? api = null)
    {
        this.mods[uniqueId] = api;
    }

    public bool IsLoaded(string uniqueId) => this.mods.ContainsKey(uniqueId);

    /// <summary>The API of that mod as <typeparamref name="TInterface"/>, or null when the mod is not loaded, offers no API, or its API does not implement the interface.</summary>
    public TInterface? GetApi<TInterface>(string uniqueId) where TInterface : class
    {
        return this.mods.TryGetValue(uniqueId, out object? api) ? api as TInterface : null;
    }
}
