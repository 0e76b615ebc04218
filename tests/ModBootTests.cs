/*
 * Checks the booted mod as a whole: its services, config, commands, Harmony patches and data are
 * in place, and a day runs through its events without errors. It also checks that the storage
 * sorting from the config is in force. Both tests use the one shared boot from GameThread, so they
 * read its log and config.
 */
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
            // Only the log written after this offset is checked, so lines from the boot or from
            // earlier tests don't count against this day.
            int logStart = GameThread.Log.ToString().Length;
            int handlerErrors = host.Mod.Helper.Events.HandlerErrors.Count;
            host.Execute("tick 60");
            host.Execute("day");
            host.Execute("tick 60");

            Assert.Equal(day + 1, Game1.dayOfMonth);
            // The event helper's handler error count must not grow across the ticks and the night.
            Assert.Equal(handlerErrors, host.Mod.Helper.Events.HandlerErrors.Count);
            Assert.DoesNotContain("[ERROR", GameThread.Log.ToString()[logStart..]);
        });
    }

    [Fact]
    public void StorageSortingFromConfigIsAppliedAtStart()
    {
        // The boot's config.json sets sorting to Strong, where a parsnip of another quality joins the stack.
        GameThread.Run(host => TestInventory.KeepingInventory(() =>
        {
            TestInventory.Drop("(O)24");
            Item gold = ItemRegistry.Create("(O)24")!;
            gold.Quality = 2;
            Game1.player.addItemToInventory(ItemRegistry.Create("(O)24")!);
            Game1.player.addItemToInventory(gold);
            // Under Strong sorting the gold parsnip joins the plain one in one stack of two; with
            // qualities kept apart there would be two stacks and Single would fail.
            Assert.Equal(2, Assert.Single(Game1.player.Items, item => item?.QualifiedItemId == "(O)24").Stack);
        }));
    }
}
