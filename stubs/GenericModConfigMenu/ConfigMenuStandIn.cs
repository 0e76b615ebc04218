// Stand-in for the config-menu mod (Generic Mod Config Menu): records each mod's page and options so the host's part can list them, set one and save.
using System.Globalization;
using StardewModdingAPI;

namespace GenericModConfigMenu;

public enum ConfigOptionKind
{
    Bool,
    Keybind,
    Number,
    Text
}

/// <summary>One registered option: its name and tooltip (as the mod words them now), how to read it, and how to set it from text.</summary>
public sealed class ConfigOption
{
    private readonly Func<string> name;
    private readonly Func<string>? tooltip;
    private readonly Func<object> getValue;
    private readonly Action<object> setValue;
    private readonly Func<string, string>? formatAllowedValue;

    internal ConfigOption(string modId, ConfigOptionKind kind, Func<string> name, Func<string>? tooltip, Func<object> getValue, Action<object> setValue,
        int? min = null, int? max = null, int? interval = null, string[]? allowedValues = null, Func<string, string>? formatAllowedValue = null)
    {
        this.ModId = modId;
        this.Kind = kind;
        this.name = name;
        this.tooltip = tooltip;
        this.getValue = getValue;
        this.setValue = setValue;
        this.Min = min;
        this.Max = max;
        this.Interval = interval;
        this.AllowedValues = allowedValues;
        this.formatAllowedValue = formatAllowedValue;
    }

    public string ModId { get; }

    public ConfigOptionKind Kind { get; }

    public string Name => this.name();

    public string Tooltip => this.tooltip?.Invoke() ?? "";

    public int? Min { get; }

    public int? Max { get; }

    public int? Interval { get; }

    public string[]? AllowedValues { get; }

    /// <summary>The current value as the mod's getter gives it.</summary>
    public object Value => this.getValue();

    /// <summary>The current value as text (a choice shown through the mod's formatter).</summary>
    public string DisplayValue
    {
        get
        {
            object value = this.getValue();
            if (this.Kind == ConfigOptionKind.Text && this.formatAllowedValue is not null && value is string text)
                return this.formatAllowedValue(text);
            if (value is SButton button && !Enum.IsDefined(button))
                return ((Microsoft.Xna.Framework.Input.Keys)button).ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>
    /// Converts <paramref name="text"/> to the option's type and passes it to the mod's setter, as the menu's control would:
    /// a bool (true/false), a button name, a whole number within min..max, or one of the allowed values.
    /// Returns false with the reason when the menu could not offer that value.
    /// </summary>
    public bool TrySet(string text, out string error)
    {
        error = "";
        text = text.Trim();
        switch (this.Kind)
        {
            case ConfigOptionKind.Bool:
                if (!bool.TryParse(text, out bool flag))
                {
                    error = $"'{text}' is not true or false.";
                    return false;
                }
                this.setValue(flag);
                return true;

            case ConfigOptionKind.Keybind:
                // Any keyboard key can be bound, as the menu's key picker allows: a keyboard button carries MonoGame's key code.
                if (!Enum.TryParse(text, ignoreCase: true, out SButton button) || !Enum.IsDefined(button) || int.TryParse(text, out _))
                    button = Enum.TryParse(text, ignoreCase: true, out Microsoft.Xna.Framework.Input.Keys key) && Enum.IsDefined(key) && !int.TryParse(text, out _) ? (SButton)key : SButton.None;
                if (button == SButton.None && !text.Equals(nameof(SButton.None), StringComparison.OrdinalIgnoreCase))
                {
                    error = $"'{text}' is not a button or keyboard key.";
                    return false;
                }
                this.setValue(button);
                return true;

            case ConfigOptionKind.Number:
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                {
                    error = $"'{text}' is not a whole number.";
                    return false;
                }
                if ((this.Min is int min && number < min) || (this.Max is int max && number > max))
                {
                    error = $"{number} is outside {this.Min?.ToString() ?? "any"}..{this.Max?.ToString() ?? "any"}.";
                    return false;
                }
                this.setValue(number);
                return true;

            default:
                if (this.AllowedValues is { Length: > 0 })
                {
                    string? allowed = this.AllowedValues.FirstOrDefault(value => string.Equals(value, text, StringComparison.OrdinalIgnoreCase));
                    if (allowed is null)
                    {
                        error = $"'{text}' is not one of: {string.Join(", ", this.AllowedValues)}.";
                        return false;
                    }
                    text = allowed;
                }
                this.setValue(text);
                return true;
        }
    }
}

/// <summary>The config-menu mod as the host's part registers it (under "spacechase0.GenericModConfigMenu").</summary>
public sealed class ConfigMenuStandIn : IGenericModConfigMenuApi
{
    private readonly Dictionary<string, (Action Reset, Action Save)> pages = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ConfigOption> options = new();

    /// <summary>Every option registered, in order.</summary>
    public IReadOnlyList<ConfigOption> Options => this.options;

    public bool IsRegistered(string modId) => this.pages.ContainsKey(modId);

    /// <summary>Finds an option by its name as shown (case and spaces ignored), or null.</summary>
    public ConfigOption? Find(string name)
    {
        string wanted = Squash(name);
        return this.options.FirstOrDefault(option => Squash(option.Name) == wanted);
    }

    /// <summary>Runs the save callback of the mod that owns the option pages.</summary>
    public void Save(string modId)
    {
        if (!this.pages.TryGetValue(modId, out var page))
            throw new InvalidOperationException($"No mod '{modId}' registered a config page.");
        page.Save();
    }

    /// <summary>Sets one option through its setter, then saves its mod's config, as the menu's Save button would.</summary>
    public bool TrySetAndSave(ConfigOption option, string text, out string error)
    {
        if (!option.TrySet(text, out error))
            return false;
        this.Save(option.ModId);
        return true;
    }

    public void Register(IManifest mod, Action reset, Action save)
    {
        this.pages[mod.UniqueID] = (reset, save);
        this.options.RemoveAll(option => string.Equals(option.ModId, mod.UniqueID, StringComparison.OrdinalIgnoreCase));
    }

    public void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string>? tooltip)
    {
        this.Add(new ConfigOption(this.RequirePage(mod), ConfigOptionKind.Bool, name, tooltip, () => getValue(), value => setValue((bool)value)));
    }

    public void AddKeybind(IManifest mod, Func<SButton> getValue, Action<SButton> setValue, Func<string> name, Func<string>? tooltip)
    {
        this.Add(new ConfigOption(this.RequirePage(mod), ConfigOptionKind.Keybind, name, tooltip, () => getValue(), value => setValue((SButton)value)));
    }

    public void AddNumberOption(IManifest mod, Func<int> getValue, Action<int> setValue, Func<string> name, Func<string>? tooltip, int? min = null, int? max = null, int? interval = null)
    {
        this.Add(new ConfigOption(this.RequirePage(mod), ConfigOptionKind.Number, name, tooltip, () => getValue(), value => setValue((int)value), min, max, interval));
    }

    public void AddTextOption(IManifest mod, Func<string> getValue, Action<string> setValue, Func<string> name, Func<string>? tooltip, string[]? allowedValues = null, Func<string, string>? formatAllowedValue = null)
    {
        this.Add(new ConfigOption(this.RequirePage(mod), ConfigOptionKind.Text, name, tooltip, () => getValue(), value => setValue((string)value),
            allowedValues: allowedValues?.ToArray(), formatAllowedValue: formatAllowedValue));
    }

    private string RequirePage(IManifest mod)
    {
        if (!this.pages.ContainsKey(mod.UniqueID))
            throw new InvalidOperationException($"The mod '{mod.UniqueID}' added an option before calling Register.");
        return mod.UniqueID;
    }

    private void Add(ConfigOption option) => this.options.Add(option);

    private static string Squash(string text) => new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
}
