// Stand-in for the game's mod loader (SMAPI): the mod's log, written to standard output as "[LEVEL mod] text".
namespace StardewModdingAPI;

public interface IMonitor
{
    void Log(string message, LogLevel level = LogLevel.Trace);
}

/// <summary>Writes each line as the loader's console shows it: <c>[LEVEL modname] text</c>.</summary>
public sealed class ModMonitor : IMonitor
{
    public ModMonitor(string modName)
    {
        this.ModName = modName;
    }

    public string ModName { get; }

    /// <summary>Where lines go; null means the current standard output.</summary>
    public TextWriter? Output { get; set; }

    public void Log(string message, LogLevel level = LogLevel.Trace)
    {
        string prefix = $"[{level.ToString().ToUpperInvariant()} {this.ModName}] ";
        TextWriter output = this.Output ?? Console.Out;
        output.WriteLine(prefix + message);
    }
}
