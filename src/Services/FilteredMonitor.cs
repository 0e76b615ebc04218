/*
 * Wraps the mod's monitor and drops messages by level according to the config's debug switches,
 * always letting errors and alerts through.
 */
using StardewModdingAPI;

namespace CommercializationOfStardewValley.Services;

public sealed class FilteredMonitor
{
    private readonly IMonitor monitor;
    private readonly ModConfig config;

    public FilteredMonitor(IMonitor monitor, ModConfig config)
    {
        this.monitor = monitor;
        this.config = config;
    }

    public void Log(string message, LogLevel level = LogLevel.Debug)
    {
        if (ShouldLog(level))
            monitor.Log(message, level);
    }

    /// <summary>
    /// Error and Alert always pass; every other level needs DebugMode, and Trace also needs
    /// ShowDetailedLogs. Example: Trace with DebugMode on but detailed logs off is dropped, while
    /// Debug is logged.
    /// </summary>
    public bool ShouldLog(LogLevel level)
    {
        if (level is LogLevel.Error or LogLevel.Alert)
            return true;

        if (!config.DebugMode)
            return false;

        return level != LogLevel.Trace || config.ShowDetailedLogs;
    }
}
