using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Tests;

/// <summary>
/// The one thread that owns the graphics device and the mod: every test body runs on it. The mod
/// is booted once, as the example boots it, because it keeps static state and applies its patches
/// once. It is loaded from a fresh copy of its build output, so no earlier run's config or save
/// data reaches the tests.
/// </summary>
public static class GameThread
{
    private static readonly BlockingCollection<Action> Work = new();
    private static Host? host;

    /// <summary>Everything written to standard output since the boot: the mod's log and the host's lines.</summary>
    public static StringWriter Log { get; } = new();

    /// <summary>What the boot wrote: the mod's Entry and the first day's events.</summary>
    public static string BootLog { get; private set; } = "";

    static GameThread()
    {
        var thread = new Thread(() =>
        {
            foreach (Action action in Work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true, Name = "game" };
        thread.Start();
    }

    /// <summary>Runs the body on the game thread with the booted mod, and rethrows what it threw.</summary>
    public static void Run(Action<Host> body)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                // The mod's own assembly is loaded first, so the loader reuses it and the tests see the same static state.
                _ = typeof(CommercializationOfStardewValley.ModEntry).Assembly;
                host ??= Boot();
                body(host);
            }
            catch (Exception ex)
            {
                error = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        error?.Throw();
    }

    private static Host Boot()
    {
        string folder = Directory.CreateTempSubdirectory("mod-tests-").FullName;
        foreach (string file in Directory.EnumerateFiles(Host.DefaultModFolder, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(Host.DefaultModFolder, file);
            if (relative == "config.json" || relative.StartsWith("data" + Path.DirectorySeparatorChar))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, relative))!);
            File.Copy(file, Path.Combine(folder, relative));
        }
        // The user's config: debug mode lets the mod's info lines through its log filter; storage sorting Strong
        // differs from the default Medium only in letting items of other qualities share a slot.
        File.WriteAllText(Path.Combine(folder, "config.json"), "{ \"ConfigVersion\": 2, \"DebugMode\": true, \"StorageAutoSortStrength\": \"Strong\" }");
        Console.SetOut(Log);
        var booted = new Host(folder);
        BootLog = Log.ToString();
        return booted;
    }
}
