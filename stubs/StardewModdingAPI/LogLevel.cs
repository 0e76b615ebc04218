// Stand-in for the game's mod loader (SMAPI): the severity of a log line.
namespace StardewModdingAPI;

public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Alert
}
