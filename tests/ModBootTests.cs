using CommercializationOfStardewValley.Services;
using HarmonyLib;
using StardewValley;
using Xunit;

namespace Tests;

public class ModBootTests
{
    [Fact]
    public void ModBootsAndRunsADayThroughItsEvents()
    {
        GameThread.Run(host =>
        {
            ServiceHub services = ServiceHub.Active!;
            Assert.Same(host.Mod.Helper, services.Helper);
            // Config read (debug mode lets the info line through) and translated.
            Assert.True(services.Config.DebugMode);
            Assert.Contains("Shop mod loaded.", GameThread.BootLog);
            Assert.True(host.Mod.Helper.ConsoleCommands.Has("cos_starter"));
            Assert.Contains(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method)!.Owners.Contains(host.Mod.Manifest.UniqueID));
            Assert.NotEmpty(services.Data.Shelves);

            // Handler errors are logged as errors too.
            Assert.DoesNotContain("[ERROR", GameThread.BootLog);
            int day = Game1.dayOfMonth;
            int logStart = GameThread.Log.ToString().Length;
            int handlerErrors = host.Mod.Helper.Events.HandlerErrors.Count;
            host.Execute("tick 60");
            host.Execute("day");
            host.Execute("tick 60");

            Assert.Equal(day + 1, Game1.dayOfMonth);
            Assert.Equal(handlerErrors, host.Mod.Helper.Events.HandlerErrors.Count);
            Assert.DoesNotContain("[ERROR", GameThread.Log.ToString()[logStart..]);
        });
    }
}
