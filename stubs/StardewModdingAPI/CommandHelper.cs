// Stand-in for the game's mod loader (SMAPI): the console-command registry; a typed line runs the command it names.
namespace StardewModdingAPI;

public sealed class CommandHelper
{
    private readonly Dictionary<string, (string Documentation, Action<string, string[]> Callback)> commands = new(StringComparer.OrdinalIgnoreCase);
    private readonly IMonitor monitor;

    public CommandHelper(IMonitor monitor)
    {
        this.monitor = monitor;
    }

    /// <summary>The registered command names with their descriptions.</summary>
    public IReadOnlyDictionary<string, string> Documentation => this.commands.ToDictionary(pair => pair.Key, pair => pair.Value.Documentation, StringComparer.OrdinalIgnoreCase);

    public CommandHelper Add(string name, string documentation, Action<string, string[]> callback)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsWhiteSpace))
            throw new ArgumentException($"'{name}' is not a valid command name.", nameof(name));
        if (this.commands.ContainsKey(name))
            throw new InvalidOperationException($"A command named '{name}' is already registered.");
        this.commands[name] = (documentation, callback ?? throw new ArgumentNullException(nameof(callback)));
        return this;
    }

    /// <summary>Errors thrown by commands run so far.</summary>
    public List<Exception> Errors { get; } = new();

    public bool Has(string name) => this.commands.ContainsKey(name);

    /// <summary>
    /// Runs a line as typed in the console: the first word names the command, the rest are its arguments
    /// (double quotes keep spaces in one argument). Returns false, and says so, when no command has that name.
    /// An error thrown by the command is logged (as the loader's console does) and kept in <see cref="Errors"/>.
    /// </summary>
    public bool Run(string line)
    {
        List<string> words = Split(line);
        if (words.Count == 0)
            return false;
        return this.Run(words[0], words.Skip(1).ToArray());
    }

    public bool Run(string name, string[] args)
    {
        if (!this.commands.TryGetValue(name, out var command))
        {
            Console.WriteLine($"Unknown command '{name}'.");
            return false;
        }
        try
        {
            command.Callback(name, args);
        }
        catch (Exception ex)
        {
            this.Errors.Add(ex);
            this.monitor.Log($"The command '{name}' failed: {ex}", LogLevel.Error);
        }
        return true;
    }

    private static List<string> Split(string line)
    {
        var words = new List<string>();
        var current = new System.Text.StringBuilder();
        bool quoted = false;
        bool hasWord = false;
        foreach (char c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
                hasWord = true;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (hasWord)
                    words.Add(current.ToString());
                current.Clear();
                hasWord = false;
            }
            else
            {
                current.Append(c);
                hasWord = true;
            }
        }
        if (hasWord)
            words.Add(current.ToString());
        return words;
    }
}
